// Stand-in for the vendor's web service, which can't be reached here: a small HTTP server on
// 127.0.0.1, on a port chosen at its start, answering from the files of its folder (VendorFiles):
//   /api/getcurrentcountry          the country it was started with
//   /api/getversion                 version.json, with PluginUrl and DataUrl pointing back at it
//   /api/GetConfig?appName=<name>   <name>.json (the market areas)
//   /data.zip                       a zip of its data folder
//   /installer                      the installer file
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace VendorService
{
    /// <summary>
    /// A background thread takes each request and sends what Answer returns with status 200, or an
    /// empty 404 when the path is unknown or reading a file throws. Dispose closes the listener, so
    /// GetContext throws and the loop ends. The port comes from a loopback TcpListener on port 0,
    /// stopped before HttpListener takes it.
    /// </summary>
    public class Service : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string folder;
        private readonly string country;

        public Service(string folder, string country)
        {
            this.folder = folder;
            this.country = country;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string Url { get; }

        public void Dispose()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                byte[] body;
                try
                {
                    body = Answer(context.Request);
                }
                catch (Exception)
                {
                    body = null;
                }
                context.Response.StatusCode = body == null ? 404 : 200;
                context.Response.OutputStream.Write(body ?? new byte[0], 0, body?.Length ?? 0);
                context.Response.Close();
            }
        }

        private byte[] Answer(HttpListenerRequest request)
        {
            switch (request.Url.AbsolutePath.ToLowerInvariant())
            {
                case "/api/getcurrentcountry":
                    return Encoding.UTF8.GetBytes(country);
                case "/api/getversion":
                    var version = JObject.Parse(File.ReadAllText(Path.Combine(folder, "version.json")));
                    version["PluginUrl"] = Url + "/installer";
                    version["DataUrl"] = Url + "/data.zip";
                    return Encoding.UTF8.GetBytes(version.ToString());
                case "/api/getconfig":
                    return File.ReadAllBytes(Path.Combine(folder, Path.GetFileName(request.QueryString["appName"] + ".json")));
                case "/data.zip":
                    var zip = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".zip");
                    ZipFile.CreateFromDirectory(Path.Combine(folder, "data"), zip);
                    var package = File.ReadAllBytes(zip);
                    File.Delete(zip);
                    return package;
                case "/installer":
                    return File.ReadAllBytes(Path.Combine(folder, "installer"));
            }
            return null;
        }
    }
}
