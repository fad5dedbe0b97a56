// Stand-in for the organisation's web server that holds the portal settings file the app's
// portal selection reads: it serves the files of a folder on 127.0.0.1.
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace Android.Launcher
{
    public static class PortalServer
    {
        public const string Prefix = "http://127.0.0.1:8380/";

        /// <summary>Serves each file of the folder at its name; anything else is not found.</summary>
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
                        var bytes = File.ReadAllBytes(path);
                        await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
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
