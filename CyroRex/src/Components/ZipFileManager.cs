/*
 * Wraps zip work for the app. Extraction, listing and checks use System.IO.Compression; packing a
 * folder uses SharpZipLib with uncompressed entries. The free-space check compares the archive's
 * total uncompressed size with the device's free internal storage, resolved through the dependency
 * service.
 */
using CyroRex.Interfaces;
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Xamarin.Forms;
using ZipFile = System.IO.Compression.ZipFile;

namespace CyroRex.Components
{
    public class ZipFileManager
    {
        public void UnzipFile(string zipFileNameAndPath, string unzipDirectory, bool deleteZipWhenDone)
        {
            UnzipFileGetResults(zipFileNameAndPath, unzipDirectory, deleteZipWhenDone);
        }

        /// <summary>
        /// Returns an empty list when the zip file is absent. Otherwise it extracts with overwrite,
        /// then reopens the archive to list each entry's path under unzipDirectory; folder entries
        /// appear too. The zip is deleted only after the listing succeeds.
        /// </summary>
        public List<string> UnzipFileGetResults(string zipFileNameAndPath, string unzipDirectory, bool deleteZipWhenDone)
        {
            List<string> nameAndPaths = new List<string>();

            if (File.Exists(zipFileNameAndPath))
            {
                ZipFile.ExtractToDirectory(zipFileNameAndPath, unzipDirectory, true);

                using (ZipArchive zipArchive = ZipFile.OpenRead(zipFileNameAndPath))
                {
                    // Checked after extraction, so an empty archive throws only after any
                    // extraction has already run.
                    if(zipArchive.Entries.Count == 0)
                    {
                        throw new Exception(zipFileNameAndPath + " is empty!!!");
                    }

                    foreach (ZipArchiveEntry entry in zipArchive.Entries)
                    {
                        string unzippedFile = Path.Combine(unzipDirectory, entry.FullName);
                        nameAndPaths.Add(unzippedFile);
                    }
                }

                if (deleteZipWhenDone)
                {
                    File.Delete(zipFileNameAndPath);
                }
            }

            return nameAndPaths;
        }

        public void ZipFolderIntoFile(string zipFilePath, string folderToZip)
        {
            using (FileStream fsOut = File.Create(zipFilePath))
            {
                using (ZipOutputStream zipStream = new ZipOutputStream(fsOut))
                {
                    // Level 0 together with Stored entries means files are copied into the archive
                    // without compression.
                    zipStream.SetLevel(0);
                    AddFoldersAndFilesToZip(zipStream, folderToZip, string.Empty);

                    // Makes closing the zip stream also close the underlying file stream.
                    zipStream.IsStreamOwner = true;

                    zipStream.Close();
                }
            }
        }

        /// <summary>
        /// Entry names are built relative to the first folder through parentPath, so a file
        /// "a.gdb/x" inside subfolder "a.gdb" is stored under that relative path with the
        /// platform's separator.
        /// </summary>
        private void AddFoldersAndFilesToZip(ZipOutputStream zipStream, string folderToZip, string parentPath)
        {
            foreach (string f in Directory.GetFiles(folderToZip))
            {
                String entryName = Path.GetFileName(f);

                ZipEntry newEntry = new ZipEntry(Path.Combine(parentPath, entryName));

                FileInfo fi = new FileInfo(f);

                newEntry.DateTime = fi.LastWriteTime;

                // Specify the desired compression mode here.
                newEntry.CompressionMethod = CompressionMethod.Stored;

                // Note the zip format stores 32 bit numbers.
                newEntry.Size = fi.Length;

                // Zip will automatically divert to Zip64 if necessary.
                zipStream.PutNextEntry(newEntry);

                // A new 4 KB buffer per file; StreamUtils.Copy streams through it instead of
                // loading whole files.
                byte[] buffer = new byte[4096];

                // Using a fixed size buffer here makes no noticeable difference for output
                // but keeps a lid on memory usage.
                using (FileStream fs = File.OpenRead(f))
                {
                    ICSharpCode.SharpZipLib.Core.StreamUtils.Copy(fs, zipStream, buffer);
                }

                zipStream.CloseEntry();
            }

            // Recursively handle contained directories.
            foreach (string folder in Directory.GetDirectories(folderToZip))
            {
                string folderEntryName = Path.GetFileName(folder);
                string parentFolderEntryName = Path.Combine(parentPath, folderEntryName);

                AddFoldersAndFilesToZip(zipStream, folder, parentFolderEntryName);
            }
        }

        /// <summary>
        /// Sums each entry's uncompressed Length, so a 10 MB zip holding 300 MB of data needs 300
        /// MB free. Returns false when no IDeviceStats implementation is registered.
        /// </summary>
        public bool EnoughSpaceForUnzip(string zipFileNameAndPath)
        {
            using (ZipArchive zipArchive = ZipFile.OpenRead(zipFileNameAndPath))
            {
                long uncompressedEntriesSize = 0;
                foreach (ZipArchiveEntry entry in zipArchive.Entries)
                {
                    uncompressedEntriesSize += entry.Length;
                }
                
                IDeviceStats deviceStats = DependencyService.Get<IDeviceStats>();
                if (deviceStats != null)
                    return uncompressedEntriesSize <= deviceStats.FreeInternalStorage;
                return false;
            }
        }

        /// <summary>
        /// The caller owns the returned archive and must dispose it to release the file.
        /// </summary>
        public ZipArchive GetZipArchive(string zipFileNameAndPath)
        {
            return ZipFile.OpenRead(zipFileNameAndPath);
        }

        /// <summary>
        /// An entry count is never negative, so any archive that opens returns false; true comes
        /// only from an exception while opening or reading it.
        /// </summary>
        public bool ZipCorrupted(string zipFileNameAndPath)
        {
            try { 
            using (ZipArchive zipArchive = ZipFile.OpenRead(zipFileNameAndPath))
            {
                if(zipArchive.Entries.Count >= 0)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            }
            catch
            {
                return true;
            }
        }
    }
}
