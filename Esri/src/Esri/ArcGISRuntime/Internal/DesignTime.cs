/*
 * Holds a process-wide design-mode flag that is false until something sets it.
 */
namespace Esri.ArcGISRuntime.Internal
{
    internal static class DesignTime
    {
        // Indicates whether design-time features are requested.
        private static bool? s_isInDesignMode;
        public static bool IsDesignMode
        {
            get
            {
                // An unset flag becomes false on its first read, so the getter never returns null.
                if (s_isInDesignMode == null)
                {
                    s_isInDesignMode = false;
                }

                return (bool)s_isInDesignMode;
            }
            set
            {
                s_isInDesignMode = value;
            }
        }
    }
}
