// Stand-in for the application maker's server at the ApiUrl setting, not the real one:
// GetDepRequirements answers requirements/<major.minor>.ini for the last phpversion sent,
// CheckInstallLicense refuses every licence (403), GetUpdate zips the newest updates/<build>/
// above the request's npbuild.
namespace ApiServer
{
    public class ApiServer
    {
        private readonly System.Net.HttpListener listener = new System.Net.HttpListener();
        private readonly string root;

        public ApiServer(string prefix, string root)
        {
            this.root = root;
            this.listener.Prefixes.Add(prefix);
            this.listener.Start();
            System.Threading.Thread thread = new System.Threading.Thread(serve);
            thread.IsBackground = true;
            thread.Start();
        }

        public void Stop()
        {
            this.listener.Close();
        }

        private void serve()
        {
            while (true)
            {
                System.Net.HttpListenerContext context;
                try
                {
                    context = this.listener.GetContext();
                }
                catch (System.Exception)
                {
                    return;
                }
                context.Response.ContentType = "text/plain";
                byte[] body = answer(context.Request.QueryString, context.Response);
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        private byte[] answer(System.Collections.Specialized.NameValueCollection query, System.Net.HttpListenerResponse response)
        {
            switch (query["cmd"])
            {
                case "GetDepRequirements":
                    string[] versions = query.GetValues("phpversion") ?? new string[] { "" };
                    string[] parts = versions[versions.Length - 1].Split('.');
                    string file = System.IO.Path.Combine(this.root, "requirements", parts[0] + "." + (parts.Length > 1 ? parts[1] : "") + ".ini");
                    return System.IO.File.Exists(file) ? System.IO.File.ReadAllBytes(file) : new byte[0];
                case "CheckInstallLicense":
                    response.StatusCode = 403;
                    return System.Text.Encoding.UTF8.GetBytes("Licence refused.");
                case "GetUpdate":
                    return update(query["npbuild"], response);
            }
            response.StatusCode = 400;
            return System.Text.Encoding.UTF8.GetBytes("Unknown command.");
        }

        private byte[] update(string npbuild, System.Net.HttpListenerResponse response)
        {
            long newest;
            long.TryParse(npbuild, out newest);
            string folder = null;
            foreach (string candidate in System.IO.Directory.GetDirectories(System.IO.Path.Combine(this.root, "updates")))
            {
                long build;
                if (long.TryParse(System.IO.Path.GetFileName(candidate), out build) && build > newest)
                {
                    newest = build;
                    folder = candidate;
                }
            }
            if (folder == null)
            {
                return System.Text.Encoding.UTF8.GetBytes("No update available.");
            }

            System.IO.MemoryStream zipped = new System.IO.MemoryStream();
            using (System.IO.Compression.ZipArchive zip = new System.IO.Compression.ZipArchive(zipped, System.IO.Compression.ZipArchiveMode.Create))
            {
                foreach (string file in System.IO.Directory.GetFiles(folder, "*", System.IO.SearchOption.AllDirectories))
                {
                    string name = file.Substring(folder.Length + 1).Replace('\\', '/');
                    using (System.IO.Stream entry = zip.CreateEntry(name).Open())
                    {
                        byte[] data = System.IO.File.ReadAllBytes(file);
                        entry.Write(data, 0, data.Length);
                    }
                }
            }
            response.ContentType = "application/zip";
            return zipped.ToArray();
        }

        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://localhost:8088/";
            new ApiServer(prefix, System.AppDomain.CurrentDomain.BaseDirectory);
            System.Console.WriteLine("Stand-in server listening at " + prefix);
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }
    }
}
