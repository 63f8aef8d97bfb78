using System;
using System.Collections.Generic;
#if MONO
#else
using System.Runtime.InteropServices.WindowsRuntime;
#endif

using static BelraVel.Services;

namespace BelraVel
{
    public static class Defaults
	{
        public static Tuple<List<object>, List<object>> ValueStorage
        {
            get
            {
                var keys = new List<object> ();
				keys.Add ("pushtoken");
				keys.Add ("installationid");
                keys.Add ("systemhtml");
                var defaults = new List<object> ();
                defaults.Add ("");
                defaults.Add ("");
                defaults.Add ("");
                return new Tuple<List<object>, List<object>> (keys, defaults);
            }
        }

        public static string ApiUrl
        {
            get
            {
                return "https://content-sync.example/api/app/v2/";

            }
        }

        public static string ReachabilityHost
        {
            get
            {
                return "https://content-sync.example";
            }
        }

        public static string SystemFilesGuid
        {
            get
            {
                return "c6749b793ad84ff9926f197ae05faa84";
            }
        }

	}

}
