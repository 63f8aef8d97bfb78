// Stand-in for Xamarin.Android's Java.Security and Javax.Crypto: a KeyStore of secret-key entries
// whose Store writes them to the stream as JSON (alias -> base64 of the key bytes) and Load reads them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Javax.Crypto;

namespace Java.Security
{
	/// <summary>
	/// Entries sit in a dictionary that Load must create first.
	/// </summary>
	public class KeyStore : Java.Lang.Object
	{
		Dictionary<string, IEntry> entries;

		KeyStore()
		{
		}

		public static string DefaultType
		{
			get { return "BKS"; }
		}

		/// <summary>
		/// Ignores the type, whereas Java throws for a type it lacks.
		/// </summary>
		public static KeyStore GetInstance(string type)
		{
			return new KeyStore();
		}

		/// <summary>
		/// The password is ignored here and in Store, unlike Java, which checks it.
		/// </summary>
		public void Load(Stream stream, char[] password)
		{
			var loaded = new Dictionary<string, IEntry>();
			if (stream != null)
			{
				foreach (var e in JsonSerializer.Deserialize<Dictionary<string, string>>(stream))
				{
					loaded[e.Key] = new SecretKeyEntry(new RawKey { bytes = Convert.FromBase64String(e.Value) });
				}
			}
			lock (this)
			{
				entries = loaded;
			}
		}

		public void Store(Stream stream, char[] password)
		{
			lock (this)
			{
				JsonSerializer.Serialize(stream, Entries.ToDictionary(p => p.Key, p => Convert.ToBase64String(((SecretKeyEntry)p.Value).SecretKey.GetEncoded())));
			}
		}

		public IEntry GetEntry(string alias, IProtectionParameter protParam)
		{
			lock (this)
			{
				return Entries.TryGetValue(alias, out var e) ? e : null;
			}
		}

		public void SetEntry(string alias, IEntry entry, IProtectionParameter protParam)
		{
			lock (this)
			{
				Entries[alias] = entry;
			}
		}

		public void DeleteEntry(string alias)
		{
			lock (this)
			{
				Entries.Remove(alias);
			}
		}

		Dictionary<string, IEntry> Entries
		{
			get { return entries ?? throw new InvalidOperationException("KeyStoreException: Uninitialized keystore"); }
		}

		public interface IEntry
		{
		}

		public interface IProtectionParameter
		{
		}

		public class PasswordProtection : Java.Lang.Object, IProtectionParameter
		{
			public PasswordProtection(char[] password)
			{
			}
		}

		public sealed class SecretKeyEntry : Java.Lang.Object, IEntry
		{
			public SecretKeyEntry(ISecretKey secretKey)
			{
				SecretKey = secretKey;
			}

			public ISecretKey SecretKey { get; }
		}

		sealed class RawKey : Java.Lang.Object, ISecretKey
		{
			internal byte[] bytes;

			public byte[] GetEncoded()
			{
				return bytes;
			}
		}
	}
}

namespace Javax.Crypto
{
	public interface ISecretKey
	{
		byte[] GetEncoded();
	}
}
