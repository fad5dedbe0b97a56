/*
 * Moves the SQLite log database aside, uploads it, and reads log databases back as text.
 * UploadLoggingDatabase renames the live Log.sqlite into a Processing folder under a GUID name.
 * When online, UploadLogFiles then posts every file in Processing, moves each accepted file into
 * Processed, and trims Processed to the configured archive size. UploadFile sends a single file
 * through a temporary copy. GetLogs reads the live database and then the archived ones, formatting
 * each row with HydrateLog. All settings come from ConfigManager.LoggingSettings.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using CyroRex.Components;
using CyroRex.Extensions;
using CyroRex.Interfaces;
using CyroRex.Models;
using NLog;
using Xamarin.Essentials;
using Xamarin.Forms;
using Environment = System.Environment;

namespace CyroRex.Logging
{
    public class LogManager
    {
        const string LOG_FOLDER = "Logging";
        const string LOG_FILE = "Log.sqlite";
        /// <summary>
        /// Resolved once, when the type is first used. Each method logs its own failures through
        /// this logger instead of throwing.
        /// </summary>
        static INLogLogger nlogLogger = DependencyService.Get<INLogManager>().GetLog();

        public static async Task UploadLoggingDatabase()
        {

            // Nothing happens when the logging settings are missing or inactive.
            if (ConfigManager.LoggingSettings != null && ConfigManager.LoggingSettings.IsActive)
            {
                var fileManager = DependencyService.Get<IEFCloudFile>();
                var logFile = Path.Combine(fileManager.GetFilePathAndName(LOG_FOLDER), LOG_FILE);

                // Processing holds files waiting for upload; Processed holds files the server
                // accepted.
                var processFolder = Path.Combine(fileManager.GetFilePathAndName(LOG_FOLDER),"Processing");
                var processedFolder = Path.Combine(fileManager.GetFilePathAndName(LOG_FOLDER), "Processed");

                // The upload step runs only when a live log file exists, so leftovers in
                // Processing are retried only on a call that also finds a new log.
                if (File.Exists(logFile))
                {
                    if (!Directory.Exists(processFolder))
                    {
                        Directory.CreateDirectory(processFolder);
                    }

                    if (!Directory.Exists(processedFolder))
                    {
                        Directory.CreateDirectory(processedFolder);
                    }

                    var processingFileLocation = Path.Combine(processFolder,LOG_FILE);
                    // processingFileLocation only supplies the extension, so the target is a fresh
                    // GUID name ending in .sqlite inside Processing.
                    var destFile = Path.Combine(processFolder,GetGuidFileName(processingFileLocation));
                    try
                    {
                        // If the move fails, the failure is logged and the method still goes on to
                        // upload whatever is already in Processing.
                        File.Move(logFile, destFile);
                    }
                    catch (Exception ex)
                    {
                        nlogLogger.Error(ex, ex.Message);
                    }
                    
                    // While offline, files stay in Processing for a later call.
                    if (ApplicationManager.ConnectedToInternet)
                    {
                       await UploadLogFiles(processFolder,processedFolder);
                    }
                }
            }
        }
        /// <summary>
        /// Returns the base name if no such file exists. Otherwise it tries "name (2).ext", then
        /// "name (3).ext" and so on, because increment is raised before its first use.
        /// </summary>
        static string GetNextFileName(string baseFileName)
        {
            var newFileName = baseFileName;
            
            string fileNameOnly = Path.GetFileNameWithoutExtension(baseFileName);
            string extension = Path.GetExtension(baseFileName);
            int increment = 1;
            while (File.Exists(newFileName))
            {
                newFileName = string.Format("{0} ({1}){2}", fileNameOnly, ++increment, extension);
            }

            return newFileName;
        }
        /// <summary>
        /// Keeps only the extension of the given name, so "Log.sqlite" gives "&lt;guid&gt;.sqlite"
        /// and repeated moves never collide.
        /// </summary>
        static string GetGuidFileName(string baseFileName)
        {
            string extension = Path.GetExtension(baseFileName);
            var uuid = Guid.NewGuid();
            return string.Format("{0}{1}", uuid, extension); 
        }
        
        /// <summary>
        /// Uploads each file in the Processing folder in turn. An exception on one file is logged
        /// and the loop continues with the next.
        /// </summary>
        static async Task<bool> UploadLogFiles(string processingFilePath, string processedFilePath)
        {
            var uploaded = false;
            var processFiles = Directory.EnumerateFiles(processingFilePath);
            // The listing is materialized before any file is moved out of the folder.
            var logFiles = processFiles.ToList();
            foreach (var logFile in logFiles)
            {
                try
                {
                    // With a single string argument this call resolves to the single-file overload
                    // with copy set to false, not back to this method.
                    uploaded = await UploadLogFiles(logFile);

                    if (uploaded)
                    {
                        var destLogFile = Path.Combine(processedFilePath, Path.GetFileName(logFile));
                        File.Move(logFile, destLogFile);

                        // Only .sqlite files count toward the archive limit.
                        var files = Directory.GetFiles(processedFilePath, "*.sqlite");
                        var fileCount = files.Count();
                        // Deletes the oldest entry by creation time until the count is within
                        // MaxArchiveFiles; a limit of 5 with 7 files deletes two. The oldest entry
                        // is chosen among all entries in the folder.
                        while (fileCount > ConfigManager.LoggingSettings.MaxArchiveFiles)
                        {
                            var directory = new DirectoryInfo(processedFilePath);
                            var fileSystemInfo = directory.GetFileSystemInfos().OrderBy(fi => fi.CreationTime).First();
                            var fileToRemove = fileSystemInfo.FullName;
                            File.Delete(fileToRemove);
                            files = Directory.GetFiles(processedFilePath,"*.sqlite");
                            fileCount = files.Count();
                        }
                    }

                    uploaded = true;
                }
                catch (Exception ex)
                {
                    nlogLogger.Error(ex, ex.Message);
                }
            }

            return uploaded;
        }

        /// <summary>
        /// Uploads one file without touching the original. The file is copied to
        /// "&lt;path&gt;.copy", the copy is posted under the original name, and the copy is deleted
        /// afterwards whether or not the post succeeded. Returns false if the file is missing or
        /// the upload fails.
        /// </summary>
        public static async Task<bool> UploadFile(string filePath)
        {
            nlogLogger.Trace("Entering UploadFile filePath ="+filePath);
            bool success = false;
            if (File.Exists(filePath))
            {
                var copyFilePath = filePath + ".copy";
                try
                {
                    //we need to copy this file to a temp loocation so we can upload it
                    //Nlog might have a file lock on it prohibiting the file from being uploaded
                    File.Copy(filePath, copyFilePath, true);
                    success = await UploadLogFiles(copyFilePath, true);
                }
                catch (Exception ex)
                {
                    nlogLogger.Error(ex, ex.Message);
                }
                finally
                {
                    if (File.Exists(copyFilePath))
                    {
                        File.Delete(copyFilePath);
                    }
                }
            }
            nlogLogger.Trace("Exiting UploadFile");
            return success;
        }
        /// <summary>
        /// Posts one file as multipart form data in the field "UploadedFile" to
        /// LoggingSettings.UploadUrl, with a 60-second timeout. Returns true only for a success
        /// status code; any exception, including I/O and network failures, is logged and gives
        /// false.
        /// </summary>
        static async Task<bool> UploadLogFiles(string logfile, bool copy = false)
        {
            nlogLogger.Trace("Entering UploadLogFiles");
            bool success = false;
            nlogLogger.Info("Attempting to upload file " + logfile + " to " + ConfigManager.LoggingSettings.UploadUrl);

            try
            {
                byte[] bytes = File.ReadAllBytes(logfile);

                var filename = Path.GetFileName(logfile);
                if (copy)
                {
                    // Strips the five characters of ".copy", so "Log.sqlite.copy" is sent as
                    // "Log.sqlite".
                    filename = filename.Substring(0, filename.Length - 5);
                }

                // Then we need to create the http content
                using (var content = new MultipartFormDataContent())
                {
                    // The stream is disposed only after PostAsync completes, because the content
                    // reads from it during the post.
                    using (var stream = File.OpenRead(logfile))
                    {
                        using (var streamContent = new StreamContent(stream))
                        {
                            content.Add(streamContent, "UploadedFile", filename);

                            var httpConfig = new HttpConfig()
                            {
                                Credentials = null,
                                Uri = ConfigManager.LoggingSettings.UploadUrl,
                                Timeout= TimeSpan.FromSeconds(60)
                            };

                            var service = DependencyService.Get<IHttpClientService>();
                            var client = service.GetHttpClient(httpConfig);
                            var responseMessage =
                                await client.PostAsync(ConfigManager.LoggingSettings.UploadUrl, content);
                            nlogLogger.Trace(
                                $"UploadLogFile post completed responseMessageStatusCode={responseMessage.StatusCode}");
                            if (responseMessage.IsSuccessStatusCode)
                            {
                                success = true;
                            }
                        }
                    }
                }
                
            }
            catch (Exception ex)
            {
                nlogLogger.Error(ex, ex.Message);
            }

            nlogLogger.Trace($"Exiting UploadLogFiles success={success}");
            return success;
        }

        /// <summary>
        /// Reads every row of the live database, then of each archived database with the newest
        /// archive first; within a file, rows come highest logid first. Returns one formatted
        /// string per row. Missing files are skipped, and an exception stops reading and returns
        /// the entries gathered so far.
        /// </summary>
        public static async Task<IList<string>> GetLogs()
        {
            IList<string> logEntries = new List<string>();
            try
            {
                var fileManager = DependencyService.Get<IEFCloudFile>();
                List<string> logs = new List<string>();
                // The live log always comes first in the list, even when it does not exist yet.
                logs.Add(Path.Combine(fileManager.GetFilePathAndName(LOG_FOLDER), LOG_FILE));
                
                var processedFolder = Path.Combine(fileManager.GetFilePathAndName(LOG_FOLDER), "Processed");
                if (Directory.Exists(processedFolder))
                {
                    // Every file in Processed is read, not only .sqlite files.
                    var processedFiles = new DirectoryInfo(processedFolder).GetFiles()
                        .OrderByDescending(p => p.CreationTime);

                    logs.AddRange(processedFiles.Select(x=>x.FullName));
                }

                foreach (var logFilePath in logs)
                {
                    var logFile = logFilePath;
                    var connectionString = SqliteConstants.GetSqliteConnectionString(logFile);
                    if (File.Exists(logFile))
                    {
                        using (var sqliteConnection = new Microsoft.Data.Sqlite.SqliteConnection(connectionString))
                        {
                            await sqliteConnection.OpenAsync();

                            // The column names that HydrateLog reads must match the LogEntries
                            // table created by SqliteTarget.
                            var cmd = @"SELECT * from LogEntries ORDER BY logid desc";
                            using (var command = sqliteConnection.CreateCommand())
                            {
                                command.CommandText = cmd;
                                using (var dataReader = await command.ExecuteReaderAsync())
                                {
                                    while (dataReader.Read())
                                    {
                                        logEntries.Add(HydrateLog(dataReader));
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                nlogLogger.Error(ex, ex.Message);
            }

            return logEntries;
        }
        
        /// <summary>
        /// Builds a fixed multi-line block: the logging fields, then the exception type, message
        /// and stack trace, then the inner exception, each section under a dashed header.
        /// </summary>
        private static string HydrateLog(IDataReader dataReader)
        {
            StringBuilder sb = new StringBuilder();
                sb.AppendLine($"Message: {GetData(dataReader, "additionalinfo")}");
                sb.AppendLine($"UserName: {GetData(dataReader, "username")}");
                sb.AppendLine($"Timestamp: {GetData(dataReader, "timestamp")}");
                sb.AppendLine($"Level: {GetData(dataReader, "level")}");
                sb.AppendLine($"Platform: {GetData(dataReader, "platform")}");
                sb.AppendLine($"Version: {GetData(dataReader, "version")}");
                sb.AppendLine($"Callsite: {GetData(dataReader, "callsite")}");
                sb.AppendLine();
                sb.AppendLine();
                sb.AppendLine("------------------EXCEPTION---------------------");
                sb.AppendLine();
                sb.AppendLine();
                sb.AppendLine($"Type: {GetData(dataReader, "type")}");
                sb.AppendLine($"Exception Message: {GetData(dataReader, "message")}");
                sb.AppendLine($"Stack Trace: {GetData(dataReader, "stacktrace")}");
                sb.AppendLine();
                sb.AppendLine();
                sb.AppendLine("------------------INNER EXCEPTION---------------------");
                sb.AppendLine();
                sb.AppendLine();
                sb.AppendLine($"Inner Exception: {GetData(dataReader, "innerexception")}");

            return sb.ToString();
        }
        /// <summary>
        /// A null column value becomes an empty string. Non-null values are read with GetString, so
        /// each named column must exist and hold text.
        /// </summary>
        private static string GetData(IDataReader dataReader, string columnName)
        {
            string value = string.Empty;
            if (!dataReader.IsDBNull(dataReader.GetOrdinal(columnName)))
            {
                value = dataReader.GetString(dataReader.GetOrdinal(columnName));
            }

            return value;
        }

        /// <summary>
        /// Matches the level name case-insensitively through ToUpper. An unrecognized name falls
        /// back to Error, and a null argument throws on ToUpper.
        /// </summary>
        public static LogLevel GetLogLevelFromString(string logLevelConfig)
        {
            switch (logLevelConfig.ToUpper())
            {
                case "TRACE":
                    return LogLevel.Trace;
                case "DEBUG":
                    return LogLevel.Debug;
                case "INFO":
                    return LogLevel.Info;
                case "WARN":
                    return LogLevel.Warn;
                case "ERROR":
                    return LogLevel.Error;
                case "FATAL":
                    return LogLevel.Fatal;
                default:
                    return LogLevel.Error;
            }
        }
        
    }
}
