// Stand-in for the organisation's web server that holds the portal settings file the app's
// portal selection reads and the data packages its download tool fetches: it serves the files of
// a folder on 127.0.0.1.
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace Android.Launcher
{
    public static class PortalServer
    {
        public const string Prefix = "http://127.0.0.1:8380/";

        /// <summary>
        /// Serves each file of the folder at its name, with its size and last change, the part a
        /// Range header asks for, and only the headers for HEAD; anything else is not found.
        /// </summary>
        public static void Start(string folder)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(Prefix);
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    var path = Path.Combine(folder, Path.GetFileName(context.Request.Url.AbsolutePath));
                    if (File.Exists(path))
                    {
                        context.Response.ContentType = "text/xml";
                        context.Response.Headers["Last-Modified"] = File.GetLastWriteTimeUtc(path).ToString("R");
                        var bytes = File.ReadAllBytes(path);
                        long start = 0, end = bytes.Length - 1;
                        var range = context.Request.Headers["Range"]?.Replace("bytes=", string.Empty).Split('-');
                        if (range != null && long.TryParse(range[0], out start))
                        {
                            if (range.Length > 1 && long.TryParse(range[1], out long last))
                                end = Math.Min(last, end);
                            context.Response.StatusCode = start > end ? 416 : 206;
                            context.Response.Headers["Content-Range"] = start > end ? $"bytes */{bytes.Length}" : $"bytes {start}-{end}/{bytes.Length}";
                        }
                        context.Response.ContentLength64 = Math.Max(0, end - start + 1);
                        if (context.Request.HttpMethod != "HEAD" && start <= end)
                            await context.Response.OutputStream.WriteAsync(bytes, (int)start, (int)context.Response.ContentLength64);
                    }
                    else
                    {
                        context.Response.StatusCode = 404;
                    }
                    context.Response.Close();
                }
            });
        }
    }
}
