namespace CyroRex.Components
{
    public static class ApplicationInitializer
    {
        /// <summary>
        /// The file name SqliteConstants appends to the path it is given. It is empty, so each
        /// caller's path, a full database file path, is used as it is.
        /// </summary>
        public const string CloudDatabaseFileName = "";
    }
}
