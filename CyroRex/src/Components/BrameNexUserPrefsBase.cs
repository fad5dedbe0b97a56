/*
 * Stores user preferences as one JSON object in a file whose path a derived class supplies, with a
 * general file and a separate file per selected portal group chosen by the usePortalPrefFile flag.
 * Every get reads and parses the whole file. Every set reads the file, replaces one key, rewrites
 * the whole file and raises PropertyChanged with the key as the property name. The _lastReadFailed
 * flag is shared between the read and the set, so a set that follows an IO failure does not
 * overwrite the file with an empty object.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyroRex.Components
{
    public class BrameNexUserPrefsBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Set only by an IOException in GetAllUserPreferences and checked only by
        /// SetNamedUserPreference.
        /// </summary>
        private bool _lastReadFailed;

        #region Helper Methods

        protected BrameNexUserPrefsBase()
        {
        }

        public JObject GetAllUserPreferences(bool usePortalPrefFile)
        {
            JObject userPrefs = new JObject();
            // Cleared on every read so the flag describes only the most recent read.
            _lastReadFailed = false;

            // Read the whole file into memory then parse it
            string prefsFilePath = GetUserPreferencesFilePath(usePortalPrefFile);
            // A missing file is created empty, so the next read finds it.
            if (File.Exists(prefsFilePath))
            {
                try
                {
                    using (StreamReader file = File.OpenText(prefsFilePath))
                    using (JsonTextReader reader = new JsonTextReader(file))
                    {
                        // The cast throws if the JSON root is not an object; the general catch
                        // then returns the empty object.
                        userPrefs = (JObject) JToken.ReadFrom(reader);
                    }
                }
                catch (IOException) { _lastReadFailed = true; }
                catch { /* Oh well */ }
            }
            else
            {
                // Write empty file so that it exists and can be read later on
                WriteUserPreferences(userPrefs, usePortalPrefFile);
            }

            return userPrefs;
        }

        public JToken GetNamedUserPreference(string preferenceKey, bool usePortalPrefFile = false)
        {
            JObject userPrefs = GetAllUserPreferences(usePortalPrefFile);
            JToken prefsForKey = null;
            // A missing key yields null, and any exception is swallowed and also yields null.
            try { prefsForKey = userPrefs[preferenceKey]; }
            catch { }

            return prefsForKey;
        }

        public void SetNamedUserPreference(string preferenceKey, JToken preferences, bool usePortalPrefFile = false)
        {
            JObject userPrefs = GetAllUserPreferences(usePortalPrefFile);

            // Other parse failures leave the flag clear, so a set after them rewrites the file
            // holding only the new key.
            if (_lastReadFailed) return;

            // The indexer adds the key or replaces an existing value.
            userPrefs[preferenceKey] = preferences;

            WriteUserPreferences(userPrefs, usePortalPrefFile);
            OnPropertyChanged(preferenceKey);
        }

        /// <summary>
        /// File.CreateText truncates the existing file; failures are swallowed, so callers cannot
        /// tell whether the write happened.
        /// </summary>
        private void WriteUserPreferences(JObject preferences, bool usePortalPrefFile)
        {
            string prefsFilePath = GetUserPreferencesFilePath(usePortalPrefFile);
            try
            {
                using (StreamWriter file = File.CreateText(prefsFilePath))
                using (JsonTextWriter writer = new JsonTextWriter(file))
                {
                    preferences.WriteTo(writer);
                }
            }
            catch { /* Nothing to do */ }
        }

        /// <summary>
        /// Derived classes must override this; it is called outside any try, so the base exception
        /// reaches callers of every public method.
        /// </summary>
        protected virtual string GetUserPreferencesFilePath(bool usePortalPrefFile)
        {
            throw new NotImplementedException($"{this.GetType().FullName}.GetUserPreferencesFilePath()");
        }

        /// <summary>
        /// For example, with the flag set and a group id of 7 this returns
        /// PortalLevelUserPrefs7.json.
        /// </summary>
        protected string GetUserPreferencesLeafFilename(bool usePortalPrefFile)
        {
            string prefsFile = "BrameNexUserPrefs.json";
            if (usePortalPrefFile)
            {
                // We don't account for servers or active web maps because
                // we assume that a portal has only data from that server
                // and also has only one map that shows that data.
                prefsFile = "PortalLevelUserPrefs" + ApplicationManager.SelectedPortalGroupId + ".json";
            }
            return prefsFile;
        }

        protected void OnPropertyChanged([CallerMemberName]string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion Helper Methods
    }
}
