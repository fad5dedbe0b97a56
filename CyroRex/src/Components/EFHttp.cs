/*
 * Downloads files over HTTP with resume and progress reporting, reads a remote file's size and
 * last-modified date from HEAD responses, scrapes a directory listing page into file names with
 * dates, and checks whether a URI answers. Requests made through HttpClient take their client from
 * the IHttpClientService registered with DependencyService, built from an HttpConfig that
 * LoadCredentials fills from ConfigManager.DownloadToolSettings. DirHttp and FileExists use
 * HttpWebRequest instead and bridge its callback to a Task through a TaskCompletionSource.
 * DownloadHttpFile takes a total size in the form GetHttpFileSize returns it, with 0 meaning
 * unknown. The class shares DownloadingCount, which queues downloads, and
 * StoredServerCertificates.
 */
using CyroRex.Interfaces;
using CyroRex.Models;
using CyroRex.Utils;
using RALROVO.Crypto;
using HtmlAgilityPack;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace CyroRex.Components
{
    public static class EFHttp
    {
        /// <summary>
        /// Number of DownloadHttpFile calls currently past their wait loop. It is incremented after
        /// the wait and decremented in the finally block, so a new call proceeds only once the
        /// count drops below 1.
        /// </summary>
        private static int DownloadingCount;
        /// <summary>
        /// Receives the output file path and a 0–100 progress value. DownloadHttpFile invokes it
        /// only when the whole-number percentage changes.
        /// </summary>
        public delegate void CallBack(string filename, int downloadPercentage);

        /// <summary>
        /// Runs once, before the class is first used. It raises the per-host connection limit of
        /// ServicePointManager and subscribes the logger to the app domain's unhandled exceptions.
        /// </summary>
        static EFHttp()
        {

            ServicePointManager.DefaultConnectionLimit = 10;

            //Unhandled exceptions
            AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionHandler;
        }

        /// <summary>
        /// Races the task against a delay. It throws TimeoutException when the delay finishes first
        /// and also when the task finished faulted, so DownloadHttpFile treats a failing read the
        /// same as a slow one. The task is not cancelled and keeps running if the delay wins.
        /// Result is read only after the task has completed, so it does not block.
        /// </summary>
        static async Task<T> TimeoutAfter<T>(this Task<T> task, TimeSpan timeout)
        {
            var delayTask = Task.Delay(timeout);
            if (task != await Task.WhenAny(task, delayTask) || task.Exception != null)
                throw new TimeoutException();

            return task.Result;
        }

        /// <summary>
        /// Appends the remote bytes from offset localFileSize onward to outputFilePath and keeps
        /// retrying until the transfer ends. Each retry requests a range that starts after the
        /// bytes already written, so an interrupted transfer resumes instead of restarting. An
        /// httpFileSize of 0 means the total size is unknown.
        /// </summary>
        public static async Task DownloadHttpFile(Uri uri, long httpFileSize, string outputFilePath, long localFileSize, CallBack callback, bool downloadOnCellular = true)
        {

            try
            {
                int oldPercentage = 0;
                int percentage = 0;
                bool fileDownloaded = false;
                bool fileDownloadTimedOut = false;

                // Polls every 5 s until no other download holds the count.
                while (DownloadingCount >= 1)
                {
                    await Task.Delay(5000);
                }

                DownloadingCount++;

                while (!fileDownloaded)
                {

                    try
                    {
                        // Append mode keeps the bytes from earlier attempts. The range below
                        // starts at localFileSize, which has to match the file's existing length
                        // for the pieces to line up.
                        using (FileStream outputFileStream = new FileStream(outputFilePath, FileMode.Append))
                        {
                            HttpConfig configuration = new HttpConfig() { Uri = uri.AbsoluteUri };
                            // For example, localFileSize 1000 and httpFileSize 5000 request
                            // bytes=1000-5000. With an httpFileSize of 0, the end is left open
                            // (bytes=1000-).
                            configuration.RangeHeaderValue = new RangeHeaderValue(localFileSize, httpFileSize > 0 ? httpFileSize : (long?)null);
                            LoadCredentials(configuration);

                            // ResponseHeadersRead completes as soon as the headers arrive, so the
                            // body is streamed in 16 KB chunks rather than buffered whole.
                            using (HttpResponseMessage webResponse = await DependencyService.Get<IHttpClientService>().GetHttpClient(configuration).GetAsync(uri, HttpCompletionOption.ResponseHeadersRead))
                            {
                                // Status 416 means the server cannot serve a range starting at
                                // localFileSize, for example when the local file already holds
                                // every byte. The method then returns without writing.
                                if (webResponse.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                                    return;
                                webResponse.EnsureSuccessStatusCode();

                                using (Stream responseStream = webResponse.Content.ReadAsStreamAsync().Result)
                                {
                                    byte[] buffer = new byte[16384];

                                    int len;
                                    do
                                    {
                                        #region Connectivity block

                                        //Wait until device gets online and, if cellular is not allowed, until it leaves cellular
                                        while (!ApplicationManager.ConnectedToInternet || (!downloadOnCellular && ApplicationManager.IsCurrentConnectionCellular))
                                        {
                                            await Task.Delay(5000);
                                        }

                                        #endregion

                                        // Each read gets 10 s. A timeout, or a faulted read (see
                                        // TimeoutAfter), sets the flag so the outer loop retries
                                        // with a new request. Any other exception leaves the read
                                        // loop without the flag, and the download is then marked
                                        // finished.
                                        try
                                        {
                                            //10 sec timeout
                                            len = await responseStream.ReadAsync(buffer, 0, 16384).TimeoutAfter(TimeSpan.FromSeconds(10));
                                        }
                                        catch (TimeoutException)
                                        {
                                            fileDownloadTimedOut = true;
                                            break;
                                        }
                                        catch
                                        {
                                            break;
                                        }

                                        // The last read returns 0 bytes, which writes nothing and
                                        // ends the do-while loop.
                                        outputFileStream.Write(buffer, 0, len);
                                        // Advancing localFileSize here is what makes the next
                                        // retry's Range header start right after the bytes written
                                        // so far.
                                        localFileSize += len;

                                        if (httpFileSize != 0)
                                        {
                                            // For example, 2500 of 10000 bytes gives 25. The cast
                                            // truncates, so 99.9% reports as 99.
                                            percentage = (int)((double)localFileSize / httpFileSize * 100); //progress percentage
                                        }
                                        else
                                        {
                                            // With an unknown size, every chunk reports 100, so
                                            // the callback fires only on the first chunk.
                                            percentage = 100;
                                        }

                                        if (percentage != oldPercentage)
                                        {
                                            callback.Invoke(outputFilePath, percentage);
                                            oldPercentage = percentage;
                                        }

                                    } while (len > 0);

                                    // Here continue restarts the outer while loop, after the using
                                    // blocks have disposed the response and the file stream.
                                    if (fileDownloadTimedOut)
                                    {
                                        //Wait before retrying
                                        await Task.Delay(5000);

                                        //Wait for connectivity
                                        while (!ApplicationManager.ConnectedToInternet)
                                        {
                                            await Task.Delay(5000);
                                        }

                                        fileDownloadTimedOut = false;
                                        continue;
                                    }

                                    fileDownloaded = true;
                                }
                            }

                            outputFileStream.Close();
                        }
                    }

                    catch (WebException webException)
                    {
                        // A WebException carrying status 416 ends the method. Every other
                        // WebException waits 5 s, and the outer loop then sends a new request.
                        bool exit = false;

                        if (webException.Status == WebExceptionStatus.ProtocolError)
                        {
                            HttpWebResponse response = (HttpWebResponse)webException.Response;
                            if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                            {
                                fileDownloaded = httpFileSize == 0;
                                return;
                            }
                            else
                            {
                                exit = true;
                            }
                        }
                        else
                        {
                            exit = true;
                        }

                        if (exit)
                        {
                            await Task.Delay(5000);
                        }
                    }
                    catch
                    {
                        //Wait for connectivity
                        if (!ApplicationManager.ConnectedToInternet)
                        {
                            // Any other failure retries once the device is back online, or after 5
                            // s if it already is. The outer loop has no retry limit.
                            while (!ApplicationManager.ConnectedToInternet)
                            {
                                await Task.Delay(5000);
                            }
                        }
                        else
                        {
                            await Task.Delay(5000);
                        }
                    }
                }
            }
            finally
            {
                // Runs on every exit, including the early returns on 416, so waiting calls can
                // take their turn.
                DownloadingCount--;
            }

        }

        /// <summary>
        /// Gets the http file size.
        /// </summary>
        /// <returns>The http file size.</returns>
        public static async Task<long> GetHttpFileSize(Uri uri)
        {
            // Sends a HEAD request with the configured credentials and returns Content-Length. It
            // returns 0 when that header is absent, which DownloadHttpFile treats as an unknown
            // size.
            HttpConfig configuration = new HttpConfig() { Uri = uri.AbsoluteUri };
            LoadCredentials(configuration);

            HttpResponseMessage webResponse = await DependencyService.Get<IHttpClientService>().GetHttpClient(configuration).SendAsync(new HttpRequestMessage(HttpMethod.Head, uri));
            long fileSize = 0;

            if (webResponse.Content.Headers.ContentLength.HasValue)
                fileSize = webResponse.Content.Headers.ContentLength.Value;

            return fileSize;
        }

        /// <summary>
        /// Reads Last-Modified from a HEAD response and converts it to local time. A missing header
        /// or any other failure yields DateTime.MinValue instead of an exception.
        /// </summary>
        public static async Task<DateTime> GetHttpLastModifiedDate(Uri uri)
        {
            try
            {
                HttpConfig configuration = new HttpConfig() { Uri = uri.AbsoluteUri };
                LoadCredentials(configuration);

                var webResponse = await DependencyService.Get<IHttpClientService>().GetHttpClient(configuration).SendAsync(new HttpRequestMessage(HttpMethod.Head, uri));
                DateTimeOffset? lastModified = webResponse.Content.Headers.LastModified;

                if (!lastModified.HasValue)
                    throw new Exception("Unable to set last write date/time for " + uri.ToString());

                return lastModified.Value.LocalDateTime;
            }
            catch
            {
                return DateTime.MinValue;
            }

        }

        /// <summary>
        /// Fetches the page at domain + basePath and parses its anchors. Each entry pairs a file
        /// name, relative to basePath, with the date found beside its link. Errors reach the caller
        /// through the returned task.
        /// </summary>
        public static Task<List<KeyValuePair<string, DateTime>>> DirHttp(string domain, string basePath)
        {
            var request = (HttpWebRequest)WebRequest.Create(new Uri(domain + basePath));
            request.Method = "GET";
            var tcs = new TaskCompletionSource<List<KeyValuePair<string, DateTime>>>();
            request.BeginGetResponse(iar =>
            {
                try
                {
                    HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(iar);

                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        // Turns the literal two-character sequences back into plain text: "\/"
                        // becomes "/", while "\n" and "\t" become the placeholders "%%" and
                        // "%#%#". The "%#%#" placeholder is stripped again from the date text
                        // below.
                        string output = reader.ReadToEnd().Replace("\\/", "/").Replace("\\n", "%%").Replace("\\t", "%#%#");
                        HtmlAgilityPack.HtmlDocument htmlDoc = new HtmlAgilityPack.HtmlDocument();
                        htmlDoc.LoadHtml(output);
                        List<KeyValuePair<string, DateTime>> links = new List<KeyValuePair<string, DateTime>>();
                        string key;
                        DateTime dateVal;

                        // A link is used only when a sibling node follows it, where the date text
                        // is read from, and when its href is at least as long as basePath. The
                        // first basePath.Length characters of the href are dropped and the rest is
                        // unescaped.
                        foreach (HtmlNode link in htmlDoc.DocumentNode.SelectNodes("//a[@href]"))
                        {
                            var dtrValue = link.NextSibling;
                            if (dtrValue != null && link.Attributes["href"].Value.Length >= basePath.Length)
                            {
                                key = FormatDownloadLink(link.Attributes["href"].Value.Substring(basePath.Length));
                                string wild = ConfigManager.DownloadToolSettings?.WildCard ?? string.Empty;
                                // fileSpec is the wildcard from its first dot onward, so "*.zip"
                                // gives ".zip". With no wildcard set, wild is "" and fileSpec is
                                // "none"; since every string contains "", every name without "P_"
                                // then passes the filter below.
                                string fileSpec = (!string.IsNullOrEmpty(wild)) ? wild.Substring(wild.IndexOf("."), wild.Length - wild.IndexOf(".")) : "none";

                                if (!key.Contains("P_") &&
                                    (key.Contains(fileSpec) || (key.Contains(wild))))
                                {
                                    // The date text is the first word of the sibling after the
                                    // link, a space, and the first word of the sibling after that,
                                    // with placeholders and td tags removed. When
                                    // DateTime.TryParse rejects this text, the entry gets the
                                    // current time instead.
                                    string datevalue = dtrValue.InnerText.Replace("%#%#", "").Split(' ', '\t')[0].Replace("<td>", "").Replace("</td>", "").Trim() + " " +
                                        (dtrValue.NextSibling?.InnerText ?? string.Empty).Replace("%#%#", "").Split(' ', '\t')[0].Replace("<td>", "").Replace("</td>", "").Trim();

                                    if (DateTime.TryParse(datevalue, out dateVal))
                                    {
                                        links.Add(new KeyValuePair<string, DateTime>(key, dateVal));
                                    }
                                    else
                                    {
                                        links.Add(new KeyValuePair<string, DateTime>(key, DateTime.Now));
                                    }
                                }
                            }
                        }

                        tcs.TrySetResult(links);

                    }
                }
                catch (Exception exc)
                {
                    EFUtils.Log(exc);
                    // Logs the error and faults the task, so an awaiting caller receives the
                    // exception.
                    tcs.TrySetException(exc);
                }
            }, null);

            return tcs.Task;
        }

        /// <summary>
        /// The file name a directory listing's link stands for: the link with its escapes undone,
        /// e.g. "Area%201.zip" gives "Area 1.zip".
        /// </summary>
        private static string FormatDownloadLink(string link)
        {
            return Uri.UnescapeDataString(link);
        }

        /// <summary>
        /// Stores the certificate the server at the URI presents, so that requests to that host
        /// accept it even where it does not validate.
        /// </summary>
        private static void HttpCheckServerCertificationValidation(Uri uri)
        {
            using (var client = new System.Net.Sockets.TcpClient(uri.Host, uri.Port))
            using (var sslStream = new System.Net.Security.SslStream(client.GetStream(), false, (sender, certificate, chain, errors) => true))
            {
                sslStream.AuthenticateAsClient(uri.Host);
                StoredServerCertificates[uri.Host] = sslStream.RemoteCertificate.GetCertHashString();
            }
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
                errors == System.Net.Security.SslPolicyErrors.None ||
                (sender is HttpWebRequest request && certificate != null &&
                 StoredServerCertificates.TryGetValue(request.RequestUri.Host, out var certificateHash) && certificateHash == certificate.GetCertHashString());
        }

        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> StoredServerCertificates = new System.Collections.Concurrent.ConcurrentDictionary<string, string>();

        /// <summary>
        /// Verifying URI
        /// </summary>
        /// <returns>The exists.</returns>
        /// <param name="uri">URI.</param>
        public static Task<bool> FileExists(Uri uri)
        {
            // Resolves to true when a plain request succeeds. On any failure, it runs
            // HttpCheckServerCertificationValidation for the host and retries once, synchronously,
            // inside the callback. If the retry also fails, the task faults rather than returning
            // false.
            var request = (HttpWebRequest)WebRequest.Create(uri);
            var tcs = new TaskCompletionSource<bool>();
            request.BeginGetResponse(iar =>
            {
                try
                {
                    using (WebResponse response = request.EndGetResponse(iar))
                        tcs.TrySetResult(true);
                }
                catch
                {
                    try
                    {
                        //Try storing the certificate
                        HttpCheckServerCertificationValidation(uri);

                        //Retry accessing the URI
                        WebRequest retryRequest = WebRequest.Create(uri);
                        using (HttpWebResponse response = (HttpWebResponse)retryRequest.GetResponse())
                            tcs.TrySetResult(response != null);
                    }
                    catch (Exception exc)
                    {
                        EFUtils.Log(exc);
                        tcs.TrySetException(exc);
                    }
                }
            }, null);

            return tcs.Task;
        }

        /// <summary>
        /// Sets authentication on httpconfig from DownloadToolSettings: BASIC sets an Authorization
        /// header, WINDOWS sets the default credentials, and any other type fails. Every failure,
        /// including a null type, is shown, logged and swallowed, so the request goes out without
        /// credentials.
        /// </summary>
        static void LoadCredentials(HttpConfig httpconfig)
        {
            try
            {
                //Do not authorize request if settings dictate so (default = true)
                if (!ConfigManager.DownloadToolSettings.AuthorizeRequest)
                    return;

                string type = ConfigManager.DownloadToolSettings.AuthenticationType.ToUpper();
                if (string.IsNullOrEmpty(type))
                    throw new Exception("Authentication Type is NULL or Empty!");

                if (type.Equals("BASIC"))
                {
                    string username = ConfigManager.DownloadToolSettings.Username;
                    string password = ConfigManager.DownloadToolSettings.Password;

                    if (string.IsNullOrEmpty(username))
                        throw new Exception("Username is NULL or Empty!");

                    if (string.IsNullOrEmpty(password))
                        throw new Exception("Pasword is NULL or Empty!");

                    // The emptiness checks above run on the stored values, which may still be
                    // encrypted; decryption happens only here.
                    if (ConfigManager.DownloadToolSettings.EncryptedCredentials)
                    {
                        username = EpochCrypto.GetDecryptedString(username);
                        password = EpochCrypto.GetDecryptedString(password);
                    }

                    // For example, username "a" and password "b" encode "a:b" as "YTpi". ASCII
                    // encoding turns non-ASCII characters into "?".
                    String encoded = System.Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(username + ":" + password));
                    AuthenticationHeaderValue authenticationHeaderValue = new AuthenticationHeaderValue("Basic", encoded);
                    httpconfig.AuthenticationHeaderValue = authenticationHeaderValue;
                }
                else if (type.Equals("WINDOWS"))
                {
                    httpconfig.Credentials = CredentialCache.DefaultCredentials;
                }
                else
                    throw new Exception(string.Format("Unknown authentication type: {0}!", type));
            }
            catch (Exception exc)
            {
                exc.ShowAndLogExceptions("Error loading credentials");
            }
        }

        /// <summary>
        /// The cast assumes that ExceptionObject holds an Exception.
        /// </summary>
        static void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs args)
        {
            EFUtils.Log((Exception)args.ExceptionObject);
        }
    }
}
