/*
 * Sends a profile log file to a server on a separate thread. The caller starts everything with
 * UploadProfile and gets no result back. The worker checks that the file exists, asks the server
 * whether to upload, flushes the "Profile" log appender so the file is complete, then posts the
 * file with the given uuid. Any exception along that path is logged and swallowed.
 */
using System;
using System.Linq;
using System.Threading;
using System.IO;
using System.Net;

namespace BelsaTra.Utils
{
    /// <summary>
    /// Uploader for profiler profile.
    /// </summary>
    public class ProfileUploader
    {
        private readonly string path;
        private readonly string uuid;

        //
        // API
        //

        public static void UploadProfile(string path, string uuid)
        {
            // A thread created this way is a foreground thread, so the process does not exit until
            // the upload attempt ends.
            var t = new Thread(new ThreadStart(new ProfileUploader(path, uuid).TryUpload));
            t.Start();
        }

        private ProfileUploader (string path, string uuid)
        {
            this.path = path;
            this.uuid = uuid;
        }

        private void TryUpload()
        {
            try
            {
                if (!File.Exists(path))
                    return;

                if (!ShouldUpload())
                    return;

                FlushProfile();

                Upload();
            }
            catch (Exception ex)
            {
                var l = log4net.LogManager.GetLogger(this.GetType().Name);
                l.Error("Unexpected exception: " + ex);
            }
        }

        private void FlushProfile()
        {
            // ImmediateFlush is switched on only while one last line is logged, which pushes
            // buffered profile output to disk before upload; the previous setting is then
            // restored.
            var appender = log4net.LogManager.GetRepository().GetAppenders().Where(a => a.Name == "Profile").FirstOrDefault() as log4net.Appender.TextWriterAppender;
            var immediateFlush = appender.ImmediateFlush;
            appender.ImmediateFlush = true;
            var l = log4net.LogManager.GetLogger("ScopedTrace");
            l.Info("Startup profiling finished.");
            appender.ImmediateFlush = immediateFlush;
        }

        private bool ShouldUpload()
        {
            try
            {
                using var webReq = new WebClient();
                // The response body is not inspected: any request that completes without an
                // exception counts as yes, and a failed request means no upload.
                var ret = webReq.DownloadString("http://crash.tormera.example/should_upload_profile.php");
                return true;
            }
            catch (Exception)
            {
            }

            return false;
        }

        private void Upload()
        {
            var upload = new HttpFileUploader("http://crash.tormera.example/upload_profile.php");
            upload.Parameters["uuid"] = uuid;
            // The timestamp uses local time with underscores in place of colons.
            upload.Parameters["timestamp"] = DateTime.Now.ToString("yyyy-MM-dd_HH_mm_ss");
            upload.Files["profile"] = path;

            upload.Upload();
        }
    }
}
