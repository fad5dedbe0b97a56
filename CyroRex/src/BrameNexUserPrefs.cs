using CyroRex.Android;
using CyroRex.Components;

namespace CyroRex
{
	public class BrameNexUserPrefs : BrameNexUserPrefsBase
	{
        /// <summary>
        /// Lazily created on first access with no locking, so two threads reading Instance at the
        /// same moment could each build an instance.
        /// </summary>
        static BrameNexUserPrefs _Instance;
        public static BrameNexUserPrefs Instance
        {
            get
            {
                if (_Instance == null)
                {
                    _Instance = new BrameNexUserPrefs();
                }
                return _Instance;
            }
        }

        protected BrameNexUserPrefs() : base() { }

        /// <summary>
        /// Resolves the preferences leaf name for the portal or non-portal file, then lets
        /// CyroRexFile place it in a directory.
        /// </summary>
        protected override string GetUserPreferencesFilePath(bool usePortalPrefFile)
        {
            var cyroRexFile = new EFCloudFile();
            return cyroRexFile.GetFilePathAndName(GetUserPreferencesLeafFilename(usePortalPrefFile));
        }
    }
}
