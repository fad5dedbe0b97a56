/*
 * Derives, from one tracked package and one download file, the local and server paths used for
 * incremental data downloads. GeneratePaths sets every property except OperationalDataPath,
 * overwriting earlier values. Until it runs, the properties stay null.
 */
using System;
using System.IO;
using CyroRex.Models;
using CyroRex.Extensions;

namespace CyroRex.Components.IncrementalData
{
    public class PathData
    {
        private const string REPLICA_PREFIX = "incrementalReplicas_";
        private const string JSON_SUFFIX = ".json";
        private const string DOWNLOAD = "Download";

        public string DownloadDirPath { get; set; }

        public string ReplicaDirPath { get; set; } 

        public string IncrementalDownloadDirPath { get; set; }

        public string OperationalDataPath { get; set; }

        public string ServerRegionGdbPath { get; set; }

        public string JsonClientFilePath { get; set; }

        public string JsonServerFilePath { get; set; }

        public string ServerJsonFilePath { get; set; }

        public string ClientRegionGdbPath { get; set; }

        public string PackageMarkedForDeletion { get; set; }

        public string RegionGdbTargetDirPath { get; set; }

        public string ServerIncrementalPath { get; set; }

        public void GeneratePaths(PackageTrackingData packageData, DataDownloadFile downloadFile)
        {
            DownloadDirPath = Path.Combine(ApplicationManager.DocumentsDirectory, DOWNLOAD);
            // The converted label names the replica folder and both tracking JSON files inside it.
            string fileName = downloadFile.Label.RemoveSpaces();
            ReplicaDirPath = Path.Combine(packageData.ReplicaRoot, fileName);
                
            ClientRegionGdbPath = Path.Combine(ReplicaDirPath, Path.GetFileName(downloadFile.FileName));

            // Path.ChangeExtension swaps the package name's extension, so pkg.zip becomes
            // pkg.PackageMarkedForDeletion in the Download folder.
            string packageMarkedForDeletion = Path.ChangeExtension(packageData.PackageName, ".PackageMarkedForDeletion");
            PackageMarkedForDeletion = Path.Combine(DownloadDirPath, packageMarkedForDeletion);
          
            var dataFolderPath = Path.Combine(ApplicationManager.DocumentsDirectory, "Data");
            RegionGdbTargetDirPath = Path.Combine(dataFolderPath, downloadFile.AppDirectory);

            IncrementalDownloadDirPath = Path.Combine(ReplicaDirPath, DOWNLOAD);

            // Backslashes become forward slashes to match the server's path form.
            ServerRegionGdbPath = downloadFile.FileToDownload.Replace("\\", "/");

            string layerTrackingJson = "server_" + fileName + JSON_SUFFIX;
            JsonServerFilePath = Path.Combine(ReplicaDirPath, layerTrackingJson);

            string fileNameOnly = downloadFile.FileName.RemoveExtension();
            // Joined with '/' rather than Path.Combine, using fileNameOnly as both the folder and
            // the file name.
            ServerJsonFilePath = fileNameOnly + "/" + fileNameOnly + JSON_SUFFIX;
            JsonClientFilePath = Path.Combine(ReplicaDirPath, "client_" + fileName + JSON_SUFFIX);

            // Unlike ServerJsonFilePath, this path uses Path.Combine, so its separator is the
            // platform's.
            ServerIncrementalPath = Path.Combine(fileNameOnly, "incrementals");
        }

    }
}
