/*
 * Keeps one download label's incremental-data state on disk as a client JSON file: its paths,
 * master names and the names of incremental geodatabases already applied. It compares that state
 * with a server JSON to decide what to fetch. CreateClientTrackingData loads or creates the client
 * file and attaches the in-memory callbacks. FilesToDownload and NewFileToDownload report pending
 * work. DownloadAndApplyData either downloads and extracts a whole region geodatabase, or
 * downloads incremental zips, stitches each into the region geodatabase and writes an install
 * marker file. ServerData is read lazily from the server JSON, and that file is downloaded again
 * when the remote copy is newer than the local one.
 */
using CyroRex.Models;
using CyroRex.Utils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Forms;
using System.IO.Compression;

using CyroRex.Interfaces;
using CyroRex.Extensions;

namespace CyroRex.Components.IncrementalData
{
    public class ClientFileTrackingData
    {
        public string MasterGeodatabase { get; set; }
        public string StitchMasterFile { get; set; }

        public DataDownloadFile DownloadFile { get; set; }

        /// <summary>
        /// Geodatabase names, without ".zip", that are already applied or made obsolete by a full
        /// region download. GetFilesToBeDownloaded and NeedToDownloadRegion check the server lists
        /// against this list.
        /// </summary>
        public List<string> AppliedIncrementalFiles { get; set; }

        public PathData Paths { get; set; } // All the paths needed.

        /// <summary>
        /// Not written to the client JSON; LoadServerData rebuilds it from the server JSON file.
        /// </summary>
        [JsonIgnore]
        public ServerFileTrackingData ServerData { get; set; } // Incremental data located in the Incremental config and updated when new files are useable.

        public delegate Task CheckPackagesUpdatedCallback(string label);
        public delegate Task DownloadCompletedCallback(DownloadFile downloadFile, DataDownloadFile dataDownloadFile, Uri uri);
        /// <summary>
        /// The callbacks are private and excluded from JSON, so they live only in memory and must
        /// be attached again after every load.
        /// </summary>
        [JsonIgnore]
        private ClientFileTrackingData.DownloadCompletedCallback DownloadCallback { get; set; }
        [JsonIgnore]
        private ClientFileTrackingData.CheckPackagesUpdatedCallback CheckPackagesCallback { get; set; }
        [JsonIgnore]
        private EFHttp.CallBack PercentCallback { get; set; }

        /// <summary>
        /// One logger shared by every instance, resolved through the dependency service when the
        /// type is first used.
        /// </summary>
        static private INLogLogger Logger = DependencyService.Get<INLogManager>().GetLog("C:\\Users\\developer\\source\\repos\\work\\BrameNex_Mobile\\EFCloud\\EFCloud.Shared\\Components\\IncrementalData\\ClientFileTrackingData.cs");

        /**
          * Constructor, initial path creation, and json file creation/loading when you need to work with multiple files.
          */
        public static ClientFileTrackingData CreateClientTrackingData(DataDownloadFile downloadFile, PackageTrackingData packageData, EFHttp.CallBack pctCallback,
                                                                 ClientFileTrackingData.CheckPackagesUpdatedCallback checkPackagesCallback, ClientFileTrackingData.DownloadCompletedCallback downloadCallback)
        {
            // Spaces are stripped from the label, so a label "North Zone" gets the folder
            // "NorthZone" under the package's replica root.
            string dataLabelRoot = Path.Combine(packageData.ReplicaRoot, downloadFile.Label.Replace(" ", string.Empty));
            if (!Directory.Exists(dataLabelRoot))       // Create Directories to hold all the downloaded code.
                Directory.CreateDirectory(dataLabelRoot);

            string theClientJsonFilePath = Path.Combine(dataLabelRoot, "client_" + downloadFile.Label.RemoveSpaces() + ".json");

            ClientFileTrackingData clientData;
            // The lock is static, so instances for the same label cannot create and read the
            // client file at the same moment.
            lock(clientJsonFileLock)
            {
                // On first use the paths are generated and saved at once. Later loads take paths
                // and AppliedIncrementalFiles from the JSON, so a change to GeneratePaths does not
                // reach labels that are already tracked.
                if (!File.Exists(theClientJsonFilePath))    // Create the json files being used to track server and client vs2000 files.
                {
                    PathData thePaths = new PathData();
                    thePaths.GeneratePaths(packageData, downloadFile);
                    clientData = new ClientFileTrackingData
                    {
                        MasterGeodatabase = packageData.PackageName,
                           Paths = thePaths,
                           StitchMasterFile = downloadFile.StitchMasterFile,
                               DownloadFile = downloadFile,
                               AppliedIncrementalFiles = new List<string>()
                    };
                    String jsonClientString = JsonConvert.SerializeObject(clientData, Formatting.Indented);
                    File.WriteAllText(theClientJsonFilePath, jsonClientString);
                }
                else
                {
                    clientData = JsonConvert.DeserializeObject<ClientFileTrackingData>(File.ReadAllText(theClientJsonFilePath));
                }
            }

            //always set the callback functions
            clientData.PercentCallback = pctCallback;
            // Deserialization leaves these members null because they are excluded from JSON, so
            // they are assigned on both the create path and the load path.
            clientData.CheckPackagesCallback = checkPackagesCallback;
            clientData.DownloadCallback = downloadCallback;

            var clientPaths = clientData.Paths;

            // Runs on every call, so replica and incremental folders deleted between runs are
            // recreated.
            if (!Directory.Exists(clientPaths.ReplicaDirPath))       // Create Directories to hold all the replica paths.
                Directory.CreateDirectory(clientPaths.ReplicaDirPath);

            if (!Directory.Exists(clientPaths.IncrementalDownloadDirPath))   //create the incremental download directory if it doesn't already exist
                Directory.CreateDirectory(clientPaths.IncrementalDownloadDirPath);


            return clientData;
        }

