/*
 * Configures NLog when constructed so that every event at Trace level or above goes both to a
 * SQLite database in the documents directory's Logging folder and to a colored console. NLogLogger
 * wraps one NLog.Logger and turns each call into a LogEventInfo at the matching level. NLogManager
 * builds the configuration, names each logger after the caller's source file, and can change the
 * SQLite rule's level range at run time. SetLogLevel reads the global configuration that the
 * constructor installs, so the constructor must have run first.
 */
using NLog;
using NLog.Config;
using NLog.Conditions;
using System;
using System.Linq;
using System.Runtime.CompilerServices;

using CyroRex.Components;
using CyroRex.Utils;
using CyroRex.Interfaces;
using CyroRex.Logging;

using NLog.Common;
using NLog.LayoutRenderers;
using NLog.Layouts;
using NLog.Targets;
using NLog.Targets.Wrappers;

[assembly: Xamarin.Forms.Dependency(typeof(CyroRex.Android.NLogManager))]
namespace CyroRex.Android
{
    /// <summary>
    /// Forwards INLogLogger calls to the one named NLog logger held in log.
    /// </summary>
    public class NLogLogger : INLogLogger
    {
        private NLog.Logger log;

        public NLogLogger(NLog.Logger log)
        {
            this.log = log;
        }

        /// <summary>
        /// The args are applied to the text, so placeholders reach the log formatted.
        /// </summary>
        public void Debug(string text, params object[] args)
        {
            // Passing typeof(NLogLogger) as the wrapper type lets NLog skip this class's frames
            // when it resolves ${callsite}, so the caller of Debug is recorded.
            var logEvent = new LogEventInfo(NLog.LogLevel.Debug, log.Name, null, text, args);
            log.Log(typeof(NLogLogger), logEvent);
        }

        public void Error(string text, params object[] args)
        {
            var logEvent = new LogEventInfo(NLog.LogLevel.Error, log.Name, null, text, args);
            log.Log(typeof(NLogLogger), logEvent);
        }

        public void Error(Exception exception, string message, params object[] args)
        {
            var logEvent = new LogEventInfo(NLog.LogLevel.Error, log.Name, null, message, args);
            // Attaching the exception fills the ${exception:...} layout fields, which are the
            // type, message, stack trace and inner exception columns.
            logEvent.Exception = exception;
            log.Log(typeof(NLogLogger), logEvent);
        }

        public void Fatal(string text, params object[] args)
        {
            var logEvent = new LogEventInfo(NLog.LogLevel.Fatal, log.Name, null, text, args);
            log.Log(typeof(NLogLogger), logEvent);
        }

        public void Fatal(Exception exception, params object[] args)
        {
            // The event text is the exception's own message, so a null exception throws here.
            var logEvent = new LogEventInfo(NLog.LogLevel.Fatal, log.Name, exception.Message);
            logEvent.Exception = exception;
            log.Log(typeof(NLogLogger), logEvent);
        }

        public void Info(string text, params object[] args)
        {
            var logEvent = new LogEventInfo(NLog.LogLevel.Info, log.Name, null, text, args);
            log.Log(typeof(NLogLogger), logEvent);
        }

        public void Trace(string text, params object[] args)
        {
            var logEvent = new LogEventInfo(NLog.LogLevel.Trace, log.Name, null, text, args);
            log.Log(typeof(NLogLogger), logEvent);
        }

        public void Warn(string text, params object[] args)
        {
            var logEvent = new LogEventInfo(NLog.LogLevel.Warn, log.Name, null, text, args);
            log.Log(typeof(NLogLogger), logEvent);
        }
    }

    public class NLogManager : INLogManager
    {
        private const string LOG_FOLDER = "Logging";
        private const string LOG_FILE = "Log.sqlite";
        /// <summary>
        /// Used both as the registered target type name and as the target's Name. SetLogLevel
        /// matches on that Name to find the SQLite rule.
        /// </summary>
        private const string SQLITE_TARGET_NAME = "SqLiteTarget";

