/*
 * Keeps string values in a Java KeyStore of the platform default type, saved to an app-private
 * file and reloaded on construction. Each value is stored as a secret key entry whose raw bytes
 * are the UTF-8 text, so GetString undoes SetString by decoding the encoded key. Every set or
 * delete rewrites the whole file under a static lock.
 */
using System;
using System.Text;

using Android.App;
using Android.Content;
using Android.Runtime;

using Java.IO;
using Java.Security;

using Javax.Crypto;

using BelraVel;

namespace BelraVel.Droid {
    public class DroidSecureValueStorage : ISecureValueStorage {
        public DroidSecureValueStorage(Context context) {
            this.context = context;

            ks = KeyStore.GetInstance(KeyStore.DefaultType);
            prot = new KeyStore.PasswordProtection(Password);
            try {
                lock (fileLock) {
                    using (var s = context.OpenFileInput(FileName)) {
                        ks.Load(s, Password);
                    }
                }
            }
            catch {
                // If the file is missing or cannot be loaded, the store starts empty instead. It
                // does this by calling load with a null stream, which KeyStore treats as a request
                // to initialize an empty store.
                LoadEmptyKeyStore(Password);
            }
        }

        private void LoadEmptyKeyStore(char[] password) {
            // The JNI method id is looked up once and kept in a static field for later calls.
            if (id_load_Ljava_io_InputStream_arrayC == IntPtr.Zero)
                id_load_Ljava_io_InputStream_arrayC = JNIEnv.GetMethodID(ks.Class.Handle, "load", "(Ljava/io/InputStream;[C)V");
            IntPtr native_p0 = IntPtr.Zero;
            IntPtr native_p1 = JNIEnv.NewArray(password);
            JNIEnv.CallVoidMethod(ks.Handle, id_load_Ljava_io_InputStream_arrayC, new JValue[] {
                            new JValue (native_p0),
                            new JValue (native_p1)});
            JNIEnv.DeleteLocalRef(native_p0);
            if (password != null) {
                // Copies the Java char array back into the managed password array, then frees its
                // local reference.
                JNIEnv.CopyArray(native_p1, password);
                JNIEnv.DeleteLocalRef(native_p1);
            }
        }

        private void Save() {
            lock (fileLock) {
                using (var s = context.OpenFileOutput(FileName, Android.Content.FileCreationMode.Private)) {
                    ks.Store(s, Password);
                }
            }
        }

        public string GetString(string key) {
            var v = "";
            // A missing key, or an entry that is not a secret key entry, leaves the value as an
            // empty string instead of throwing.
            var e = ks.GetEntry(key, prot) as KeyStore.SecretKeyEntry;
            if (e != null) {
                var data = e.SecretKey.GetEncoded();
                v = Encoding.UTF8.GetString(data);
            }
            return v;
        }

        public void SetString(string key, string value) {
            var e = new KeyStore.SecretKeyEntry(new SecretEntry(value));
            ks.SetEntry(key, e, prot);
            Save();
        }

        public void DeleteString(string key) {
            ks.DeleteEntry(key);
            Save();
        }

        private Context context;
        private KeyStore ks;
        private KeyStore.PasswordProtection prot;

        /// <summary>
        /// Static, so every instance's loads and saves of the one file are serialized.
        /// </summary>
        static readonly object fileLock = new object();
        const string FileName = "BelraVel.SecureValues";
        static readonly char[] Password = "KEYSTORE_PASSWORD_PLACEHOLDER".ToCharArray();

        static IntPtr id_load_Ljava_io_InputStream_arrayC;

        /// <summary>
        /// Minimal ISecretKey that carries UTF-8 bytes and reports RAW for both algorithm and
        /// format, so plain text can be stored as a secret key entry.
        /// </summary>
        class SecretEntry : Java.Lang.Object, ISecretKey {
            public SecretEntry(string value) {
                bytes = Encoding.UTF8.GetBytes(value);
            }

            public byte[] GetEncoded() {
                return bytes;
            }

            public string Algorithm {
                get {
                    return "RAW";
                }
            }

            public string Format {
                get {
                    return "RAW";
                }
            }

            byte[] bytes;
        }
    }
}
