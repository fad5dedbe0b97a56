namespace CyroRex.Models
{
    /// <summary>
    /// Represents a directory within the app.
    /// </summary>
    public class AppDirectory
    {
        // Name of the directory.
        public string Name { get; set; }
        // Parent directory
        public string ParentDir { get; set; }
    }
}
