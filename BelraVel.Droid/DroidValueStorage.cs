/*
 * Stores typed settings in the app's private shared preferences file. When a key was never
 * written, it falls back to defaults copied from Defaults.ValueStorage. Each setter commits its
 * edit synchronously. Doubles are held as floats, and dates as strings of UTC file-time ticks,
 * where an empty string means no value.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Android.App;
using Android.Content;

namespace BelraVel.Droid {
    public class DroidValueStorage : IValueStorage {
        private static ISharedPreferences pref = Application.Context.GetSharedPreferences("preferences", FileCreationMode.Private);
        private Dictionary<string, object> defaults;

        public DroidValueStorage() {
            defaults = new Dictionary<string, object>();
            var storage = Defaults.ValueStorage;
            // Item1 holds the keys and Item2 the values at matching indexes. A duplicate key makes
            // Dictionary.Add throw.
            for (int i = 0; i < storage.Item1.Count; i++) {
                defaults.Add(storage.Item1[i].ToString(), storage.Item2[i]);
            }
        }

        public string GetString(string key) {
            // Every getter indexes defaults directly. A key with no default throws
            // KeyNotFoundException, and a default of a different boxed type throws on the cast.
            return pref.GetString(key, (string)defaults[key]);
        }

        public void SetString(string key, string value) {
            var e = pref.Edit();
            e.PutString(key, value);
            e.Commit();
        }

        public int GetInt(string key) {
            return pref.GetInt(key, (int)defaults[key]);
        }

        public void SetInt(string key, int value) {
            var e = pref.Edit();
            e.PutInt(key, value);
            e.Commit();
        }

        public bool GetBool(string key) {
            return pref.GetBoolean(key, (bool)defaults[key]);
        }

        public void SetBool(string key, bool value) {
            var e = pref.Edit();
            e.PutBoolean(key, value);
            e.Commit();
        }

        public double GetDouble(string key) {
            // Values come back at float precision, so storing 0.1 reads back as about 0.100000001.
            return pref.GetFloat(key, (float)defaults[key]);
        }

        public void SetDouble(string key, double value) {
            var e = pref.Edit();
            e.PutFloat(key, (float)value);
            e.Commit();
        }

        public float GetFloat(string key) {
            return pref.GetFloat(key, (float)defaults[key]);
        }

        public void SetFloat(string key, float value) {
            var e = pref.Edit();
            e.PutFloat(key, value);
            e.Commit();
        }

        public DateTime? GetDateTime(string key) {
            var v = pref.GetString(key, (string)defaults[key]);
            // An empty string marks an unset date. Anything else is parsed as a tick count, so
            // non-numeric text throws.
            if (v == "") {
                return null;
            }

            return DateTime.FromFileTimeUtc(long.Parse(v));
        }

        public void SetDateTime(string key, DateTime? value) {
            var e = pref.Edit();
            if (value != null) {
                e.PutString(key, value.Value.ToFileTimeUtc().ToString());
            }
            else {
                e.PutString(key, "");
            }
            e.Commit();
        }
    }
}
