using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace BelsaTra.Utils
{
    /// <summary>
    /// POSTs form fields and files to a URL as one multipart/form-data request.
    /// </summary>
    public class HttpFileUploader
    {
        private readonly string url;

        public HttpFileUploader(string url)
        {
            this.url = url;
        }

        /// <summary>
        /// Form field name to value.
        /// </summary>
        public Dictionary<string, string> Parameters { get; } = new Dictionary<string, string>();

        /// <summary>
        /// Form field name to the path of the file sent in that field.
        /// </summary>
        public Dictionary<string, string> Files { get; } = new Dictionary<string, string>();

        /// <summary>
        /// Throws WebException when the request fails or the server answers with an error.
        /// </summary>
        public void Upload()
        {
            string boundary = "----------" + DateTime.Now.Ticks.ToString("x");
            // The proxy is WebRequest.DefaultWebProxy, as for every HttpWebRequest.
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "multipart/form-data; boundary=" + boundary;

            using (Stream body = request.GetRequestStream())
            {
                foreach (var parameter in Parameters)
                {
                    Write(body, $"--{boundary}\r\nContent-Disposition: form-data; name=\"{parameter.Key}\"\r\n\r\n{parameter.Value}\r\n");
                }

                foreach (var file in Files)
                {
                    Write(body, $"--{boundary}\r\nContent-Disposition: form-data; name=\"{file.Key}\"; filename=\"{Path.GetFileName(file.Value)}\"\r\n" +
                                "Content-Type: application/octet-stream\r\n\r\n");
                    // ReadWrite sharing, since a log appender may still hold the file open.
                    using (var stream = new FileStream(file.Value, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        stream.CopyTo(body);
                    }
                    Write(body, "\r\n");
                }

                Write(body, $"--{boundary}--\r\n");
            }

            using (request.GetResponse())
            {
            }
        }

        private static void Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