        /// <summary>
        /// Static, so every NLogManager resolves the Logging folder through one shared EFCloudFile.
        /// </summary>
        static EFCloudFile efCloudFile = new EFCloudFile();

        public NLogManager()
        {
            // Enable Verbose NLog Logging.  Should be disabled in production builds
            InternalLogger.LogToConsole = true;

            var config = new LoggingConfiguration();

            // Register Layout Renderers (i.e. Columns within Log database record)
            LayoutRenderer.Register("username", typeof(UserNameLayoutRenderer));
            // These registered names are the ${username}, ${platform}, ${version} and
            // ${devicename} tokens used in the layouts below.
            LayoutRenderer.Register("platform", typeof(PlatformLayoutRenderer));
            LayoutRenderer.Register("version", typeof(VersionLayoutRenderer));
            LayoutRenderer.Register("devicename", typeof(DeviceNameLayoutRenderer));

            // Register Database Target for SQlite
            ConfigurationItemFactory.Default.Targets.RegisterDefinition(SQLITE_TARGET_NAME, typeof(SqliteTarget));

            // Setup Logging Directory
            var logDirectory = efCloudFile.GetFilePathAndName(LOG_FOLDER);
            // Creates the Logging folder on first run and leaves an existing one as it is.
            if (!System.IO.Directory.Exists(logDirectory))
                System.IO.Directory.CreateDirectory(logDirectory);

            // -------------------------------------------------------------------
            // SETUP SQLITE DATABASE TARGET
            // -------------------------------------------------------------------
            var sqliteTarget = new SqliteTarget();
            sqliteTarget.Name = SQLITE_TARGET_NAME;
            // The fields are separated by "|" and in the same order as the parameters of the
            // insert command below, twelve fields for twelve columns.
            sqliteTarget.Layout = "${longdate}|${level:uppercase=true}|${callsite:filename=true:includeSourcePath=true}|${exception:format=type}|${exception:format=message}|${exception:format=stackTrace}|${exception:format=:innerFormat=ShortType,Message,Method:MaxInnerExceptionLevel=1:InnerExceptionSeparator=}|${message}|${username}|${version}|${platform}|${devicename}";
            sqliteTarget.ConnectionString = SqliteConstants.GetSqliteConnectionString(logDirectory, LOG_FILE);
            // Points at the same Log.sqlite file in the same Logging folder as the connection
            // string.
            sqliteTarget.DatabaseFilePath = System.IO.Path.Combine(efCloudFile.GetFilePathAndName(LOG_FOLDER), LOG_FILE);
            // Matched by position, the log text ${message} is the eighth field and fills
            // additionalinfo. The fifth field, the exception message, fills message.
            sqliteTarget.CommandText = "INSERT into LogEntries(timestamp, level, callsite, type, message, stacktrace, innerexception, additionalinfo, username, version, platform, devicename) values(@timestamp, @level, @callsite, @type, @message, @stacktrace, @innerexception, @additionalinfo, @username, @version, @platform, @devicename)";
            config.AddTarget("sqliteTarget", sqliteTarget);

            // The "*" pattern matches every logger name, and a minimum of Trace passes every level
            // to the SQLite target.
            var rule = new LoggingRule("*", LogLevel.Trace, sqliteTarget);
            config.LoggingRules.Add(rule);
            // -------------------------------------------------------------------

            // -------------------------------------------------------------------
            // SETUP CONSOLE TARGET
            // -------------------------------------------------------------------
            var consoleTarget = new ColoredConsoleTarget();
            // Unlike the SQLite layout, this one skips one more call-site frame, puts ${username}
            // before ${message}, and has no version, platform or device fields.
            consoleTarget.Layout = "${longdate}|${level:uppercase=true}|${callsite:filename=true:includeSourcePath=true:skipFrames=1}|${exception:format=type}|${exception:format=message}|${exception:format=stackTrace}|${exception:format=:innerFormat=ShortType,Message,Method:MaxInnerExceptionLevel=1:InnerExceptionSeparator=}|${username}|${message}";
            config.AddTarget("console", consoleTarget);

            // Highlight Info Loglevel to Green.
            var highlightRule = new ConsoleRowHighlightingRule()
            {
                Condition = ConditionParser.ParseExpression("level == LogLevel.Info"),
                ForegroundColor = ConsoleOutputColor.Green
            };
            consoleTarget.RowHighlightingRules.Add(highlightRule);

            // Set Console Rule
            var consoleRule = new LoggingRule("*", LogLevel.Trace, consoleTarget);
            // SetLogLevel leaves this rule at Trace, because it only changes rules whose first
            // target is the SQLite one.
            config.LoggingRules.Add(consoleRule);
            // -------------------------------------------------------------------

            NLog.LogManager.Configuration = config;
        }

