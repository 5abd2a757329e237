/*
 * Tests PerfCounterHelper against Perflib counter tables written to HKLM before each test and
 * deleted after it; the 009 table and the CurrentLanguage table hold the same index and name pairs
 * in another order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Win32;
using Utils;
using Xunit;

namespace BelsaTra.Utils.Tests
{
    public class PerfCounterHelperTests : IDisposable
    {
        private const string Perflib = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Perflib\";

        public PerfCounterHelperTests()
        {
            // Each MultiString alternates an index with a name, so here 230 is Process, 180
            // Working Set and 2 System.
            SetCounters("009", "230", "Process", "180", "Working Set", "2", "System");
            SetCounters("CurrentLanguage", "2", "System", "180", "Working Set", "230", "Process");
        }

        private static void SetCounters(string language, params string[] counters)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(Perflib + language))
            {
                key.SetValue("Counter", counters, RegistryValueKind.MultiString);
            }
        }

        public void Dispose()
        {
            Registry.LocalMachine.DeleteSubKeyTree(Perflib + "009");
            Registry.LocalMachine.DeleteSubKeyTree(Perflib + "CurrentLanguage");
        }

        [Fact]
        public void CreatePerfCounterOpensTheCounterByEnglishNames()
        {
            // The instance is this process's id, so the Working Set counter reads its memory and
            // must be above 0.
            var helper = new PerfCounterHelper(Process.GetCurrentProcess().Id.ToString());

            using (var counter = helper.CreatePerfCounter("Process", "Working Set"))
            {
                Assert.True(counter.NextValue() > 0);
            }
        }

        [Fact]
        public void UnknownEnglishNameThrows()
        {
            var helper = new PerfCounterHelper("1");

            // An English category name missing from the table throws KeyNotFoundException.
            Assert.Throws<KeyNotFoundException>(() => helper.CreatePerfCounter("No Such Category", "Working Set"));
        }
    }
}
