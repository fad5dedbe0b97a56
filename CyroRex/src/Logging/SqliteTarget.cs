/*
 * Custom NLog target that writes each log event as one row of a LogEntries table in a SQLite file.
 * Write skips the event when loaded settings turn logging off. HydrateLogEntry turns the event
 * into a LogEntry using the custom layout renderers. Insert makes sure the database exists, then
 * runs the configured CommandText with one parameter per column. A new database and table are
 * created whenever the file is missing, and insert errors go to the console instead of being
 * thrown.
 */
using System;
using System.IO;
using Microsoft.Data.Sqlite;
using NLog;
using NLog.Config;
using NLog.Targets;
using Xamarin.Essentials;
using CyroRex.Components;
using CyroRex.Models.Logging;

namespace CyroRex.Logging
{
    [Target("SqLiteTarget")]
    public sealed class SqliteTarget : TargetWithLayout
    {
        /// <summary>
        /// CreateDatabase checks and creates DatabaseFilePath, while connections open
        /// ConnectionString, so both settings are expected to name the same file.
        /// </summary>
        [RequiredParameter]
        public string ConnectionString { get; set; }
        [RequiredParameter]
        public string CommandText { get; set; }
        [RequiredParameter]
        public string DatabaseFilePath { get; set; }

        protected override void Write(LogEventInfo logEvent)
        {
            // Before configuration has loaded, every event is written; after that, events are
            // dropped when logging settings are missing or inactive.
            if(ConfigManager.ConfigLoaded)
            {
                //but don't log it if logging is deactivated in settings
                if (ConfigManager.LoggingSettings == null || !ConfigManager.LoggingSettings.IsActive)
                {
                    return;
                }
            }

            var logMessage = this.Layout.Render(logEvent);
            var logEntry = HydrateLogEntry(logEvent);

            Insert(logEntry);
        }
        
        /// <summary>
        /// Copies the message, call site, upper-case level and timestamp from the event, and fills
        /// platform, user, version and device name by rendering the custom layout renderers
        /// directly against the event.
        /// </summary>
        LogEntry HydrateLogEntry(LogEventInfo logEvent)
        {
            var logEntry = new LogEntry();
            
            logEntry.AdditionalInfo = logEvent.Message;
            // The call site reads as Member(Class:Line), for example "Load(MainPage:42)".
            logEntry.CallSite =
                $"{logEvent.CallerMemberName}({logEvent.CallerClassName}:{logEvent.CallerLineNumber})";
            logEntry.Level = logEvent.Level.Name.ToUpper();
            // Stored as ISO 8601 round-trip text with seven fractional-second digits and the time
            // zone offset.
            logEntry.TimeStamp = logEvent.TimeStamp.ToString("yyyy-MM-ddTHH:mm:ss.fffffffK");

            var platformRenderer = new PlatformLayoutRenderer();
            var platform = platformRenderer.Render(logEvent);
            logEntry.Platform = platform;

            var userRenderer = new UserNameLayoutRenderer();
            var userName = userRenderer.Render(logEvent);
            logEntry.UserName = userName;

            var versionRenderer = new VersionLayoutRenderer();
            var version= versionRenderer.Render(logEvent);
            logEntry.Version = version;
            
            var deviceNameRenderer = new DeviceNameLayoutRenderer();
            var deviceName = deviceNameRenderer.Render(logEvent);
            logEntry.DeviceName = deviceName;

            // The exception columns stay null for events logged without an exception. The inner
            // exception is stored as its message and stack trace joined by a space.
            if (logEvent.Exception != null)
            {
                logEntry.Message = logEvent.Exception.Message;
                logEntry.StackTrace = logEvent.Exception.StackTrace;
                logEntry.Type = logEvent.Exception.GetType().ToString();
                if (logEvent.Exception.InnerException != null)
                {
                    logEntry.InnerException =
                        $"{logEvent.Exception.InnerException.Message} {logEvent.Exception.InnerException.StackTrace}";
                }
            }

            return logEntry;
        }

