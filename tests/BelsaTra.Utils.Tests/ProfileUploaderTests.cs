/*
 * Tests ProfileUploader against an in-process CrashServer made the default web proxy, so every
 * request lands there; Dispose restores the proxy, resets log4net, stops the server and deletes
 * the profile file. Results are polled for, since UploadProfile may return before its request is
 * made.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using BelsaTra.Stubs;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using Xunit;

namespace BelsaTra.Utils.Tests
{
    public class ProfileUploaderTests : IDisposable
    {
        private readonly CrashServer server = new CrashServer();
        private readonly IWebProxy oldProxy = WebRequest.DefaultWebProxy;
        /// <summary>
        /// GetTempFileName creates an empty file, which the appender then overwrites.
        /// </summary>
        private readonly string path = Path.GetTempFileName();

        public ProfileUploaderTests()
        {
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + server.Port);
        }

        public void Dispose()
        {
            LogManager.ResetConfiguration();
            WebRequest.DefaultWebProxy = oldProxy;
            server.Dispose();
            File.Delete(path);
        }

        /// <summary>
        /// Checks every 50 ms until the condition holds or time runs out, then once more, so a late
        /// success still counts.
        /// </summary>
        private static bool WaitFor(Func<bool> condition, int milliseconds)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < milliseconds)
                Thread.Sleep(50);
            return condition();
        }

        [Fact]
        public void UploadProfileSendsTheFlushedProfile()
        {
            // With ImmediateFlush off the line may sit in the appender's buffer; the test expects
            // the upload to hold it and end with "Startup profiling finished.".
            var appender = new FileAppender
            {
                Name = "Profile",
                File = path,
                AppendToFile = false,
                ImmediateFlush = false,
                Layout = new PatternLayout("%message%newline")
            };
            appender.ActivateOptions();
            BasicConfigurator.Configure(appender);
            LogManager.GetLogger("ScopedTrace").Info("Startup step 1");

            ProfileUploader.UploadProfile(path, "some-uuid");

            Assert.True(WaitFor(() => !server.Uploads.IsEmpty, 20000));
            server.Uploads.TryPeek(out var upload);
            Assert.Equal("some-uuid", upload.Uuid);
            // Year, month and day joined by dashes, then hours, minutes and seconds joined by
            // underscores.
            Assert.Matches(@"^\d{4}-\d\d-\d\d_\d\d_\d\d_\d\d$", upload.Timestamp);
            Assert.Equal(Path.GetFileName(path), upload.FileName);
            var text = Encoding.UTF8.GetString(upload.Profile);
            Assert.StartsWith("Startup step 1", text);
            Assert.EndsWith("Startup profiling finished.", text.TrimEnd());
        }

        [Fact]
        public void MissingProfileSendsNothing()
        {
            ProfileUploader.UploadProfile(path + ".missing", "some-uuid");

            // For one second no request at all may arrive, not even the should_upload_profile.php
            // check.
            Assert.False(WaitFor(() => server.Requests > 0, 1000));
        }
    }
}
