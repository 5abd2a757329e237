/*
 * Writes registry keys to a .reg file in Registry Editor 5.00 format. The constructor creates or
 * overwrites the file and writes the header; each Export call appends a key with its values and
 * then every subkey, recursively; Dispose closes the file, so all exports must come before it.
 */
using System;
using System.Text;
using Microsoft.Win32;
using System.IO;

namespace Utils
{
	public class RegistryExporter : IDisposable
	{
		StreamWriter outFile;

		public RegistryExporter(string filename)
		{
			outFile = new StreamWriter(filename, false, System.Text.Encoding.UTF8);
			outFile.WriteLine("Windows Registry Editor Version 5.00");
			outFile.WriteLine();
		}

        public void ExportHKLM(string subKey)
        {
            using (RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(subKey))
            {
                ExportKey(regKey);
            }
        }

        public void ExportHKCU(string subKey)
        {
			using (RegistryKey regKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(subKey))
			{
				ExportKey(regKey);
			}
		}
		
		/// <summary>
		/// A key that could not be opened is skipped without writing anything.
		/// </summary>
		void ExportKey(RegistryKey key)
		{
			if (key == null)
				return;
			ExportValues(key);
			ExportSubKeys(key);
		}

		void ExportValues(RegistryKey key)
		{
			// The key's string form is its full path with the hive name, as a .reg section header
			// needs.
			outFile.WriteLine(string.Format("[{0}]", key.ToString()));
			foreach (string name in key.GetValueNames())
			{
				object val = key.GetValue(name);
                // Only string and 32-bit integer values are written; values of other kinds are
                // left out.
                if (val is string)
                {
                    outFile.WriteLine(string.Format("\"{0}\"=\"{1}\"", Escape(name), Escape(val.ToString())));
                }
                else if (val is int)
                {
                    // Eight upper-case hex digits, e.g. 255 becomes 000000FF.
                    string hexVal = ((int)val).ToString("X8");
                    outFile.WriteLine(string.Format("\"{0}\"=dword:{1}", Escape(name), hexVal));
                }
			}
			outFile.WriteLine();
		}

		private static string Escape(string value)
		{
			// Backslashes are doubled before quotes are escaped, so the backslash added before a
			// quote is not doubled again: a"b\c becomes a\"b\\c.
			value = value.Replace("\\", "\\\\").Replace("\"", "\\\"");
			return value;
		}

		void ExportSubKeys(RegistryKey key)
		{
			// Each subkey is written in full, depth first, before its next sibling.
			foreach (string keyname in key.GetSubKeyNames())
			{
				using (RegistryKey regKey = key.OpenSubKey(keyname))
				{
					ExportKey(regKey);
				}
			}
		}

		public void Dispose()
		{
			outFile.Close();
		}
	}
}