        /// <summary>
        /// Names the logger after the caller's file name, supplied at the call site through
        /// CallerFilePath. For example, a path ending in /Views/MapPage.cs gives a logger named
        /// MapPage.cs.
        /// </summary>
        public INLogLogger GetLog([CallerFilePath] string callerFilePath = "")
        {
            string file = callerFilePath;
            // A path with only backslashes contains no "/" and is used whole as the logger name.
            if (file.Contains("/"))
            {
                file = file.Substring(file.LastIndexOf("/", StringComparison.CurrentCultureIgnoreCase) + 1);
            }
            return new NLogLogger(NLog.LogManager.GetLogger(file));
        }

        public void SetLogLevel(LogLevel logLevel)
        {
            // With the internal level at Info, the success message below is written. The level is
            // set to Error when the method ends.
            InternalLogger.LogLevel = LogLevel.Info;

            if (logLevel != null)
            {
                // Only the first target's name is checked. In the configuration built above, that
                // selects the SQLite rule and skips the console rule.
                foreach (var rule in NLog.LogManager.Configuration.LoggingRules.Where(x => x.Targets[0].Name == SQLITE_TARGET_NAME))
                {
                    // The range runs from the given level up to the configured maximum. For
                    // example, Debug with MaxLogLevel unset runs from Debug to whatever
                    // GetLogLevelFromString returns for "FATAL".
                    rule.SetLoggingLevels(logLevel, GetMaxLogLevelConfig());
                }

                // Applies the changed rule to loggers that GetLog has already handed out.
                NLog.LogManager.ReconfigExistingLoggers();

                InternalLogger.Info("Manual override of configured Log Level '" + GetMinLogLevelConfig().Name.ToUpper() + "' to new Log Level '" + logLevel.Name.ToUpper() + "' SUCCEEDED");
            }
            else
            {
                // A null level changes no rule and only records the failure in the internal log.
                InternalLogger.Error("Manual override of configured Log Level '" + GetMinLogLevelConfig().Name.ToUpper() + "' to new Log Level '(none)' FAILED");
            }

            InternalLogger.LogLevel = LogLevel.Error;
        }

        /// <summary>
        /// Reads the configured minimum level, with "ERROR" when the setting is null. In this class
        /// it only appears in the messages of SetLogLevel.
        /// </summary>
        public static LogLevel GetMinLogLevelConfig()
        {
            return CyroRex.Logging.LogManager.GetLogLevelFromString(ConfigManager.LoggingSettings.MinLogLevel ?? "ERROR");
        }
        /// <summary>
        /// Upper bound used by SetLogLevel, with "FATAL" when the setting is null.
        /// </summary>
        public static LogLevel GetMaxLogLevelConfig()
        {
            return CyroRex.Logging.LogManager.GetLogLevelFromString(ConfigManager.LoggingSettings.MaxLogLevel ?? "FATAL");
        }

        /// <summary>
        /// True only for Debug and Trace. Every other level, including null, gives false.
        /// </summary>
        public bool VerifyMinLogLevel(LogLevel logLevel)
        {
            if (logLevel == LogLevel.Debug || logLevel == LogLevel.Trace) { return true; }
            return false;
        }
    }
}
