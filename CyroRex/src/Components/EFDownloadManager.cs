using CyroRex.Events;
using CyroRex.Interfaces;
using CyroRex.Models;
using CyroRex.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace CyroRex.Components
{
    /// <summary>
    /// EF Download Manager
    /// </summary>
    public class EFDownloadManager
    {
        /// <summary>
        /// The nlog logger
        /// </summary>
        static INLogLogger nlogLogger = DependencyService.Get<INLogManager>().GetLog();

        /// <summary>
        /// The required data downloaded
        /// </summary>
        public const string RequiredDataDownloaded = "Required Data Download";
        /// <summary>
        /// The required data downloading
        /// </summary>
        public const string RequiredDataDownloading = "Downloading Required Data";
        /// <summary>
        /// The required data install
        /// </summary>
        public const string RequiredDataInstall = "Installing Required Data";
        /// <summary>
        /// The download status downloading
        /// </summary>
        public const string DownloadStatusDownloading = "Downloading";
        /// <summary>
        /// The download status waiting for internet
        /// </summary>
        public const string DownloadStatusWaitingForInternet = "Waiting for internet";
        /// <summary>
        /// The download status deleting
        /// </summary>
        public const string DownloadStatusDeleting = "Marked for deletion";
        /// <summary>
        /// The download status pending installation
        /// </summary>
        public const string DownloadStatusPendingInstallation = "Pending installation";
        /// <summary>
        /// The download status installed
        /// </summary>
        public const string DownloadStatusInstalled = "Installed";
        /// <summary>
        /// The download status not downloaded
        /// </summary>
        public const string DownloadStatusNotDownloaded = "Not downloaded";
        /// <summary>
        /// The install required filename
        /// </summary>
        public const string InstallRequiredFilename = "InstallRequired.txt";
        /// <summary>
        /// The delete mmpk file name
        /// </summary>
        public const string DeleteMMPKFileName = "DeleteMMPK.txt";
        /// <summary>
        /// The operating company suffix
        /// </summary>
        public const string OperatingCompanySuffix = ".OperatingCompany";
        /// <summary>
        /// The file downloading suffix
        /// </summary>
        public const string FileDownloadingSuffix = ".FileDownloading";
        /// <summary>
        /// The package downloading suffix
        /// </summary>
        public const string PackageDownloadingSuffix = ".PackageDownloading";
        /// <summary>
        /// The package delete suffix
        /// </summary>
        public const string PackageDeleteSuffix = ".PackageMarkedForDeletion";
        /// <summary>
        /// The package pending install suffix
        /// </summary>
        public const string PackagePendingInstallSuffix = ".PackagePendingInstall";
        /// <summary>
        /// The file stitching suffix
        /// </summary>
        public const string FileStitchingSuffix = ".FileStitching";
        /// <summary>
        /// The mmpk to install extension
        /// </summary>
        public const string MMPKToInstallExtension = ".MMPKTOINSTALL";



        /// <summary>
        /// Deletes the temporary data.
        /// </summary>
        /// <returns>The temporary data.</returns>
        public async Task DeleteTemporaryData()
        {
            try
            {
                // An unset path only warns. A missing folder is created and there is nothing to
                // clear.
                string tempDir = EFUtils.GetAppDirectory(EFUtils.AppDirectory.Temp);
                if (string.IsNullOrWhiteSpace(tempDir))
                {
                    await EFMessenger.warningMsg("Temporary data path not set in application config ...");
                    return;
                }

                // make sure the temp dir exists
                if (!Directory.Exists(tempDir))
                {
                    Directory.CreateDirectory(tempDir);
                    return;
                }

                DirectoryInfo di = new DirectoryInfo(tempDir);

                // Only files directly in the temp folder are deleted; subfolders and their
                // contents remain.
                foreach (FileInfo file in di.GetFiles())
                {
                    file.Delete();
                }
            }
            catch (Exception ex)
            {
                // Errors are shown and logged, not rethrown. Files after the one that failed are
                // left in place.
                EFMessenger.ShowAndLogExceptions(ex, $"Error deleting temporary data");
            }
        }

        /// <summary>
        /// Removes the packages marked for deletion.
        /// </summary>
        public void RemovePackagesMarkedForDeletion()
        {
            try
            {
                // delete any packages flagged for deletion
                string downloadDir = EFUtils.GetAppDirectory(EFUtils.AppDirectory.Download);
                string processedDir = EFUtils.GetAppDirectory(EFUtils.AppDirectory.Processed);
                // Markers are named "<PackageName>.PackageMarkedForDeletion".
                // GetFileNameWithoutExtension strips only that last suffix, so
                // "A.B.PackageMarkedForDeletion" gives the package name "A.B".
                IEnumerable<string> packagesFlaggedForDeletion = Directory.EnumerateFiles(downloadDir, $"*{PackageDeleteSuffix}");
                foreach (string packageFlaggedForDeletion in packagesFlaggedForDeletion)
                {
                    // find the files to delete
                    foreach (DataDownloadPackage package in ConfigManager.DownloadToolSettings.GetDataDownloadPackages())
                    {
                        // only go on if this is the package flagged for deletion (file name will be the package name)
                        if (package.PackageName == Path.GetFileNameWithoutExtension(packageFlaggedForDeletion))
                        {

                            foreach (DataDownloadFile downloadedFile in package.DataDownloadFiles)
                            {

                                // A file shared with a package that still has other files
                                // installed is kept, together with its processed record.
                                if (!FileInstalledForAnotherPackage(package.PackageName, downloadedFile.FileName))
                                {
                                    // delete file in destination application directory
                                    string fileToDelete = Path.Combine(EFUtils.GetAppDirectory(downloadedFile.AppDirectory), downloadedFile.FileName);
                                    if (File.Exists(fileToDelete))
                                    {
                                        File.Delete(fileToDelete);
                                    }

                                    // delete processed file
                                    string processedFileToDelete = Path.Combine(processedDir, downloadedFile.FileToDownload);
                                    if (File.Exists(processedFileToDelete))
                                    {
                                        File.Delete(processedFileToDelete);
                                    }
                                }
                            }
                        }
                    }

                    // show mobile message that we are deleting
                    string fileToShow = Path.GetFileNameWithoutExtension(packageFlaggedForDeletion);
                    // The marker is removed after its files, even when no configured package
                    // matched it. If a delete above throws, the catch ends the loop and the marker
                    // stays, so the next run tries again.
                    EFEventManager.SplashScreenTextChanged(null, $"Removing {fileToShow} ...");
                    File.Delete(packageFlaggedForDeletion);
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, $"Error removing packages marked for deletion");
            }
        }

        /// <summary>
        /// Files the installed for another package.
        /// </summary>
        /// <param name="packageToDelete">The package to delete.</param>
        /// <param name="fileToDelete">The file to delete.</param>
        /// <returns><c>true</c> if the file is still used by another installed package, <c>false</c> otherwise.</returns>
        private bool FileInstalledForAnotherPackage(string packageToDelete, string fileToDelete)
        {
            // Returns true when another package lists the same FileName and at least one of that
            // package's other files exists in its app folder. The shared file itself is not
            // checked, so a package listing only that file never keeps it.
            foreach (DataDownloadPackage package in ConfigManager.DownloadToolSettings.GetDataDownloadPackages())
            {
                // don't do anything if this is the package we will be deleting
                if (package.PackageName != packageToDelete)
                {
                    // first make sure the file we are trying to delete is part of this package
                    bool found = false;
                    foreach (DataDownloadFile downloadedFile in package.DataDownloadFiles)
                    {
                        if (downloadedFile.FileName != null && downloadedFile.FileName == fileToDelete)
                        {
                            found = true;
                            break;
                        }
                    }

                    // now check to see if the other files in this package have been downloaded
                    if (found)
                    {
                        foreach (DataDownloadFile downloadedFile in package.DataDownloadFiles)
                        {
                            if (downloadedFile.FileName != null && downloadedFile.FileName != fileToDelete)
                            {
                                // found one, so return
                                if (File.Exists(Path.Combine(EFUtils.GetAppDirectory(downloadedFile.AppDirectory), downloadedFile.FileName)))
                                    return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Installs the downloaded data.
        /// </summary>
        // install files already downloaded into their apropriate folders and remove temp files
        public async Task InstallDownloadedData()
        {
            // Order matters. A portal group switch may wipe the download folder first. Next a
            // requested MMPK is deleted before any MMPK is rebuilt. Only then are data files
            // installed.
            try
            {
                // first check operating company switch
                await CheckOperatingCompanySwitch();

                // then check/install downloaded data
                string downloadDir = EFUtils.GetAppDirectory(EFUtils.AppDirectory.Download);

                // before doing anything, delete real mmpk file if this is a switchback and it has been requested
                DeleteMMPKIfNecessary(downloadDir);

                // next, install any mmpk that needs it
                InstallMMPKs(downloadDir);

                // if there is a required files marker, take care of files not in a package
                string InstallRequiredFilepath = Path.Combine(downloadDir, InstallRequiredFilename);
                // Without the required marker, only packages with pending-install markers are
                // installed. This path returns before the operating company marker is removed.
                if (!File.Exists(InstallRequiredFilepath))
                {
                    // install files that are part of downloaded packages
                    await InstallDownloadedPackages();
                    return;
                }

                EFEventManager.SplashScreenTextChanged(null, $"Installing data files ...");

                // loop through each file in the download directory
                IEnumerable<string> downloadedFiles = Directory.EnumerateFiles(downloadDir, "*.*", SearchOption.TopDirectoryOnly);
                foreach (string downloadedFile in downloadedFiles)
                {
                    string fileName = Path.GetFileName(downloadedFile);

                    // skip the install required marker file
                    if (downloadedFile == InstallRequiredFilepath)
                    {
                        continue;
                    }

                    // Pending-install markers are dropped here because this pass already installs
                    // every downloaded file.
                    if (downloadedFile.EndsWith(PackagePendingInstallSuffix))
                    {
                        File.Delete(downloadedFile);
                        continue;
                    }

                    await InstallFile(downloadedFile);
                }


                // The marker is removed only after every file succeeded. An exception earlier
                // leaves it in place, so the whole install runs again next time.
                File.Delete(InstallRequiredFilepath);

                // remove the  operating company marker file
                string operatingCompanyMarkerFile = Path.Combine(downloadDir, ConfigManager.OperatingCompany + OperatingCompanySuffix);
                if (File.Exists(operatingCompanyMarkerFile))
                    File.Delete(operatingCompanyMarkerFile);

            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, $"Error installing the downloaded data");
            }
        }

        /// <summary>
        /// Deletes the mmpk if necessary.
        /// </summary>
        /// <param name="downloadDir">The download dir.</param>
        private void DeleteMMPKIfNecessary(string downloadDir)
        {
            try
            {

                // First make sure there is a real mmkp path specified
                string mmpkToDeletePath = Path.Combine(downloadDir, DeleteMMPKFileName);
                if (System.IO.File.Exists(mmpkToDeletePath))
                {

                    // Make sure mmpk real path does exist
                    string mmpkPathToDelete = null;
                    using (StreamReader sr = new StreamReader(mmpkToDeletePath))
                    {
                        string filePathToDelete = sr.ReadLine();
                        if (System.IO.File.Exists(filePathToDelete))
                        {
                            System.IO.File.Delete(filePathToDelete);
                        }
                        else
                        {
                            mmpkPathToDelete = filePathToDelete;
                        }
                    }

                    // Delete mmpk real path from file
                    System.IO.File.Delete(mmpkToDeletePath);

                    // log error message
                    if (mmpkPathToDelete != null)
                    {
                        nlogLogger.Warn("Could not delete MMPK file due to bad path: " + mmpkPathToDelete + ".\n" + "Deleting " + mmpkToDeletePath + ".");
                    }
                }

            }
            catch (IOException e)
            {
                // Only IOException is handled here. Other exceptions reach the catch in
                // InstallDownloadedData and stop the rest of the install.
                nlogLogger.Error(e, e.Message);
            }
        }

        /// <summary>
        /// Removes the stitched files.
        /// </summary>
        public void RemoveStitchedFiles()
        {
            // get a list of all of the master files (include full path, make lower case)
            List<string> masterFiles = new List<string>();
            // this is a list for a few reasons -- if a stitch master gets used for more than 1 stitched file, we only want it added once
            // it is theoretically possible that a stitch master will have more than 1 slave in a different package

            // while we are at it, make sure we don't touch a file that is somehow named the same as the stitch master (like a non stitched version of the one we need)

            List<string> doNotDeleteFiles = new List<string>();
            // this is a list for the same reasons as master files

            // get a list of all master files
            foreach (DataDownloadPackage package in ConfigManager.DownloadToolSettings.GetDataDownloadPackages())
            {
                foreach (DataDownloadFile downloadedFile in package.DataDownloadFiles)
                {
                    if (!string.IsNullOrWhiteSpace(downloadedFile.StitchMasterFile))
                    {
                        // Paths are lowercased so that one master shared by several entries is
                        // listed once.
                        string masterFile = Path.Combine(EFUtils.GetAppDirectory(downloadedFile.AppDirectory), downloadedFile.StitchMasterFile).ToLower();
                        if (File.Exists(masterFile) && !masterFiles.Contains(masterFile))
                        {
                            masterFiles.Add(masterFile);
                        }
                    }
                }
            }

            // cycle through the master files and see if there is a non stitch file to not delete
            foreach (string masterFile in masterFiles)
            {
                foreach (DataDownloadPackage package in ConfigManager.DownloadToolSettings.GetDataDownloadPackages())
                {
                    foreach (DataDownloadFile downloadedFile in package.DataDownloadFiles)
                    {
                        if (!string.IsNullOrWhiteSpace(downloadedFile.StitchMasterFile))
                        {
                            // is there a file that has same path but different name?
                            string filePath = EFUtils.GetAppDirectory(downloadedFile.AppDirectory);
                            if (masterFile == Path.Combine(filePath, downloadedFile.StitchMasterFile).ToLower())
                            {
                                string extension = Path.GetExtension(masterFile);
                                // An MMPK master is always deleted. Any other master is kept while
                                // the entry's own FileName exists in the same folder.
                                if (string.IsNullOrEmpty(extension) || (!extension.ToLower().Equals(".mmpk")))
                                {
                                    if (File.Exists(Path.Combine(filePath, downloadedFile.FileName)))
                                    {
                                        if (!doNotDeleteFiles.Contains(masterFile))
                                        {
                                            doNotDeleteFiles.Add(masterFile);
                                        }
                                    }
                                }

                            }
                        }
                    }
                }
            }

            // delete all of the master files
            foreach (string masterFile in masterFiles)
            {
                if (!doNotDeleteFiles.Contains(masterFile))
                {
                    File.Delete(masterFile);
                }
            }
        }
        /// <summary>
        /// Installs the downloaded packages.
        /// </summary>
        /// <returns>The downloaded packages.</returns>
        private async Task InstallDownloadedPackages()
        {
            string downloadDir = EFUtils.GetAppDirectory(EFUtils.AppDirectory.Download);
            // Markers are named "<PackageName>.PackagePendingInstall". A marker that matches no
            // configured package is never deleted.
            IEnumerable<string> packagesPendingInstall = Directory.EnumerateFiles(downloadDir, $"*{PackagePendingInstallSuffix}");
            foreach (string packagePendingInstallMarkerFilePath in packagesPendingInstall)
            {
                // find the files in the package
                foreach (DataDownloadPackage d in ConfigManager.DownloadToolSettings.GetDataDownloadPackages())
                {
                    if (d.PackageName == Path.GetFileNameWithoutExtension(packagePendingInstallMarkerFilePath))
                    {
                        EFEventManager.SplashScreenTextChanged(null, $"Installing package {d.PackageName} ...");
                        // cycle through and only deal with files that are actually downloaded
                        foreach (DataDownloadFile downloadedFile in d.DataDownloadFiles)
                        {
                            // Only files present in the download folder are installed, so a partly
                            // downloaded package installs what it has. Its marker is still removed
                            // afterwards.
                            string filePath = Path.Combine(downloadDir, Path.GetFileName(downloadedFile.FileToDownload));
                            if (File.Exists(filePath))
                            {
                                await InstallFile(filePath);
                            }
                        }
                        // delete the package pending install marker
                        File.Delete(packagePendingInstallMarkerFilePath);
                    }
                }
            }
        }

        /// <summary>
        /// Installs the m mp ks.
        /// </summary>
        /// <param name="markerFolder">The marker folder.</param>
        /// <returns>Always <c>true</c>.</returns>
        private bool InstallMMPKs(String markerFolder)
        {
            if (Directory.Exists(markerFolder))
            {
                foreach (String file in Directory.EnumerateFiles(markerFolder))
                {
                    String fileExtension = Path.GetExtension(file);

                    // Only deal with the ToInstall files
                    if (!String.IsNullOrEmpty(fileExtension) && MMPKToInstallExtension.Equals(fileExtension.ToUpper()))
                    {
                        InstallMMPK(file);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Installs the m mpk.
        /// </summary>
        /// <param name="installInfoFile">The install information file.</param>
        /// <returns>Always <c>true</c>.</returns>
        private bool InstallMMPK(String installInfoFile)
        {
            // The ToInstall file holds two lines: the MMPK file to build, then the folder of its
            // unpacked contents. A read error leaves both null. Nothing is rebuilt, and the
            // ToInstall file is still deleted.
            String tempMMPKPath = null;
            String mmpkPathToUnzip = null;

            // Extract the install directories from the ToInstall text file
            using (StreamReader sr = new StreamReader(installInfoFile, System.Text.Encoding.UTF8))
            {
                try
                {
                    tempMMPKPath = sr.ReadLine();
                    mmpkPathToUnzip = sr.ReadLine();
                }
                catch
                {
                }

                if (!string.IsNullOrEmpty(tempMMPKPath) && !string.IsNullOrEmpty(mmpkPathToUnzip))
                {
                    // The actual MMPK path may have changed since deploy, because of installs to new devices where MMJobs folder is
                    // in a different drive
                    if (!File.Exists(tempMMPKPath))
                    {
                        tempMMPKPath = FixMMPKInstallPaths(tempMMPKPath, EFUtils.GetMMPKDirectory());
                    }
                    // The actual MMPK directory may have changed for the same reasons as above, but since the directory is temp folder
                    // a different approach needs to be taken with respect to what constitutes as the "actual path"
                    if (!Directory.Exists(mmpkPathToUnzip))
                    {
                        mmpkPathToUnzip = FixMMPKInstallPaths(mmpkPathToUnzip, EFUtils.GetAppDirectory(EFUtils.AppDirectory.Temp));
                    }

                    //If the mmpk file already exists, delete it so that re-zipping of files doesn't produce weird results
                    if (File.Exists(tempMMPKPath))
                    {
                        // Any existing MMPK is removed so the zip is created fresh rather than
                        // added onto.
                        File.Delete(tempMMPKPath);
                    }

                    // zip the individual folders of the mmpk that were previously unzipped
                    if (Directory.Exists(mmpkPathToUnzip))
                    {
                        ZipFileManager zipManager = new ZipFileManager();
                        // The unpacked folder is deleted only after zipping returns. If zipping
                        // throws, the folder and the ToInstall file remain for the next run.
                        zipManager.ZipFolderIntoFile(tempMMPKPath, mmpkPathToUnzip);

                        // delete folder
                        Directory.Delete(mmpkPathToUnzip, true);
                    }
                }
            }

            // Delete the ToInstall file
            File.Delete(installInfoFile);

            // DONE!
            return true;
        }

        /// <summary>
        /// Fixes the m mpk install paths.
        /// </summary>
        /// <param name="aPath">A path.</param>
        /// <param name="realFolder">The real folder.</param>
        /// <returns>The m mpk install paths.</returns>
        public String FixMMPKInstallPaths(String aPath, String realFolder)
        {
            // Only the last path segment is kept. For example, "/old/drive/Job.mmpk" with
            // "/sdcard/MMJobs" becomes "/sdcard/MMJobs/Job.mmpk". A path ending in a separator has
            // an empty name and yields realFolder itself.
            string fileName = Path.GetFileName(aPath);
            string adjustedFile = Path.Combine(realFolder, fileName);
            return adjustedFile;
        }

        private async Task InstallFile(String path)
        {
            string downloadDir = EFUtils.GetAppDirectory(EFUtils.AppDirectory.Download);

            // see if this file needs installing (don't do certain files)
            DataDownloadFile downloadDataFile = FindDataDownloadFile(Path.GetFileName(path));

            // need to see if is a required file install (Required)
            // or see if this file came from a required package (isRequired)
            if (downloadDataFile == null)
            {
                // Files not found in the configuration are left untouched in the download folder.
                return;
            }

            // create the install directory if it doesn't exist
            string appDir = EFUtils.GetAppDirectory(downloadDataFile.AppDirectory);
            if (!Directory.Exists(appDir))
            {
                Directory.CreateDirectory(appDir);
            }

            // see if we need to stitch a file back together
            if (!string.IsNullOrWhiteSpace(downloadDataFile.StitchMasterFile))
            {
                // get the downloaded file
                string srcFile = Path.Combine(downloadDir, downloadDataFile.StitchMasterFile);
                if (File.Exists(srcFile))
                {
                    // get the destination file
                    string destFile = Path.Combine(appDir, downloadDataFile.StitchMasterFile);
                    // File.Move does not overwrite, so an existing destination is removed first.
                    if (File.Exists(destFile))
                    {
                        File.Delete(destFile);
                    }

                    File.Move(srcFile, destFile);
                }
            }
            else
            {
                // The match is case-sensitive, so ".ZIP" takes the plain-file branch. The loop
                // body runs once: it either succeeds, returns on low space, or breaks after
                // deleting the archive.
                if (path.EndsWith(".zip"))
                {
                    bool fileUnzipped = false;
                    List<ZipArchiveEntry> files = null;
                    while (!fileUnzipped)
                    {
                        try
                        {
                            ZipFileManager zfm = new ZipFileManager();

                            // On low space the archive is left in the download folder, so a later
                            // run can retry.
                            if (!zfm.EnoughSpaceForUnzip(path))
                            {
                                await EFMessenger.warningMsg($"There is not enough space on your device to install the {Path.GetFileName(path)} file ...");
                                return;
                            }

                            EFEventManager.SplashScreenTextChanged(null, $"Installing data files (Extracting {downloadDataFile.Label}) ...");
                            // Entries are extracted into the download folder first, then moved
                            // into the app folder below.
                            zfm.UnzipFile(path, downloadDir, false);
                            fileUnzipped = true;
                            using (ZipArchive archive = zfm.GetZipArchive(path))
                            {
                                files = archive.Entries.ToList();
                            }
                        }
                        catch
                        {
                            // Any exception in this block deletes the archive, so the region has
                            // to be downloaded again.
                            EFMessenger.infoMsg($"Error uncompressing {Path.GetFileName(path)}{System.Environment.NewLine}Deleting this corrupted file, You have to redownload the region manually.");
                            File.Delete(path);
                            break;
                        }
                    }

                    if (fileUnzipped)
                    {
                        EFEventManager.SplashScreenTextChanged(null, $"Installing data files (Moving {downloadDataFile.Label}) ...");

                        // if we unzipped a file, we now have a directory called *.processing, rename files accordingly
                        // for the files directories starting with .processing, rename to the download directory and actual file name
                        string prevDir = string.Empty;
                        HashSet<string> movedDirs = new HashSet<string>();
                        
                        foreach (ZipArchiveEntry entry in files)
                        {
                            // if the entry has no folder, it is the actual file or dir
                            if (Path.GetDirectoryName(entry.FullName) == string.Empty && !EFUtils.IsPathDirectory(Path.Combine(downloadDir, entry.FullName)))
                            {
                                // move this file since there's no containing folder (if it exists, attempt to rename first to file.deleted, then delete)
                                string destPath = Path.Combine(appDir, entry.Name);
                                if (File.Exists(destPath))
                                {
                                    string deleteName = destPath + ".deleted";
                                    File.Move(destPath, deleteName);
                                    File.Delete(deleteName);
                                }
                                File.Move(Path.Combine(downloadDir, entry.Name), destPath);
                                continue;
                            }

                            // move this folder (if it exists, attempt to rename first to dir.deleted, then delete)
                            string dir = entry.FullName.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries)[0];
                            // Only the top-level folder of each entry is moved, and each one once,
                            // whatever order the archive lists its entries in.
                            if (prevDir != dir && !movedDirs.Contains(dir))
                            {
                                string destPath = Path.Combine(appDir, dir);
                                if (Directory.Exists(destPath))
                                {
                                    string deleteName = destPath + ".deleted";
                                    // A leftover ".deleted" folder from an interrupted run is
                                    // removed first, because Directory.Move fails when the target
                                    // exists.
                                    if (Directory.Exists(deleteName))
                                    {
                                        Directory.Delete(deleteName, true);
                                    }
                                    Directory.Move(destPath, deleteName);
                                    Directory.Delete(deleteName, true);
                                }
                                // The destination has to be absent for Directory.Move, which is
                                // why the existing folder is cleared above.
                                Directory.Move(Path.Combine(downloadDir, dir), destPath);
                                prevDir = dir;
                                movedDirs.Add(dir);
                            }
                        }

                        // move it to processed folder and delete the zip file
                        CreateProcessedFile(path);
                    }
                }
                else
                {
                    EFEventManager.SplashScreenTextChanged(null, $"Installing data files (Moving {downloadDataFile.Label}) ...");
                    string pathTo = Path.Combine(appDir, downloadDataFile.FileName);
                    if (File.Exists(pathTo))
                    {
                        File.Delete(pathTo);
                    }

                    // This must run before the move, because it reads the write time of the file
                    // at path.
                    CreateProcessedFile(path);
                    File.Move(path, pathTo);
                }
            }
        }

        /// <summary>
        /// Finds the data download file.
        /// </summary>
        /// <param name="downloadFilename">The download filename.</param>
        /// <returns>DataDownloadFile.</returns>
        private DataDownloadFile FindDataDownloadFile(string downloadFilename)
        {
            // get required files first
            foreach (DataDownloadFile file in ConfigManager.DownloadToolSettings.GetDataDownloadPackages().Where(d => d.PackageType.ToUpper() == "REQUIRED").SelectMany(t => t.DataDownloadFiles).ToList())
            {
                if (Path.GetFileName(file.FileToDownload) == downloadFilename)
                {
                    return file;
                }
            }

            // now get the rest of the files
            foreach (DataDownloadPackage package in ConfigManager.DownloadToolSettings.GetDataDownloadPackages())
            {
                foreach (DataDownloadFile file in package.DataDownloadFiles)
                {
                    if (Path.GetFileName(file.FileToDownload) == downloadFilename || file.StitchMasterFile == downloadFilename)
                    {
                        return file;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Creates the processed file.
        /// </summary>
        /// <param name="filename">The filename.</param>
        private void CreateProcessedFile(string filename)
        {
            // The processed folder keeps a record of each installed download under the same name,
            // carrying the download's write time.
            FileInfo fi = new FileInfo(filename);
            string processedFilename = Path.Combine(EFUtils.GetAppDirectory(EFUtils.AppDirectory.Processed), fi.Name);

            if (File.Exists(processedFilename))
            {
                File.Delete(processedFilename);
            }

            // A zip is emptied in place, keeping its write time, then moved. The processed record
            // costs no space, and the zip leaves the download folder.
            if (filename.EndsWith(".zip"))
            {
                DateTime fileDateTime = File.GetLastWriteTime(filename);
                // need to truncate the downloaded file first so that the other app will know if the user removed the file
                // because we can't set the date/time on the folder.zip, we need to set it on folder.zip.tmp
                // then delete folder.zip, then rename folder.zip.tmp to folder.zip
                // this is obnoxious, but was the only working method to preserve the timestamp on the folder
                TruncateFile(filename);
                File.Move(filename, processedFilename);
                // On Android the write time is set again after the move.
                if (Device.RuntimePlatform == Device.Android)
                    File.SetLastWriteTime(processedFilename, fileDateTime);
            }
            else
            {
                // need to make sure the processed file shows the same time as the just downloaded file
                // there is an issue with LastWriteTime only working for files in the installed sandbox
                DateTime fileDateTime = fi.LastWriteTime;

                // File.Create returns an open stream. It is closed at once so the write time can
                // be set and the file used later.
                File.Create(processedFilename).Close();
                FileInfo fi2 = new FileInfo(processedFilename);
                fi2.LastWriteTime = fileDateTime;

                // The time is read again from the source, which still exists because the caller
                // moves it only after this returns.
                if (Device.RuntimePlatform == Device.Android)
                    File.SetLastWriteTime(processedFilename, File.GetLastWriteTime(filename));
            }
        }

        /// <summary>
        /// Checks the operating company switch.
        /// </summary>
        public async Task CheckOperatingCompanySwitch()
        {
            try
            {
                // if there is a file called OperatingCompany.OperatingCompany, delete download folder
                string downloadDir = EFUtils.GetAppDirectory(EFUtils.AppDirectory.Download);
                // A marker "<company>.OperatingCompany" whose name differs from the current
                // company means data was downloaded for another portal group.
                IEnumerable<string> operatingCompanyFileNames = Directory.EnumerateFiles(downloadDir, $"*{OperatingCompanySuffix}");
                foreach (string operatingCompanyFileName in operatingCompanyFileNames)
                {
                    string name = Path.GetFileNameWithoutExtension(operatingCompanyFileName);

                    // if this is NOT our current operating company, delete data
                    if (name != ConfigManager.OperatingCompany)
                    {
                        if (await EFMessenger.yesNoMsg("Your portal group has changed while you were downloading data for " + name + "." + Environment.NewLine + "Select 'Yes' to delete this uninstalled data for " + name + "." + Environment.NewLine + "Select 'No' to keep the uninstalled data but this application will shut down.", "Portal Group Change"))
                        {
                            // delete everything
                            IEnumerable<string> filesInDownloadDir = Directory.EnumerateFiles(downloadDir, "*", SearchOption.TopDirectoryOnly);
                            foreach (string fileInDownloadDir in filesInDownloadDir)
                            {
                                File.Delete(fileInDownloadDir);
                            }
                        }
                        else
                        {
                            EFMessenger.ShowAndLogExceptions(new Exception("Shutting down due to portal group change."), $"Shutting down due to portal group change.", true);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex, $"Error checking switch in operating company");
            }
        }

        /// <summary>
        /// Truncates the file.
        /// </summary>
        /// <param name="file">The file.</param>
        /// An empty file with ".TEMP" added to the name is created, the original is deleted, then the empty file takes the original's name, while maintaining the date/time
        public void TruncateFile(string file)
        {
            try
            {
                // The write time is captured before the original is replaced, so the empty file
                // can carry it.
                DateTime fileDateTime = new FileInfo(file).LastWriteTime;
                string newFile = file + ".TEMP";

                //Use minimum buy size on disk
                using (File.Create(newFile))
                {
                }
                FileInfo fi = new FileInfo(newFile);
                fi.LastWriteTime = fileDateTime;
                // The original is deleted first because File.Move fails when the destination
                // exists.
                File.Delete(file);
                File.Move(newFile, file);
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so the caller goes on to move whatever is
                // left at that path.
                EFMessenger.ShowAndLogExceptions(ex, $"Error truncating a file: {file}");
            }
        }
    }
}
