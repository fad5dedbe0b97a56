using System;
using System.Collections.Generic;
using System.IO;
using CyroRex.Utils;

namespace CyroRex.Components.IncrementalData
{
    /**
     * The tracking data for a package that will be downloaded. These are cached on the client- and a single package could have multiple downloads for
     * the incremental data. Each client json file tracks the incrmental files downloaded and applied to the region gdb.
     */
    public class PackageTrackingData
    {
        public string                                          PackageName { get; set; } //The MasterPackage name
        public string                                          ReplicaRoot { get; set; } //the Root directory when everything for a package is stored on the client
        public Dictionary<string, ClientFileTrackingData> ClientTrackingData { get; set; } //the region incrmental data data that we're trying to track.

        public const string                   INCREMENTAL_REPLICAS_PREFIX = "";

        /// <summary>
        /// Creates Documents/Data/Incremental/&lt;name without spaces&gt; and sets ReplicaRoot to
        /// it, so "North Area" gives ".../Data/Incremental/NorthArea". ClientTrackingData starts
        /// empty.
        /// </summary>
        public PackageTrackingData(string packageName)
        {
            PackageName = packageName;
            ClientTrackingData = new Dictionary<string, ClientFileTrackingData>();

            string DocumentsPath = System.IO.Path.Combine(ApplicationManager.DocumentsDirectory, "Data");

            if (!Directory.Exists(DocumentsPath))   // Create Directories to hold all the downloaded code.
                Directory.CreateDirectory(DocumentsPath);

            var IncrementalRootPath = System.IO.Path.Combine(DocumentsPath,
                "Incremental");

            if (!Directory.Exists(IncrementalRootPath))   // Create Directories to hold all the downloaded code.
                Directory.CreateDirectory(IncrementalRootPath);

            // packageName must not be null, because Replace is called on it directly.
            String localPackageName = PackageName.Replace(" ", string.Empty) ?? "";

            ReplicaRoot = System.IO.Path.Combine(IncrementalRootPath, localPackageName);

            if (!Directory.Exists(ReplicaRoot))   // Create Directories to hold all the replica paths.
                Directory.CreateDirectory(ReplicaRoot);

        }
    }
}
