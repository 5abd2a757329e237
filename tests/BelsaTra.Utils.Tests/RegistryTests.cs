/*
 * Tests RegistryUtils copying, RegistryExporter and PreviousVersionHelper against the real
 * registry, under HKCU Software\BelsaTraTests and HKLM Software\BelsaTra, which Dispose deletes
 * after each test, passing over either one that was never made.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Utils;
using Xunit;

namespace BelsaTra.Utils.Tests
{
    public class RegistryTests : IDisposable
    {
        private const string Root = @"Software\BelsaTraTests";

        public void Dispose()
        {
            Registry.CurrentUser.DeleteSubKeyTree(Root, false);
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\BelsaTra", false);
        }

        [Fact]
        public void CopyValueKeepsTheKind()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(Root + @"\Source"))
            {
                key.SetValue("Number", 7, RegistryValueKind.DWord);
                key.SetValue("Path", "%TEMP%", RegistryValueKind.ExpandString);
            }

            // Each path is a key path whose last segment names the value, so Number is copied into
            // a new Dest key as Count.
            Assert.True(RegistryUtils.CopyValue(Root + @"\Source\Number", Root + @"\Dest\Count"));
            Assert.True(RegistryUtils.CopyValue(Root + @"\Source\Path", Root + @"\Dest\Path"));
            // A missing value or missing source key gives false and writes nothing, so Dest ends
            // up with just Count and Path.
            Assert.False(RegistryUtils.CopyValue(Root + @"\Source\Missing", Root + @"\Dest\Missing"));
            Assert.False(RegistryUtils.CopyValue(Root + @"\Nowhere\Number", Root + @"\Dest\Other"));

            using (var key = Registry.CurrentUser.OpenSubKey(Root + @"\Dest"))
            {
                Assert.Equal(7, key.GetValue("Count"));
                // The kind is kept: DWord stays DWord and ExpandString does not become a plain
                // string.
                Assert.Equal(RegistryValueKind.DWord, key.GetValueKind("Count"));
                Assert.Equal(RegistryValueKind.ExpandString, key.GetValueKind("Path"));
                Assert.Equal(new[] { "Count", "Path" }, key.GetValueNames().OrderBy(n => n));
            }
        }

        [Fact]
        public void CopyKeyCopiesTheTreeButIgnoredValues()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(Root + @"\Source"))
            {
                key.SetValue("Keep", "a");
                key.SetValue("Skip", "b");
                using (var sub = key.CreateSubKey(@"Child\GrandChild"))
                {
                    sub.SetValue("Deep", 3, RegistryValueKind.DWord);
                    sub.SetValue("Other", "c");
                }
            }

            // The third argument is a comma-separated list of value names left out at every level,
            // here Skip at the top and Other two keys down; subkeys are copied recursively.
            Assert.True(RegistryUtils.CopyKey(Root + @"\Source", Root + @"\Dest", "Skip, Other"));
            // A missing source key gives false.
            Assert.False(RegistryUtils.CopyKey(Root + @"\Nowhere", Root + @"\Dest"));

            using (var key = Registry.CurrentUser.OpenSubKey(Root + @"\Dest"))
            using (var sub = key.OpenSubKey(@"Child\GrandChild"))
            {
                Assert.Equal(new[] { "Keep" }, key.GetValueNames());
                Assert.Equal(new[] { "Deep" }, sub.GetValueNames());
                Assert.Equal(3, sub.GetValue("Deep"));
            }
        }

        [Fact]
        public void ExportHKCUWritesRegText()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(Root))
            {
                // The backslash and quotes test escaping in the exported text.
                key.SetValue("Name", "C:\\Dir \"x\"");
                // -1 as a DWord is exported as its 32-bit pattern, FFFFFFFF.
                key.SetValue("Flags", -1, RegistryValueKind.DWord);
                using (var sub = key.CreateSubKey("Child"))
                {
                    sub.SetValue("Size", 255, RegistryValueKind.DWord);
                }
            }

            var file = Path.GetTempFileName();
            try
            {
                using (var exporter = new RegistryExporter(file))
                {
                    exporter.ExportHKCU(Root);
                    // A key that does not exist adds nothing to the file.
                    exporter.ExportHKCU(Root + @"\Missing");
                }

                // First the header line and a blank line; then each key gets a section with its
                // full path, strings with backslashes and quotes escaped, DWORDs as eight
                // uppercase hex digits and a closing blank line, a subkey following its parent.
                // The last empty element makes the file end with a newline.
                var expected = string.Join(Environment.NewLine,
                    "Windows Registry Editor Version 5.00",
                    "",
                    @"[HKEY_CURRENT_USER\Software\BelsaTraTests]",
                    "\"Name\"=\"C:\\\\Dir \\\"x\\\"\"",
                    "\"Flags\"=dword:FFFFFFFF",
                    "",
                    @"[HKEY_CURRENT_USER\Software\BelsaTraTests\Child]",
                    "\"Size\"=dword:000000FF",
                    "",
                    "");
                // Mono's registry keeps key names in lower case.
                Assert.Equal(expected, File.ReadAllText(file), ignoreCase: true);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void PreviousVersionIsFoundByItsYearlyKey()
        {
            // No key gives false, and a Tormera_2022 key alone still gives false, while adding
            // Tormera_2015 gives true, so only some yearly names count.
            Assert.False(PreviousVersionHelper.IsThere_Any_TormeraVersionInstalled());
            // CreateSubKey returns an open key, closed at once since only its existence matters.
            Registry.LocalMachine.CreateSubKey(@"Software\BelsaTra\Tormera_2022").Close();
            Assert.False(PreviousVersionHelper.IsThere_Any_TormeraVersionInstalled());
            Registry.LocalMachine.CreateSubKey(@"Software\BelsaTra\Tormera_2015").Close();
            Assert.True(PreviousVersionHelper.IsThere_Any_TormeraVersionInstalled());
        }
    }
}
