using log4net;
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;

namespace Utils
{
	public static class RegistryUtils
	{
		private static readonly ILog logger = LogManager.GetLogger(typeof(RegistryUtils));

		/// <summary>
		/// Copies registry value within the given registry hive.
		/// </summary>
		/// <param name="sourcePath">Source path.</param>
		/// <param name="destPath">Destination path.</param>
		/// <param name="registryHive">Registry root.</param>
		/// <returns>True on success, false otherwise.</returns>
		public static bool CopyValue(string sourcePath, string destPath, RegistryHive registryHive = RegistryHive.CurrentUser)
		{
			logger.Info($"CopyValue: started for {registryHive}: {sourcePath} -> {destPath}");
			try
			{
				// Last path segment is the value name, the rest the key, e.g. "Software\A\Name"
				// gives key "Software\A" and value "Name".
				string sourceRegistryPath = Path.GetDirectoryName(sourcePath);
				string sourceRegistryValue = Path.GetFileName(sourcePath);
				string destinationRegistryPath = Path.GetDirectoryName(destPath);
				string destinationRegistryValue = Path.GetFileName(destPath);

				// Source and destination both use the 32-bit registry view, so they resolve in the
				// same view; the source is opened read-only.
				using RegistryKey baseKey = RegistryKey.OpenBaseKey(registryHive, RegistryView.Registry32);
				using RegistryKey sourceKey = baseKey.OpenSubKey(sourceRegistryPath);
				if (sourceKey == null)
				{
					logger.Error("CopyValue: Missing source key");
					return false;
				}

				// An existing destination key is opened for writing; it is created only when
				// missing.
				using RegistryKey destinationKey = baseKey.OpenSubKey(destinationRegistryPath, RegistryKeyPermissionCheck.ReadWriteSubTree)
				                             ?? baseKey.CreateSubKey(destinationRegistryPath, RegistryKeyPermissionCheck.ReadWriteSubTree);
				if (destinationKey == null)
				{
					logger.Error("CopyValue: Cannot create destination key");
					return false;
				}

				// A missing value gives null here and is rejected before GetValueKind, which
				// throws for a missing value. Environment references are kept unexpanded.
				object sourceValue = sourceKey.GetValue(sourceRegistryValue, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
				if (sourceValue == null)
				{
					logger.Error("CopyValue: Missing source value");
					return false;
				}

				// The stored kind is passed through so the copy keeps the source type instead of
				// one inferred from the object.
				RegistryValueKind sourceValueKind = sourceKey.GetValueKind(sourceRegistryValue);
				destinationKey.SetValue(destinationRegistryValue, sourceValue, sourceValueKind);
				return true;
			}
			catch (Exception e)
			{
				logger.Error($"CopyValue: {e}");
				return false;
			}
		}

		/// <summary>
		/// Copy registry key from HKCU to HKCU.
		/// </summary>
		/// <param name="sourcePath">Source path.</param>
		/// <param name="destPath">Destination path.</param>
		/// <param name="ignoredValuesList">List of ignored values, delimited by ','.</param>
		/// <returns>True on success, false otherwise.</returns>
		public static bool CopyKey(string sourcePath, string destPath, string ignoredValuesList = null)
		{
			logger.Info("CopyKey: started for : " + sourcePath + " -> " + destPath);
			// Any failure, including one partway through the recursive copy, ends here and returns
			// false with earlier writes left in place.
			try
			{
				using RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32);
				using RegistryKey sourceKey = baseKey.OpenSubKey(sourcePath);
				if (sourceKey == null)
				{
					logger.Error("CopyKey: Missing source key");
					return false;
				}

				// The hive is always HKCU, unlike CopyValue.
				using RegistryKey destinationKey = baseKey.OpenSubKey(destPath, RegistryKeyPermissionCheck.ReadWriteSubTree) ??
				                             baseKey.CreateSubKey(destPath, RegistryKeyPermissionCheck.ReadWriteSubTree);
				if (destinationKey == null)
				{
					logger.Error("CopyKey: Cannot create destination key");
					return false;
				}

				// Use specified ignore key list by splitting by ','
				CopyKeyInternal(sourceKey, destinationKey,
					ignoredValuesList?.Split(',').Select(value => value.Trim()));
				return true;
			}
			catch (Exception e)
			{
				logger.Error($"CopyKey: {e}");
				return false;
			}
		}

		/// <summary>
		/// Copy internal implementation.
		/// </summary>
		/// <param name="sourceKey">Source key.</param>
		/// <param name="destinationKey">Destination key.</param>
		/// <param name="ignoredValues">Ignored values.</param>
		private static void CopyKeyInternal(RegistryKey sourceKey, RegistryKey destinationKey, System.Collections.Generic.IEnumerable<string> ignoredValues)
		{
			// Values go before subkeys; same-named destination values are overwritten, and
			// destination values the source lacks are kept.
			foreach (string valueName in sourceKey.GetValueNames())
			{
				// Ignored names apply at every depth and must match exactly after trimming, e.g.
				// "a, b" skips "a" and "b"; null skips nothing.
				if (ignoredValues != null && ignoredValues.Contains(valueName))
					continue;

				object objValue = sourceKey.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
				RegistryValueKind valKind = sourceKey.GetValueKind(valueName);
				destinationKey.SetValue(valueName, objValue, valKind);
			}

			foreach (string sourceSubKeyName in sourceKey.GetSubKeyNames())
			{
				using RegistryKey sourceSubKey = sourceKey.OpenSubKey(sourceSubKeyName);
				// CreateSubKey opens the subkey if it already exists, so rerunning merges into the
				// existing tree.
				using RegistryKey destSubKey = destinationKey.CreateSubKey(sourceSubKeyName, RegistryKeyPermissionCheck.ReadWriteSubTree);
				CopyKeyInternal(sourceSubKey, destSubKey, ignoredValues);
			}
		}
	}
}
