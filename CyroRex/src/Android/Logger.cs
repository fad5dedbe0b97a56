/*
 * Appends timestamped text entries to Logs/ApplicationLog.txt under the app documents directory.
 * An entry holds either a message or an exception's ToString text. The folder is created on first
 * use, and each entry is the timestamp, the text, a newline and a dashed delimiter.
 */
using System;
using System.IO;

using CyroRex.Interfaces;
using CyroRex.Components;

[assembly: Xamarin.Forms.Dependency(typeof(CyroRex.Android.Logger))]
namespace CyroRex.Android
{
    public class Logger : ILogger
    {
        /// <summary>
        /// Static, so every Logger instance shares one lock and appends from different threads of
        /// this process do not interleave.
        /// </summary>
        static object LogLock = new object();
        private string LogDelimiter = "-----------------------------------------------------------------------------";

        void ILogger.Log(string logMessage)
        {
            // A null or empty message writes nothing, and neither does a null exception in the
            // other overload.
            if (string.IsNullOrEmpty(logMessage))
                return;

            // hh is the 12-hour clock with no AM/PM marker, so 13:05 and 01:05 are both written as
            // 01:05.
            logMessage = String.Format("{0} - {1}", DateTime.Now.ToString("yyyy/MM/dd hh:mm:ss"), logMessage);

            string logFilePath = Path.Combine(ApplicationManager.DocumentsDirectory, "Logs");

            if (!Directory.Exists(logFilePath))
                Directory.CreateDirectory(logFilePath);

            string logFullPath = Path.Combine(logFilePath, "ApplicationLog.txt");

            // Only the append is locked. Creating the directory can happen on several threads at
            // once, which Directory.CreateDirectory tolerates for an existing folder.
            lock (LogLock)
            {
                File.AppendAllText(logFullPath, logMessage + Environment.NewLine + LogDelimiter);
            }
        }

        void ILogger.Log(Exception exception)
        {
            if (exception == null)
                return;

            var exceptionText = String.Format("{0} - {1}", DateTime.Now.ToString("yyyy/MM/dd hh:mm:ss"), exception.ToString());

            string logFilePath = Path.Combine(ApplicationManager.DocumentsDirectory, "Logs");

            if (!Directory.Exists(logFilePath))
                Directory.CreateDirectory(logFilePath);

            string logFullPath = Path.Combine(logFilePath, "ApplicationLog.txt");

            lock (LogLock)
            {
                File.AppendAllText(logFullPath, exceptionText + Environment.NewLine + LogDelimiter);
            }
        }
    }
}
