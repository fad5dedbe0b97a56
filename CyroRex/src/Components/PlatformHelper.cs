/*
 * Holds a lazily created single instance and exposes the device cache directory from
 * Xamarin.Essentials as DocumentsDirectory, which ApplicationManager forwards.
 */
using CyroRex.Interfaces;
using CyroRex.Utils;
using CyroRex.ViewModels;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace CyroRex.Components
{
    public class PlatformHelper
    {
        #region Properties

        private static PlatformHelper _Instance;
        public static PlatformHelper Instance
        {
            get
            {
                if (_Instance == null)
                {
                    _Instance = new PlatformHelper();
                }

                return _Instance;
            }
        }

        public static string DocumentsDirectory
        {
            get
            {
                // Despite the property name, this is the cache directory, so the operating system
                // may clear files stored there.
                return FileSystem.CacheDirectory;
            }
        }


        #endregion
        #region Constructor

        private PlatformHelper()
        {
        }

        #endregion

    }
}
