namespace CyroRex.Models
{
    /// <summary>
    /// These are plain boot and sign-in settings. Paths and URIs are kept as raw strings, and
    /// nothing here validates them.
    /// </summary>
    public class AppSettings
    {
        public string ServiceUri { get; set; }
        public string ClientId { get; set; }
        public string RedirectUri { get; set; }
        public bool SaveCredentials { get; set; }

        /// <summary>
        /// Whether to bypass authentication the next time the app boots up.
        /// </summary>
        public bool PersistSession { get; set; }
        
        /// <summary>
        /// Maximum lifetime of auto-generated token
        /// </summary>
        public int TokenLifetime { get; set; }
        /// <summary>
        /// Disk location for the file containing the refresh token for future logins.
        /// </summary>
        public string RefreshTokenFile { get; set; }
        /// <summary>
        /// Disk location for the file containing the ArcGIS deployment key(s).
        /// </summary>
        public string ArcGISLicenseFile { get; set; }

        /// <summary>
        /// Disk location for the serialized Esri.ArcGISRuntime.Security.CredentialRequestInfo
        /// </summary>
        public string UserDetailsFile { get; set; }
        
        /// <summary>
        /// Disk location for the XML configuration file for this app.
        /// </summary>
        public string ConfigFileName { get; set; }


        /// <summary>
        /// This is a flag only. This class does not tie it to SaveCredentials or PersistSession.
        /// </summary>
        public bool IsIntegratedWindowsAuthentication { get; set; }
    }
}
