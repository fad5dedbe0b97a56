// Stand-in for the organisation's web server that holds the portal settings file the app's
// portal selection reads and the data packages its download tool fetches: it serves the files of
// a folder on 127.0.0.1, the portal (Portal.cs) that the portal settings name and the feature
// services (FeatureServices.cs) that the configuration names. The folder keeps
// its geodatabases as SQL (NAME.geodatabase.sql), which the server turns into the files it serves,
// and its mobile map packages and other zips as folders of their files (NAME.mmpk.d, NAME.zip.d),
// which it zips.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web;
using Esri.ArcGISRuntime.Data;
using NetTopologySuite.IO;

namespace Android.Launcher
{
    public static class PortalServer
    {
        public const string Prefix = "http://127.0.0.1:8380/";

        /// <summary>
        /// Answers the portal's requests, and serves each file of the folder at its name (a file of
        /// a subfolder at its path in the folder, after the address's first segment, as
        /// download/NAME/NAME.json), with its size and last change, the part a Range header asks
        /// for, and only the headers for HEAD; anything else is not found.
        /// </summary>
        public static void Start(string folder)
        {
            BuildGeodatabases(folder);
            BuildPackages(folder);
            var portal = new Portal(folder);
            var services = new FeatureServices(folder, portal);
            var listener = new HttpListener();
            listener.Prefixes.Add(Prefix);
            try
            {
                listener.Start();
            }
            catch (HttpListenerException)
            {
                // Another launcher on this machine (another device folder) serves these files already.
                Console.Error.WriteLine("The server on " + Prefix + " is already running.");
                return;
            }
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    var parameters = HttpUtility.ParseQueryString(context.Request.Url.Query);
                    if (context.Request.HasEntityBody)
                        parameters.Add(HttpUtility.ParseQueryString(await new StreamReader(context.Request.InputStream).ReadToEndAsync()));
                    try
                    {
                        var asked = parameters.AllKeys.Where(k => k != null).ToDictionary(k => k, k => parameters[k]);
                        if (portal.Answer(context, asked) || services.Answer(context, asked))
                        {
                            context.Response.Close();
                            continue;
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine(ex);
                        context.Response.StatusCode = 500;
                        context.Response.Close();
                        continue;
                    }
                    var path = Path.Combine(folder, string.Concat(context.Request.Url.Segments.Skip(2)));
                    if (!File.Exists(path))
                        path = Path.Combine(folder, Path.GetFileName(context.Request.Url.AbsolutePath));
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

        /// <summary>
        /// Makes each NAME.geodatabase.sql of the folder and its subfolders (the feature services'
        /// folder, services) into the geodatabase NAME.geodatabase, newer than its SQL: the
        /// runtime's metadata tables, then the statements, in which wkt('...') gives the stored form
        /// of a geometry written as well-known text, then the catalog the runtime gives a
        /// geodatabase it opens.
        /// </summary>
        static void BuildGeodatabases(string folder)
        {
            foreach (string script in Directory.GetFiles(folder, "*.geodatabase.sql", SearchOption.AllDirectories))
            {
                string path = script.Substring(0, script.Length - ".sql".Length);
                if (File.Exists(path) && File.GetLastWriteTimeUtc(path) > File.GetLastWriteTimeUtc(script))
                    continue;
                File.Delete(path);
                Geodatabase.CreateFile(path);
                using (var connection = FeatureServices.Open(path))
                {
                    connection.CreateFunction("wkt", (string text) => new WKBWriter(ByteOrder.LittleEndian, false).Write(new WKTReader().Read(text)));
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = File.ReadAllText(script);
                        command.ExecuteNonQuery();
                    }
                }
                Geodatabase.OpenAsync(path).GetAwaiter().GetResult().Close();
            }
        }

        /// <summary>
        /// Makes each folder NAME.mmpk.d or NAME.zip.d of the folder and its subfolders into the
        /// mobile map package NAME.mmpk or the zip NAME.zip, newer than its files: a zip of the files
        /// it holds other than SQL (the geodatabases built from theirs, a locator file, a routing
        /// file, a package made first from a folder within it), at their paths in it; a package as
        /// new as its files is kept.
        /// </summary>
        static void BuildPackages(string folder)
        {
            foreach (string contents in Directory.GetDirectories(folder, "*.d", SearchOption.AllDirectories).OrderByDescending(d => d.Length))
            {
                string package = contents.Substring(0, contents.Length - ".d".Length);
                string[] files = Directory.GetFiles(contents, "*", SearchOption.AllDirectories)
                    .Where(f => !Path.GetRelativePath(contents, f).Split(Path.DirectorySeparatorChar).SkipLast(1).Any(d => d.EndsWith(".d"))).ToArray();
                if (File.Exists(package) && files.All(f => File.GetLastWriteTimeUtc(f) <= File.GetLastWriteTimeUtc(package)))
                    continue;
                File.Delete(package);
                using (var zip = ZipFile.Open(package, ZipArchiveMode.Create))
                {
                    foreach (string file in files.Where(f => !f.EndsWith(".sql")))
                        zip.CreateEntryFromFile(file, Path.GetRelativePath(contents, file));
                }
            }
        }
    }
}