        /// <summary>
        /// Refreshes the server JSON before loading it. Returns 0 when there is no server data or a
        /// deletion marker exists, and 1 when a full region download is needed. Otherwise it
        /// returns the number of pending incremental files.
        /// </summary>
        public async Task<int> FilesToDownload()
        {
            await UpdateJsonServerFileIfNecessary();

            if (!LoadServerData())
            {
                return 0;
            }

            if (File.Exists(Paths.PackageMarkedForDeletion))
            {
                return 0;
            }

            if (await NeedToDownloadRegion())
            {
                return 1;
            }
            else
            {
                // With no local region geodatabase there is nothing to apply incrementals to, so
                // pending incrementals count as none.
                if(File.Exists(Paths.ClientRegionGdbPath))
                {
                    return GetFilesToBeDownloaded().Count;
                }
                else
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Per instance, unlike the static client-file lock; it guards reloading ServerData for
        /// this label only.
        /// </summary>
        private object serverJsonFileLock = new object();

        /// <summary>
        /// Reads the server json once and caches it, and forceReload rereads it. On a parse error
        /// the message is shown, ServerData keeps its previous value and the method returns true
        /// only if that previous value exists.
        /// </summary>
        private bool LoadServerData(bool forceReload = false)
        {
            if (ServerData == null || forceReload)
            {
                lock (serverJsonFileLock)
                {
                    // Be sure to update the Server Json before you call any of this function.
                    if (File.Exists(Paths.JsonServerFilePath))
                    {
                        try
                        {
                            string thisServerData = File.ReadAllText(Paths.JsonServerFilePath);
                            ServerData = JsonConvert.DeserializeObject<ServerFileTrackingData>(thisServerData);
                        }
                        catch (Exception exp)
                        {
                            EFMessenger.ShowAndLogExceptions(exp, "Incremntal Server JSON doesn't match the models: " + exp.Message);
                            return ServerData != null;
                        }
                    }
                    else
                    {
                        // Reached only when ServerData is null or a reload is forced. A forced
                        // reload with the file missing returns false but keeps the old ServerData.
                        return false;
                    }
                }
            }

            return true;
        }

        // The download servers may have an update for the package master file, so download it first.
        private async Task UpdateJsonServerFileIfNecessary()
        {
            // A slash is added only when the base URL lacks a trailing one, so base plus relative
            // server path never gets a double slash.
            var packageJsonFile = new Uri(ConfigManager.DownloadToolSettings.DataDownloadUrl + (ConfigManager.DownloadToolSettings.DataDownloadUrl.EndsWith("/") ? string.Empty : "/") + Paths.ServerJsonFilePath);
            var lastModified = await EFHttp.GetHttpLastModifiedDate(packageJsonFile);
            // For a missing local file .NET reports a very early default time, so any server date
            // counts as newer and the file is downloaded.
            DateTime serverPackageJsonFileTime = new FileInfo(Paths.JsonServerFilePath).LastWriteTime;

            // Download any newer change data subjson files.
            if (lastModified > serverPackageJsonFileTime)
            {
                await DownloadFileToLocation(packageJsonFile, Paths.JsonServerFilePath); // create new file.
                // Forces the reload because the cached ServerData would otherwise keep describing
                // the old file.
                LoadServerData(true);
            }
        }

        /// <summary>
        /// Deletes any existing target, asks the server for the file size, then downloads to the
        /// target and reports progress through PercentCallback. If the download throws, the
        /// previous local copy is already gone.
        /// </summary>
        private async Task DownloadFileToLocation(Uri downloadFileUri, String targetFilePath, bool downloadOnCellular = true)
        {
            string tempLocalFileName = Path.GetFileName(downloadFileUri.AbsolutePath);
            var downloadFile = new DataDownloadFile
            {
                FileName = tempLocalFileName, FileToDownload = downloadFileUri.AbsolutePath,
                AppDirectory = ApplicationManager.DocumentsDirectory,
            };

            String targetFileName = Path.GetFileName(targetFilePath);
            var destFile = new DownloadFile()
            {
                FileName = targetFileName, AppDirectory = ApplicationManager.DocumentsDirectory, FileToDownload = targetFilePath
            };

            if (File.Exists(targetFilePath))
            {
                File.Delete(targetFilePath); // Kill the old file before we write over it.
            }
            var ServerJsonFileSize = await EFHttp.GetHttpFileSize(downloadFileUri);

            await EFHttp.DownloadHttpFile(downloadFileUri, ServerJsonFileSize, targetFilePath, 0, PercentCallback, downloadOnCellular);
        }

        /// <summary>
        /// Server AvailableIncrementalFiles minus names in AppliedIncrementalFiles minus names
        /// whose zip already sits in the incremental download folder. Example: server lists A, B,
        /// C; A is applied; B.zip is on disk; the result is [C]. The result is empty when server
        /// data can't be loaded.
        /// </summary>
        public List<string> GetFilesToBeDownloaded()
        {
            List<string> results = new List<string>();

            if(LoadServerData())
            {
                foreach (var serverIncrementalFileName in ServerData.AvailableIncrementalFiles)   // Create a list of files to download
                {
                    if (!AppliedIncrementalFiles.Contains(serverIncrementalFileName.GeodatabaseName))
                    {
                        var serverIncrementalFileAndZipName = serverIncrementalFileName.GeodatabaseName + ".zip";
                        var ServerJsonFileName = Path.Combine(Paths.IncrementalDownloadDirPath, serverIncrementalFileAndZipName);

                        // A zip that was downloaded but not yet applied is skipped here;
                        // ApplyIncrementalChanges still picks it up from the folder.
                        if (!File.Exists(ServerJsonFileName))
                        {
                            results.Add(serverIncrementalFileName.GeodatabaseName);
                        }
                    }
                }
            }

            return results;
        }

        /**
         * The tracker for what region a region needs to be downloaded from the server is if there is a new major gdb region
         * file on the server
         */
        public async Task<bool> NeedToDownloadRegion()
        {
            bool regionOnServer = !File.Exists(Paths.ClientRegionGdbPath);
            if (regionOnServer)
            {
                regionOnServer = await RegionGdbExistsOnServer();
            }

            if (regionOnServer)
            {
                return true;
            }

            if(LoadServerData())
            {
                foreach (var removedDataBaseFile in ServerData.RemovedIncrementalFiles)
                {
                    if (!AppliedIncrementalFiles.Contains(removedDataBaseFile.GeodatabaseName))
                        return true;
                }
            }

            return false;
        }

        /**
         * Test the Server for a newer Region GDB file and return true if it exists. This will not keep track of changes to that file yet.
         */
        async Task<bool> RegionGdbExistsOnServer()
        {
            var regionFileUri = new Uri(ConfigManager.DownloadToolSettings.DataDownloadUrl + (ConfigManager.DownloadToolSettings.DataDownloadUrl.EndsWith("/") ? string.Empty : "/") + Paths.ServerRegionGdbPath);
            if (await EFHttp.FileExists(regionFileUri))
            {
                return true;
            }
            return false;
        }

        /**
         * The tracker for what data needs to be downloaded from the server. File naming and modified timestamps are the source
         * of truth that we are trying to download them all.
         */
        public async Task<int> DownloadAndApplyData(string stitchGdb)
        {
            if (await NeedToDownloadRegion())
            {
                await DownloadAndStitchRegion();
                return 1;
            }
            else
            {
                var filesToBeDownloadedCount = GetFilesToBeDownloaded().Count;
                await DownloadAndApplyIncrementalData(stitchGdb);
                return filesToBeDownloadedCount;
            }
        }

        /// <summary>
        /// Order: marker token, zip download, extraction over RegionGdbTargetDirPath, copy of the
        /// zip into the replica folder, awaited callback, zip deletion, then every server available
        /// and removed name recorded as applied. Any exception is logged and shown, and the client
        /// JSON is then not saved.
        /// </summary>
        async Task DownloadAndStitchRegion()
        {
            try
            {
                var  regionGdbUri = new Uri(ConfigManager.DownloadToolSettings.DataDownloadUrl + (ConfigManager.DownloadToolSettings.DataDownloadUrl.EndsWith("/") ? string.Empty : "/") + Paths.ServerRegionGdbPath);
                string regionGdbZipName = Path.GetFileName(Paths.ClientRegionGdbPath) + ".zip";
                var regionGdbZipPath = Path.Combine(Paths.DownloadDirPath, regionGdbZipName);

                var operatingCompanyToken = Path.Combine(Paths.DownloadDirPath, ConfigManager.OperatingCompany + ".OperatingCompany");
                if (!File.Exists(operatingCompanyToken))
                {
                    // File.Create returns an open stream; closing it at once leaves an empty
                    // marker file named after the operating company.
                    var operatingCompanyTokenStream = File.Create(operatingCompanyToken);
                    operatingCompanyTokenStream.Close();
                }

                await DownloadFileToLocation(regionGdbUri, regionGdbZipPath);    // this is in the GDB directory.

                // The overwrite flag replaces files left by an earlier region extraction.
                ZipFile.ExtractToDirectory(regionGdbZipPath, Paths.RegionGdbTargetDirPath, true);
                File.Copy(regionGdbZipPath, Path.Combine(Paths.ReplicaDirPath, regionGdbZipName), true);

                var downloadFile = new DownloadFile
                {
                    Label = MasterGeodatabase, FileToDownload = regionGdbZipPath,
                    AppDirectory = DownloadFile.AppDirectory, FileName = Path.GetFileName(regionGdbZipPath),
                    NewModifiedDate = DateTime.Now
                };

                // Awaited before the zip is deleted, so the callback can still read the zip at
                // FileToDownload.
                await DownloadCallback(downloadFile, DownloadFile, regionGdbUri);

                File.Delete(regionGdbZipPath);
                // The fresh region already holds these changes. Recording the removed names as
                // applied is what makes NeedToDownloadRegion return false afterwards.
                if (LoadServerData())
                {
                    foreach (var serverFileIncrementalName in ServerData.AvailableIncrementalFiles)
                    {
                        if (!AppliedIncrementalFiles.Contains(serverFileIncrementalName.GeodatabaseName))
                            AppliedIncrementalFiles.Add(serverFileIncrementalName.GeodatabaseName);
                    }

                    foreach (var serverFileRemovedName in ServerData.RemovedIncrementalFiles)
                    {
                        if (!AppliedIncrementalFiles.Contains(serverFileRemovedName.GeodatabaseName))
                            AppliedIncrementalFiles.Add(serverFileRemovedName.GeodatabaseName);
                    }
                }

                SaveClientJsonFile();
            }
            catch (Exception exp)
            {
               string messageError = string.Format("Error downloading and stitching region {0}:\n{1}", DownloadFile.Label, exp.Message);
               Logger.Error(exp, messageError);
               await EFMessenger.warningMsg(messageError);
            }
        }

        /// <summary>
        /// Serializes the whole instance, except members excluded from JSON, under the same static
        /// lock used by CreateClientTrackingData.
        /// </summary>
        private void SaveClientJsonFile()
        {
            lock (clientJsonFileLock)
            {
                if (File.Exists(Paths.JsonClientFilePath))
                    File.Delete(Paths.JsonClientFilePath);

                var serializedFile = JsonConvert.SerializeObject(this, Formatting.Indented);

                File.WriteAllText(Paths.JsonClientFilePath, serializedFile);
            }
        }


        /// <summary>
        /// Each download has its own try, so one failed file does not stop the others. Applying,
        /// writing the marker and notifying then run on whatever zips are present. An error in
        /// those later steps is logged and shown.
        /// </summary>
        async Task DownloadAndApplyIncrementalData(string stitchGdb)
        {
            try
            {
                // The pending list is computed once, before any download starts.
                foreach (var filename in GetFilesToBeDownloaded())
                {
                    try
                    {
                        var serverIncrementalFilePath = Path.Combine(Paths.ServerIncrementalPath, filename + ".zip");
                        var serverUri = new Uri(ConfigManager.DownloadToolSettings.DataDownloadUrl + (ConfigManager.DownloadToolSettings.DataDownloadUrl.EndsWith("/") ? string.Empty : "/") + serverIncrementalFilePath);

                        var targetFile = Path.Combine(Paths.IncrementalDownloadDirPath, filename);
                        targetFile += ".zip";

                        await DownloadFileToLocation(serverUri, targetFile);
                    }
                    catch (Exception exp)
                    {
                        string messageError = $"Error downloading incremental file {filename}:\n{exp.Message}";
                        Logger.Error(exp, messageError);
                        await EFMessenger.warningMsg(messageError);
                    }
                }

                ApplyIncrementalChanges();
                CreateMmpkToInstallFile(stitchGdb);
                CheckPackagesCallback(DownloadFile.Label);
            }
            catch (Exception exp)
            {
                string messageError = $"Error applying incremental data:\n{exp.Message}";
                Logger.Error(exp, messageError);
                await EFMessenger.warningMsg(messageError);
            }
        }

        //For MMPKtoInstall- we unzip our vs2000 master replica to the download directory during downloadonly and set the location for the mmpk here
        void CreateMmpkToInstallFile(string newGdbPath)
        {
            string mmpkMasterPath;     //path to mmpkmaster file created in the vs2000 tools and stored on the device by the navigate app
            if (File.Exists(DownloadFile.StitchMasterFile))
            {
                mmpkMasterPath = DownloadFile.StitchMasterFile;
            }
            else
            {
                mmpkMasterPath = Path.Combine(EFUtils.GetMMPKDirectory(), DownloadFile.StitchMasterFile);
            }
                
            // Two GetDirectoryName calls take the grandparent, so ".../Pkg/Region/x.gdb" gives
            // ".../Pkg".
            var masterPackagPath = Path.GetDirectoryName(newGdbPath);
            masterPackagPath = Path.GetDirectoryName(masterPackagPath);

            var mmpkName = Path.GetFileName(mmpkMasterPath);

            // The format joins the name, a dot and ".MMPKTOINSTALL", so "Area.mmpk" produces
            // "Area.mmpk..MMPKTOINSTALL".
            using (var outputFile = new StreamWriter(Path.Combine(Paths.DownloadDirPath, string.Format("{0}.{1}", mmpkName, ".MMPKTOINSTALL")), false, System.Text.Encoding.UTF8))
            {
                outputFile.WriteLine(mmpkMasterPath);
                outputFile.WriteLine(masterPackagPath);
            }
        }

        /// <summary>
        /// Processes every zip in the incremental folder, including ones from earlier runs. Each
        /// zip is extracted beside itself, stitched into the region geodatabase, recorded and then
        /// deleted with its extracted copy. The client JSON is saved once, after the loop.
        /// </summary>
        void ApplyIncrementalChanges()
        {
            var incrementalDirectoryInfo = new DirectoryInfo(Paths.IncrementalDownloadDirPath);

            foreach (var fileInfo in incrementalDirectoryInfo.EnumerateFiles())
            {
                // An ordinal comparison, so ".ZIP" files are skipped.
                if (fileInfo.Extension != ".zip")
                    continue;

                ZipFile.ExtractToDirectory(fileInfo.FullName, Paths.IncrementalDownloadDirPath);
                // Cuts at the last ".zip", so ".../inc/A_12.zip" gives ".../inc/A_12", the path
                // the extraction is expected to produce.
                var incrementalGdbName = fileInfo.FullName.Substring(0, fileInfo.FullName.LastIndexOf(".zip"));
                GeodatabaseStitcher.Instance.ApplyIncrementalChangesToRegionGeodatabase(incrementalGdbName, Paths.ClientRegionGdbPath);

                // No duplicate check here, unlike the region path.
                AppliedIncrementalFiles.Add(Path.GetFileName(incrementalGdbName));      // Also track the file as applied in geodatabases 1-x as well.

                File.Delete(fileInfo.FullName);
                File.Delete(incrementalGdbName);
            }
            SaveClientJsonFile();
        }

        /// <summary>
        /// Removes only the region geodatabase file and the client JSON; folders and any zips stay.
        /// </summary>
        public void Delete()
        {
            if (File.Exists(Paths.ClientRegionGdbPath))
            {
                File.Delete(Paths.ClientRegionGdbPath);
            }

            if (File.Exists(Paths.JsonClientFilePath))
            {
                File.Delete(Paths.JsonClientFilePath);
            }
        }

        /// <summary>
        /// Static, so client JSON access for every label and instance is serialized through one
        /// lock.
        /// </summary>
        static private object clientJsonFileLock = new object();

        /// <summary>
        /// Unlike FilesToDownload, uses the cached server data without refreshing it and ignores
        /// the deletion marker and whether a local region exists.
        /// </summary>
        public async Task<bool> NewFileToDownload()
        {
            if (await NeedToDownloadRegion())
            {
                return true;
            }
            return GetFilesToBeDownloaded().Count > 0;
        }
    }
}
