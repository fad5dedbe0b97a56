namespace CyroRex.Components.IncrementalData
{
    /// <summary>
    /// One change package as listed by the server json.
    /// </summary>
    public class IncramentalFile
    {
        public string GeodatabaseName { get; set; } // This is the geodatabase name without the .zip.
        public decimal TimestampCreated { get; set; } // Track time for incremental geodatabases downloaded. Unique but cannot guarantee order.
    }
}
