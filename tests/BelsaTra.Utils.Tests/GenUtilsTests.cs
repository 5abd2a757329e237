/*
 * Exercises the static GenUtils helpers against real machine state: a temp folder, a
 * ProductPaths.ini beside the application, LocalAppData, the registry and log4net. xUnit builds a
 * new instance for each test, so the constructor makes a fresh temp folder, and Dispose removes
 * it, deletes the ini and resets log4net, which keeps one test's files and appenders away from the
 * next. Tests that change static GenUtils values or registry keys undo the change in finally
 * blocks.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using Microsoft.Win32;
using Xunit;

namespace BelsaTra.Utils.Tests
{
    public class GenUtilsTests : IDisposable
    {
        /// <summary>
        /// A new GUID-named folder under the system temp path for each test; Dispose deletes it
        /// with everything in it.
        /// </summary>
        private readonly string temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        /// <summary>
        /// The ini is read from the application folder, so the test writes it there; File.Delete in
        /// Dispose does nothing when no test created it.
        /// </summary>
        private readonly string ini = Path.Combine(GenUtils.GetAppDir(), "ProductPaths.ini");

        public GenUtilsTests()
        {
            Directory.CreateDirectory(temp);
        }

        public void Dispose()
        {
            // Drops the MemoryAppender that FileToBytesReadsOrLogsAtDebug configures, so later
            // tests start without it.
            log4net.LogManager.ResetConfiguration();
            Directory.Delete(temp, true);
            File.Delete(ini);
        }

        [Fact]
        public void ObjectConversionsUseInvariantCultureAndFallBack()
        {
            // "1.5" parses with a dot as separator, while text that is no number and objects of
            // other types give 0 instead of throwing.
            Assert.Equal(1.5, GenUtils.ObjectToDouble("1.5"));
            Assert.Equal(0, GenUtils.ObjectToDouble("x"));
            Assert.Equal(0, GenUtils.ObjectToDouble(new object()));
            Assert.Equal(42, GenUtils.ObjectToInt("42"));
            Assert.Equal(2, GenUtils.ObjectToInt(2.5));
            Assert.Equal(0, GenUtils.ObjectToInt(null));
            // "TRUE" counts in any case and a nonzero number such as 3 is true, while other text
            // such as "yes" is false.
            Assert.True(GenUtils.ObjectToBool("TRUE"));
            Assert.True(GenUtils.ObjectToBool(3));
            Assert.False(GenUtils.ObjectToBool("yes"));
        }

        [Fact]
        public void HashAndUnixTime()
        {
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", GenUtils.CalculateMD5Hash("abc"));
            // 86400 seconds is one day, so the result is the midnight after the Unix epoch.
            Assert.Equal(new DateTime(1970, 1, 2), GenUtils.UnixTimeToDateTime(86400));
            // The extra 900 milliseconds are dropped on the way back, so the same whole second
            // comes out rather than a rounded-up one.
            Assert.Equal(1500000000, GenUtils.DateTimeToUnixTime(GenUtils.UnixTimeToDateTime(1500000000).AddMilliseconds(900)));
        }

        [Fact]
        public void FileNameHelpers()
        {
            Assert.Equal("txt", GenUtils.FileExtensionWithoutDot("dir/name.txt"));
            // A name without an extension gives an empty string, not null.
            Assert.Equal("", GenUtils.FileExtensionWithoutDot("name"));
            // Unlike FileExtensionWithoutDot this keeps the dot and ignores the query string; a
            // URL with no extension gives an empty string.
            Assert.Equal(".mp3", GenUtils.ExtractAndFixExtensionFromUrl("http://host/foo.mp3?bar"));
            Assert.Equal("", GenUtils.ExtractAndFixExtensionFromUrl("http://host/foo"));
            var name = "a/b";
            // The name is changed in place through ref, with '/' becoming '_'.
            GenUtils.FileNameMakeSystemCompliant(ref name);
            Assert.Equal("a_b", name);
            Assert.Equal(GenUtils.GetAppDir(), Path.GetDirectoryName(typeof(GenUtils).Assembly.Location));
            // The test host has no managed entry assembly.
            Assert.Throws<NullReferenceException>(() => GenUtils.GetAppPath());
        }

        [Fact]
        public void FileToBytesReadsOrLogsAtDebug()
        {
            var path = Path.Combine(temp, "data.bin");
            File.WriteAllBytes(path, new byte[] { 1, 2, 3 });
            Assert.True(GenUtils.FileToBytes(path, out var bytes, out var size));
            Assert.Equal(new byte[] { 1, 2, 3 }, bytes);
            Assert.Equal(3, size);

            var memory = new MemoryAppender();
            // Configured only now, so the memory appender sees just the failed read, which returns
            // false, null and 0 and logs at Debug through the shared Logger's log4net logger.
            BasicConfigurator.Configure(memory);
            Assert.False(GenUtils.FileToBytes(path + ".missing", out bytes, out size));
            Assert.Null(bytes);
            Assert.Equal(0, size);
            Assert.Contains(memory.GetEvents(), e => e.Level == Level.Debug && e.LoggerName == typeof(Logger).FullName);
        }

        [Fact]
        public void XCopyCopiesATreeUnlessCancelled()
        {
            var source = Path.Combine(temp, "source");
            Directory.CreateDirectory(Path.Combine(source, "sub", "deeper"));
            File.WriteAllText(Path.Combine(source, "top.txt"), "top");
            File.WriteAllText(Path.Combine(source, "sub", "deeper", "low.txt"), "low");
            var destination = Path.Combine(temp, "copy");

            Assert.True(GenUtils.XCopy(source, destination));
            Assert.Equal("top", File.ReadAllText(Path.Combine(destination, "top.txt")));
            Assert.Equal("low", File.ReadAllText(Path.Combine(destination, "sub", "deeper", "low.txt")));

            // A token cancelled before the call makes XCopy return false without copying even the
            // top-level file.
            var cancelled = new CancellationTokenSource();
            cancelled.Cancel();
            Assert.False(GenUtils.XCopy(source, Path.Combine(temp, "cancelled"), cancelled.Token));
            Assert.False(File.Exists(Path.Combine(temp, "cancelled", "top.txt")));
        }

        [Fact]
        public void ProductInitializationDataComesFromTheIniOrDefaults()
        {
            // Spaces around '=' are trimmed, a line without '=' is skipped, and values keep inner
            // spaces and backslashes; RegistryKeyName supplies ConfigRootFolder.
            File.WriteAllLines(ini, new[] { "AppDataFolderName = BelsaTraTests\\Tormera Test", "RegistryKeyName=Tormera_Test", "bad line", "ImportFromOlderTormera=true" });
            GenUtils.ReadProductInitializationData();
            Assert.Equal("BelsaTraTests\\Tormera Test", GenUtils.AppDataFolder);
            Assert.Equal("Tormera_Test", GenUtils.ConfigRootFolder);
            Assert.True(GenUtils.ImportFromOlderTormera);

            // These calls create real folders under LocalAppData, inside the BelsaTraTests folder
            // named by the ini, so finally removes that tree even when an assertion fails.
            try
            {
                var local = GenUtils.GetLocalAppDataFolder("data");
                Assert.True(Directory.Exists(local));
                // GetLocalAppDataFolder(name) creates and returns that subfolder of the base
                // folder, and GetLogFolder does the same under its Log folder.
                Assert.Equal(Path.Combine(GenUtils.GetLocalAppDataFolder(), "data"), local);
                Assert.True(Directory.Exists(GenUtils.GetLogFolder("sub")));
                Assert.Equal(Path.Combine(GenUtils.GetLocalAppDataFolder(), "Log", "sub"), GenUtils.GetLogFolder("sub"));
            }
            finally
            {
                Directory.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelsaTraTests"), true);
            }

            // Without the ini the values fall back to names built from TormeraAppGeneration, and
            // IsTrunk is false.
            File.Delete(ini);
            GenUtils.ReadProductInitializationData();
            Assert.Equal("Tormera\\Tormera " + GenUtils.TormeraAppGeneration, GenUtils.AppDataFolder);
            Assert.Equal("Tormera_" + GenUtils.TormeraAppGeneration, GenUtils.ConfigRootFolder);
            Assert.False(GenUtils.IsTrunk);
        }

        [Fact]
        public void DefaultBrowserAndProxyComeFromTheRegistry()
        {
            const string internetSettings = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
            try
            {
                // The default value of this key holds the browser command line: an IEXPLORE.EXE
                // command counts as Internet Explorer, a Firefox one does not.
                using (var key = Registry.ClassesRoot.CreateSubKey(@"http\shell\open\command"))
                {
                    key.SetValue("", "\"C:\\Program Files\\Internet Explorer\\IEXPLORE.EXE\" %1");
                    Assert.True(GenUtils.IsDefaultBrowserIE());
                    key.SetValue("", "\"C:\\Program Files\\Mozilla Firefox\\firefox.exe\" %1");
                    Assert.False(GenUtils.IsDefaultBrowserIE());
                }

                // The proxy must read as off before the test writes ProxyEnable; then 1 turns it
                // on and 0 off.
                Assert.False(GenUtils.IsIEProxyEnabled());
                using (var key = Registry.CurrentUser.CreateSubKey(internetSettings))
                {
                    key.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
                    Assert.True(GenUtils.IsIEProxyEnabled());
                    key.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
                    Assert.False(GenUtils.IsIEProxyEnabled());
                }
            }
            finally
            {
                // With false, the cleanup does not throw for a key that was never created.
                Registry.ClassesRoot.DeleteSubKeyTree("http", false);
                Registry.CurrentUser.DeleteSubKeyTree(internetSettings, false);
            }
        }

        [Fact]
        public void WebView2LanguageKeepsTheTwoLetterName()
        {
            try
            {
                // A two-letter name is kept and a culture name such as "de-DE" is cut to its
                // language; the static value is set back to "en" afterwards.
                GenUtils.WebView2Language = "zh";
                Assert.Equal("zh", GenUtils.WebView2Language);
                GenUtils.WebView2Language = "de-DE";
                Assert.Equal("de", GenUtils.WebView2Language);
            }
            finally
            {
                GenUtils.WebView2Language = "en";
            }
        }

        [Fact]
        public void ZoomAndUnzoomAreInverse()
        {
            // With factor 2 and no size scaling only the position doubles, (10,20) to (20,40);
            // with size scaling 30x40 also becomes 60x80. UnzoomRect with the same arguments
            // restores the original in both cases.
            var rect = new Rect(10, 20, 30, 40);

            Assert.Equal(new Rect(20, 40, 30, 40), GenUtils.ZoomRect(rect, 2, false));
            Assert.Equal(new Rect(20, 40, 60, 80), GenUtils.ZoomRect(rect, 2, true));
            Assert.Equal(rect, GenUtils.UnzoomRect(GenUtils.ZoomRect(rect, 2, true), 2, true));
            Assert.Equal(rect, GenUtils.UnzoomRect(GenUtils.ZoomRect(rect, 2, false), 2, false));
        }
    }
}
