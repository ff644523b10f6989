using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;

namespace TalveVia.Tests
{
    /// <summary>
    /// Serves byte arrays over HTTP on 127.0.0.1 at a free port, answering "Range: bytes=N-" with
    /// 206 unless IgnoreRange is set, and records the Range header of every request. A name added
    /// with Moved answers 302 to another URL, as release download hosts do.
    /// </summary>
    sealed class PartServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
        readonly Dictionary<string, string> moved = new Dictionary<string, string>();
        public readonly List<string> Ranges = new List<string>();
        public volatile bool IgnoreRange;
        public readonly string BaseUrl;

        public PartServer()
        {
            BaseUrl = "http://127.0.0.1:" + FreePort() + "/";
            listener.Prefixes.Add(BaseUrl);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>A port on 127.0.0.1 that nothing listens on now.</summary>
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public string Add(string name, byte[] data)
        {
            lock (files) files["/" + name] = data;
            return BaseUrl + name;
        }

        public string Moved(string name, string target)
        {
            lock (files) moved["/" + name] = target;
            return BaseUrl + name;
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                var range = context.Request.Headers["Range"];
                lock (Ranges) Ranges.Add(range);
                byte[] data;
                string target;
                lock (files)
                {
                    files.TryGetValue(context.Request.Url.AbsolutePath, out data);
                    moved.TryGetValue(context.Request.Url.AbsolutePath, out target);
                }
                var response = context.Response;
                try
                {
                    if (target != null) { response.StatusCode = 302; response.RedirectLocation = target; continue; }
                    if (data == null) { response.StatusCode = 404; continue; }
                    long from = 0;
                    if (range != null && !IgnoreRange && range.StartsWith("bytes="))
                    {
                        from = long.Parse(range.Substring(6).TrimEnd('-'));
                        response.StatusCode = 206;
                        response.AddHeader("Content-Range", string.Format("bytes {0}-{1}/{2}", from, data.Length - 1, data.Length));
                    }
                    response.ContentLength64 = data.Length - from;
                    if (context.Request.HttpMethod != "HEAD") response.OutputStream.Write(data, (int)from, (int)(data.Length - from));
                }
                catch (Exception) { }
                finally { response.Close(); }
            }
        }

        public void Dispose()
        {
            listener.Close();
        }

        public static byte[] RandomBytes(int count, int seed)
        {
            var data = new byte[count];
            new Random(seed).NextBytes(data);
            return data;
        }

        public static string Sha256(byte[] data)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>A release of msi split at the given sizes, each part served under its own name.</summary>
        public ReleaseInfo Release(byte[] msi, params int[] sizes)
        {
            var release = new ReleaseInfo
            {
                Version = "1.2.3", MsiName = "Quarevik Client.msi", MsiSha256 = Sha256(msi), MsiSize = msi.Length,
                Parts = new List<ReleasePart>()
            };
            int offset = 0;
            foreach (var size in sizes)
            {
                var part = new byte[size];
                Array.Copy(msi, offset, part, 0, size);
                offset += size;
                release.Parts.Add(new ReleasePart { Url = Add("part" + release.Parts.Count, part), Sha256 = Sha256(part), Size = size });
            }
            return release;
        }

        public static string TempFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "talvevia-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
