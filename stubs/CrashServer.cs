// Stand-in for the crash server that ProfileUploader talks to, which can't be had here. It is an
// HttpListener on a loopback port: requests reach it through the proxy setting (Mono's
// HttpListener serves proxy requests, whatever host their URL names). GET
// should_upload_profile.php answers 200; each POST to upload_profile.php is parsed as a
// multipart form and kept; any other path gets 404.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace BelsaTra.Stubs
{
    public class CrashServer : IDisposable
    {
        private static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");
        private readonly HttpListener listener = new HttpListener();
        private int requests;

        public class ProfileUpload
        {
            public string Uuid;
            public string Timestamp;
            public string FileName;
            public byte[] Profile;
        }

        public CrashServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            listener.Prefixes.Add($"http://*:{Port}/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public int Port { get; }

        public int Requests => requests;

        public ConcurrentQueue<ProfileUpload> Uploads { get; } = new ConcurrentQueue<ProfileUpload>();

        private void Serve()
        {
            while (listener.IsListening)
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

                Interlocked.Increment(ref requests);
                var request = context.Request;
                var path = request.Url.AbsolutePath;
                context.Response.StatusCode = 200;
                if (request.HttpMethod == "POST" && path == "/upload_profile.php")
                    Uploads.Enqueue(ReadUpload(request));
                else if (request.HttpMethod != "GET" || path != "/should_upload_profile.php")
                    context.Response.StatusCode = 404;
                context.Response.Close();
            }
        }

        private static ProfileUpload ReadUpload(HttpListenerRequest request)
        {
            string body;
            using (var reader = new StreamReader(request.InputStream, Latin1))
            {
                body = reader.ReadToEnd();
            }

            var boundary = "--" + request.ContentType.Substring(request.ContentType.IndexOf("boundary=") + "boundary=".Length);
            var upload = new ProfileUpload();
            foreach (var part in body.Split(new[] { boundary }, StringSplitOptions.None))
            {
                var headerEnd = part.IndexOf("\r\n\r\n");
                if (headerEnd < 0)
                    continue;

                var headers = part.Substring(0, headerEnd);
                var content = Latin1.GetBytes(part.Substring(headerEnd + 4, part.Length - headerEnd - 6));
                var text = Encoding.UTF8.GetString(content);
                var name = Attribute(headers, "name");
                if (name == "uuid")
                    upload.Uuid = text;
                else if (name == "timestamp")
                    upload.Timestamp = text;
                else if (name == "profile")
                {
                    upload.FileName = Attribute(headers, "filename");
                    upload.Profile = content;
                }
            }

            return upload;
        }

        private static string Attribute(string headers, string name)
        {
            var start = headers.IndexOf(" " + name + "=\"");
            if (start < 0)
                return null;
            start += name.Length + 3;
            return headers.Substring(start, headers.IndexOf('"', start) - start);
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
