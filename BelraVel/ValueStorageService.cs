/*
 * Wraps the platform IValueStorage as a singleton with string properties for the installationid,
 * pushtoken and systemhtml keys, the same keys Defaults.ValueStorage lists. Reads and writes go
 * straight to the storage without caching.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static BelraVel.Services;

namespace BelraVel
{
	public class ValueStorageService
	{
        private static ValueStorageService instance = new ValueStorageService();
        IValueStorage valueStorage;

		private ValueStorageService()
		{
            this.valueStorage = ServiceContainer.Resolve<IValueStorage>();
			// initialize installation guid if required
			if (string.IsNullOrEmpty (this.InstallationId))
			{
				// The installation id is created on first construction when none is stored; later
				// reads return the stored value, and only this class can set it.
				this.InstallationId = System.Guid.NewGuid().ToString ();
			}
		}

		public static ValueStorageService DefaultService
		{
			get
			{
				return instance;
			}
		}

		public string InstallationId
		{
			get
			{
				return this.valueStorage.GetString ("installationid");
			}
			protected set
			{
				this.valueStorage.SetString ("installationid", value);
			}
		}

		public string PushToken
		{
			get
			{
				return this.valueStorage.GetString ("pushtoken");
			}
			set
			{
				this.valueStorage.SetString ("pushtoken", value);
			}
		}

        public string SystemHtml
        {
            get
            {
                return this.valueStorage.GetString ("systemhtml");
            }
            set
            {
                this.valueStorage.SetString ("systemhtml", value);
            }
        }

	}
}