        /// <summary>
        /// The database is created first so the table exists before the insert. Each write opens
        /// and closes its own connection.
        /// </summary>
        void Insert(LogEntry logEntry)
        {
            try
            {
                CreateDatabase();
                using (var sqliteConnection = new SqliteConnection(ConnectionString))
                {
                    sqliteConnection.Open();

                    using (var command = sqliteConnection.CreateCommand())
                    {
                        // The configured CommandText must reference these parameter names, which
                        // match the LogEntries columns.
                        command.CommandText = CommandText;
                        command.Parameters.Add(new SqliteParameter
                            {ParameterName = "@timestamp", Value = GetValue(logEntry.TimeStamp)});
                        command.Parameters.Add(new SqliteParameter
                            {ParameterName = "@level", Value = GetValue(logEntry.Level)});
                        command.Parameters.Add(new SqliteParameter
                            {ParameterName = "@callsite", Value = GetValue(logEntry.CallSite)});
                        command.Parameters.Add(new SqliteParameter
                            {ParameterName = "@type", Value = GetValue(logEntry.Type)});
                        command.Parameters.Add(new SqliteParameter
                            {ParameterName = "@message", Value = GetValue(logEntry.Message)});
                        command.Parameters.Add(new SqliteParameter
                            {ParameterName = "@stacktrace", Value = GetValue(logEntry.StackTrace)});
                        command.Parameters.Add(new SqliteParameter
                        {
                            ParameterName = "@innerexception",
                            Value = GetValue(logEntry.InnerException)
                        });
                        command.Parameters.Add(new SqliteParameter
                        {
                            ParameterName = "@username",
                            Value = GetValue(logEntry.UserName)
                        });
                        command.Parameters.Add(new SqliteParameter
                        {
                            ParameterName = "@additionalinfo",
                            Value = GetValue(logEntry.AdditionalInfo)
                        });
                        command.Parameters.Add(new SqliteParameter
                        {
                            ParameterName = "@platform",
                            Value = GetValue(logEntry.Platform)
                        });
                        command.Parameters.Add(new SqliteParameter
                        {
                            ParameterName = "@version",
                            Value = GetValue(logEntry.Version)
                        });
                        command.Parameters.Add(new SqliteParameter
                        {
                            ParameterName = "@devicename",
                            Value = logEntry.DeviceName
                        });
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures go to the console rather than back through NLog and are not rethrown,
                // so a failed insert loses that entry.
                Console.WriteLine(ex);
            }
        }

        /// <summary>
        /// Maps null or empty strings to DBNull so the column stores NULL, which GetData in
        /// LogManager reads back as empty text.
        /// </summary>
        private object GetValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return DBNull.Value;
            }
            else
            {
                return value;
            }
        }

        /// <summary>
        /// Runs only when the file is missing: it creates the folder, an empty file, and then the
        /// LogEntries table that Insert fills. An existing file is assumed to hold the table
        /// already.
        /// </summary>
        void CreateDatabase()
        {
            if (!File.Exists(this.DatabaseFilePath))
            {
                var folder = Path.GetDirectoryName(this.DatabaseFilePath);
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }

                // Close releases the handle from File.Create before SQLite opens the file.
                File.Create(this.DatabaseFilePath).Close();
                try
                {
                    using (var sqliteConnection = new SqliteConnection(this.ConnectionString))
                    {
                        sqliteConnection.Open();
                        using (var command = sqliteConnection.CreateCommand())
                        {
                            // logid autoincrements, and LogManager.GetLogs orders by it to show
                            // the newest rows first.
                            command.CommandText =
                                "CREATE TABLE LogEntries(logid INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT UNIQUE, timestamp TEXT, level TEXT, callsite TEXT, type TEXT, message TEXT, stacktrace TEXT, innerexception TEXT, additionalinfo TEXT, username TEXT, platform TEXT, version TEXT, devicename TEXT)";
                            command.ExecuteNonQuery();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
        }
    }
}
