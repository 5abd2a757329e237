/*
 * Creates performance counters by their English names on Windows systems in any display language.
 * The constructor reads the English name table from the registry once; each creation call looks up
 * the index of each English name and asks pdh for the local name of that index.
 */
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;

namespace Utils
{
	public class PerfCounterHelper
	{
		string instanceName;
		Dictionary<string, string> name2idMap;

		[DllImport("pdh.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		static extern uint PdhLookupPerfNameByIndex(string szMachineName, uint dwNameIndex, StringBuilder szNameBuffer, ref uint pcchNameBufferSize);

		public PerfCounterHelper(string instanceName)
		{
			this.instanceName = instanceName;

			// load performance counters
			// http://msdn.microsoft.com/en-us/library/z00k3tk3(VS.80).aspx
			name2idMap = new Dictionary<string, string>();
			using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Perflib\009"))
			{
				var values = key.GetValue("Counter") as string[];
				// The Counter value alternates index and name, so entries are read in pairs; an
				// odd trailing entry is skipped, and a name that appears twice keeps its later
				// index.
				for (int i = 0; i + 1 < values.Length; i += 2)
				{
					string id = values[i];
					string name = values[i + 1];
					name2idMap[name] = id;
				}
			}
		}

		// helper method to access the localized performance counters using the English names.
		public System.Diagnostics.PerformanceCounter CreatePerfCounter(string englishCategoryName, string englishName)
		{
			string categoryName = Localize(englishCategoryName);
			string name = Localize(englishName);
			return new System.Diagnostics.PerformanceCounter(categoryName, name, this.instanceName, readOnly: true);
		}

		private string Localize(string englishName)
		{
			// Throws KeyNotFoundException when the English name is not in the table.
			uint id = uint.Parse(name2idMap[englishName]);
			var name = new StringBuilder(1000);
			// The size is given in characters, matching the Unicode import.
			uint nameBufferSize = (uint)name.Capacity;
			PdhLookupPerfNameByIndex(null, id, name, ref nameBufferSize);
			return name.ToString();
		}
	}
}
