/*
 * Static helpers shared across the app: product path setup, per-user and machine-wide data
 * folders, reading drag-and-drop payloads, lenient value conversion, recursive folder copying,
 * registry probes for the default browser and the proxy setting, rect scaling and Unix time
 * conversion. ReadProductInitializationData fills AppDataFolder and ConfigRootFolder from an
 * optional ProductPaths.ini beside the executable. Every folder getter that passes isTormeraFolder
 * to GetSpecialFolder builds on AppDataFolder, so that method must run first. Getters that take a
 * subpath create it on demand; if creation fails, they log the error and return the parent folder
 * instead.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Reflection;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.InteropServices;
using System.Globalization;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Threading;

namespace BelsaTra.Utils
{
    public class GenUtils
    {
        /// <summary>
        /// Fixed generation string; it feeds the default folder and registry names built in
        /// ReadProductInitializationData and the IsTrunk comparison.
        /// </summary>
        public static string TormeraAppGeneration
        {
            get;
        } = "2022";

        // Set to 'true' if this flavor of tormera should try to import data from an older version.
        public static bool ImportFromOlderTormera
        {
            get;
            // Only ReadProductInitializationData changes this, and only when the ini file contains
            // the ImportFromOlderTormera key.
            private set;
        }  = false;

        

        /// <summary>
        /// Result of GetDefaultBrowser: none when the registry value is missing, empty or
        /// unreadable; unknown when it names none of the listed browsers.
        /// </summary>
        private enum browsers
        {
            none,
            InternetExplorer,
            Firefox,
            Chrome,
            Opera,
            unknown
        }

        /// <summary>
        /// Custom clipboard format names used as keys in drag data objects; the GetDrag readers
        /// below look up payloads by these exact strings, so senders and readers must share the
        /// same constant.
        /// </summary>
        public const string STR_MOP_FILE_DROP = "{DD1A23AC-52C5-4C01-9F75-AB8FC636B769}";
        public const string STR_DRAG_SOURCE = "{D40E0891-C894-4482-9DF3-BB91660BAA4E}";
        public const string STR_MOP_CACHE_FILE_DROP = "{987750AE-5B9F-40BA-8130-7AB33B2B27ED}";
        public const string STR_MOP_PLAYLIST_DROP = "{A1536001-BE31-4b5b-BB65-13C629362BBC}";
        public const string STR_SEARCH_LINK_DROP = "{C81CDA3A-1D5C-11E0-96B0-577ADFD72085}";

        public const string tormera_company_name = "BelsaTra";

        /// <summary>
        /// Path.GetExtension yields only the last extension, so "a.tar.gz" gives "gz"; a path
        /// without an extension gives an empty string.
        /// </summary>
        public static string FileExtensionWithoutDot(string filePath)
        {
            string ext = System.IO.Path.GetExtension(filePath);
            if (!String.IsNullOrEmpty(ext))
                return ext.Replace(".", string.Empty);

            return string.Empty;
        }

        public static string GetAppDir()
        {
            return System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        public static string GetAppPath()
        {
            return Assembly.GetEntryAssembly().Location;
        }

        /// <summary>
        /// Sizes the buffer from stream.Length, so the stream must support Length, and closes the
        /// stream before returning; very large files throw here, and FileToBytes turns that into
        /// false.
        /// </summary>
        private static void ReadStreamBytes(System.IO.Stream stream,
        out byte[] bytes,
        out long size)
        {
            long bytesLong = stream.Length;
            byte[] result = new byte[bytesLong];
            stream.Read(result, 0, Convert.ToInt32(bytesLong));
            stream.Close();

            // assign the out-vars
            bytes = result;
            size = bytesLong;
        }

        /// <summary>
        /// Opens the file read-only with FileShare.Read, so the open fails while another process
        /// holds write access; any failure is logged at Debug level and reported as false, with
        /// bytes null and size 0.
        /// </summary>
        public static bool FileToBytes(string path, out byte[] bytes, out long size)
        {
            try
            {
                using FileStream stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                ReadStreamBytes(stream, out bytes, out size);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance().WriteLog(LogLevels.Debug, ex.Message);
                bytes = null;
                size = 0;
                return false;
            }
        }

        /// <summary>
        /// Null, non-IConvertible input and failed conversions all give 0; the invariant culture
        /// means the string "1.5" parses as 1.5 on any system locale.
        /// </summary>
        public static double ObjectToDouble(object o)
        {
            double val = 0;

            try
            {
                System.IConvertible value = o as System.IConvertible;
                if (value != null)
                {
                    val = System.Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            catch (Exception)
            {
            }

            return val;
        }

        /// <summary>
        /// Convert.ToInt32 rounds fractional values to the nearest even integer, so 2.5 gives 2 and
        /// 3.5 gives 4; unparsable strings and values outside the int range give 0.
        /// </summary>
        public static int ObjectToInt(object o)
        {
            int val = 0;

            try
            {
                System.IConvertible value = o as System.IConvertible;
                if (value != null)
                {
                    val = System.Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            catch (Exception)
            {
            }

            return val;

        }

        /// <summary>
        /// Strings must read "true" or "false" in any case; the string "1" throws a FormatException
        /// and so gives false, while a numeric 1 gives true because any nonzero number converts to
        /// true.
        /// </summary>
        public static bool ObjectToBool(object o)
        {
            bool val = false;

            try
            {
                System.IConvertible value = o as System.IConvertible;
                if (value != null)
                {
                    val = System.Convert.ToBoolean(value, System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            catch (Exception)
            {
            }

            return val;

        }

        /// <summary>
        /// Returns the digest as 32 lowercase hex characters, two per byte via the "x2" format.
        /// </summary>
        public static string CalculateMD5Hash(string input)
        {
            // step 1, calculate MD5 hash from input
            MD5 md5 = MD5.Create();
            // ASCII encoding turns every non-ASCII character into '?', so inputs that differ only
            // in such characters hash the same.
            byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
            byte[] hash = md5.ComputeHash(inputBytes);

            // step 2, convert byte array to hex string
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString("x2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns null when the format is absent or its payload is not a string array.
        /// </summary>
        public static string[] GetDragMOPFilePaths(IDataObject dataObject)
        {
            if (dataObject.GetDataPresent(GenUtils.STR_MOP_FILE_DROP))
                return dataObject.GetData(GenUtils.STR_MOP_FILE_DROP) as string[];
            return null;
        }

        /// <summary>
        /// Unlike the array readers, this casts directly, so a payload of another type throws
        /// InvalidCastException; an absent format gives default(T).
        /// </summary>
        public static T GetDragSource<T>(IDataObject dataObject)
        {
            if (dataObject.GetDataPresent(GenUtils.STR_DRAG_SOURCE))
                return (T)dataObject.GetData(GenUtils.STR_DRAG_SOURCE);
            return default(T);
        }

        public static string[] getDragMOPCachedFiles(IDataObject dataObject)
        {
            if (dataObject.GetDataPresent(GenUtils.STR_MOP_CACHE_FILE_DROP))
                return dataObject.GetData(GenUtils.STR_MOP_CACHE_FILE_DROP) as string[];
            return null;
        }

        public static string[] getDragMOPPlaylists(IDataObject dataObject)
        {
            if (dataObject.GetDataPresent(GenUtils.STR_MOP_PLAYLIST_DROP))
                return dataObject.GetData(GenUtils.STR_MOP_PLAYLIST_DROP) as string[];
            return null;
        }

        /// <summary>
        /// Reads the standard Windows file-drop format, which carries full paths of files dragged
        /// from outside the app.
        /// </summary>
        public static string[] GetDragFilePaths(IDataObject dataObject)
        {
            if (dataObject.GetDataPresent(DataFormats.FileDrop))
                return dataObject.GetData(DataFormats.FileDrop) as string[];
            return null;
        }

        public static System.IO.MemoryStream GetDragSearchLinks(IDataObject dataObject)
        {
            if (dataObject.GetDataPresent(GenUtils.STR_SEARCH_LINK_DROP))
                return dataObject.GetData(GenUtils.STR_SEARCH_LINK_DROP) as System.IO.MemoryStream;
            return null;
        }

        /// <summary>
        /// True when at least one tablet device reports the Touch type; pen-only tablets give
        /// false.
        /// </summary>
        public static bool IsTouchDevice()
        {
            foreach (TabletDevice t in Tablet.TabletDevices)
            {
                if (t.Type == TabletDeviceType.Touch)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Inverse of ZoomRect for the same arguments: with zoom 2, Rect(20,40,60,80) becomes
        /// (10,20,30,40) when the flag is true, and (10,20,60,80) when only the position is scaled.
        /// </summary>
        public static Rect UnzoomRect(Rect r, double zoom, bool bAlsoMoveRect)
        {
            // keep in sync with ZoomRect
            Rect rect = r;
            rect.X /= zoom;
            rect.Y /= zoom;

            if (bAlsoMoveRect)
            {
                rect.Width /= zoom;
                rect.Height /= zoom;
            }
            return rect;
        }

        /// <summary>
        /// Position is always scaled, and size only when the flag is true: with zoom 2,
        /// Rect(10,20,30,40) becomes (20,40,60,80) with the flag and (20,40,30,40) without.
        /// </summary>
        public static Rect ZoomRect(Rect r, double zoom, bool bAlsoMoveRect)
        {
            // keep in sync with UnzoomRect
            Rect rect = r;
            rect.X *= zoom;
            rect.Y *= zoom;

            if (bAlsoMoveRect)
            {
                rect.Width *= zoom;
                rect.Height *= zoom;
            }
            return rect;
        }

        /// <summary>
        /// Invalid file name characters include the path separators, so on Windows "a/b:c" becomes
        /// "a_b_c"; the string is modified through the ref parameter.
        /// </summary>
        public static void FileNameMakeSystemCompliant(ref string fileName, char replacement='_')
        {
            // replace invalid chars
            foreach (char c in System.IO.Path.GetInvalidFileNameChars())
            {
                fileName = fileName.Replace(c, replacement);
            }
        }

        public static string ExtractAndFixExtensionFromUrl(string url)
        {
            string fileExtension = System.IO.Path.GetExtension(url);

            // some extensions have parameters appended (e.g. foo.mp3?bar)
            // remove everything past first non-char/num
            if (!String.IsNullOrEmpty(fileExtension))
            {
                // Starts at 1 to skip the leading dot, which stays in the result.
                for (int charIndex = 1; charIndex < fileExtension.Length; charIndex++)
                {
                    if (!Char.IsLetterOrDigit(fileExtension[charIndex]))
                    {
                        fileExtension = fileExtension.Substring(0, charIndex);
                        break;
                    }
                }
            }

            return fileExtension;
        }

        /// <summary>
        /// Reads the command registered to open http links.
        /// </summary>
        private static browsers GetDefaultBrowser()
        {
            try
            {
                // get default browser
                string reg_val = Microsoft.Win32.Registry.GetValue(@"HKEY_CLASSES_ROOT\http\shell\open\command", null, null) as string;
                if (String.IsNullOrEmpty(reg_val))
                    return browsers.none;
                // Lowercased so the matches ignore case. The checks run in order, so a command
                // naming several browsers maps to the first match; Opera matches on the bare word
                // rather than an exe name.
                reg_val = reg_val.ToLower();

                if (reg_val.IndexOf("iexplore.exe") >= 0)
                    return browsers.InternetExplorer;
                else if (reg_val.IndexOf("firefox.exe") >= 0)
                    return browsers.Firefox;
                else if (reg_val.IndexOf("chrome.exe") >= 0)
                    return browsers.Chrome;
                else if (reg_val.IndexOf("opera") >= 0)
                    return browsers.Opera;
                else
                    return browsers.unknown;
            }
            catch (Exception)
            {
                return browsers.none;
            }
        }

        public static bool IsDefaultBrowserIE()
        {
            return (GetDefaultBrowser()== browsers.InternetExplorer);
        }

        /// <summary>
        /// A missing ProxyEnable value comes back as null, which ObjectToInt turns into 0, so it
        /// reports false; any nonzero value means enabled.
        /// </summary>
        public static bool IsIEProxyEnabled()
        {
            try
            {
                var val = ObjectToInt(Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Internet Settings", "ProxyEnable", null));
                return (val != 0);
            }
            catch (Exception)
            {
            }

            return false;
        }

        public static bool IsTrunk
        {
            // Compares against a literal, so with the generation fixed at "2022" this is false.
            get { return TormeraAppGeneration == "2099"; }
        }

        public static string RSRegistryBaseFolder
        {
            get { return @"Software\BelsaTra"; }
        }


        public static string ConfigRootFolder { get; private set; }

        public static string AppDataFolder { get; private set; }

        /// <summary>
        /// Lines in the ini file look like "Key=Value"; keys and values are trimmed, and a later
        /// duplicate key overwrites an earlier one. Each of the three settings falls back to a
        /// default when its key is absent.
        /// </summary>
        public static void ReadProductInitializationData()
        {
            var productPaths = new Dictionary<string, string>();

            // read optional ini file:
            string path = GetAppDir()+ "\\ProductPaths.ini";
            if (System.IO.File.Exists(path))
            {
                using var reader = new System.IO.StreamReader(path);
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Only lines with exactly one '=' count: "a=b=c", blank lines and lines
                    // without '=' are skipped.
                    string[] key_value = line.Split('=');
                    if(key_value.Length ==2)
                    {
                        productPaths[key_value[0].Trim()] = key_value[1].Trim();
                    }
                }
            }

            // determine app data folder
            {
                string value;
                // The default gives the relative folder "Tormera\Tormera 2022", which
                // GetSpecialFolder later joins under a system folder.
                if (!productPaths.TryGetValue("AppDataFolderName", out value))
                    value = "Tormera\\Tormera " + TormeraAppGeneration;

                AppDataFolder = value;
            }

            // determine config root folder
            {
                string value;
                // The default gives "Tormera_2022".
                if(!productPaths.TryGetValue("RegistryKeyName", out value))
                    value = "Tormera_" + TormeraAppGeneration;

                ConfigRootFolder = value;
            }

            {
                string value;
                if (productPaths.TryGetValue("ImportFromOlderTormera", out value))
                {
                    // Matching is exact and case-sensitive, so "True" or "yes" set the flag to
                    // false.
                    ImportFromOlderTormera = (value=="true");
                }
            }
        }

        public static string GetCommonAppDataFolder()
        {
            return GenUtils.GetSpecialFolder(Environment.SpecialFolder.CommonApplicationData, true);
        }

        /// <summary>
        /// CreateDirectory also builds missing parents and does nothing if the folder exists; the
        /// fallback folder returned on failure is not itself created.
        /// </summary>
        public static string GetCommonAppDataFolder(string relativePath)
        {
            // return folder and create on demand
            string dataFolder = System.IO.Path.Combine(GetCommonAppDataFolder(), relativePath);
            try
            {
                System.IO.Directory.CreateDirectory(dataFolder);
                return dataFolder;
            }
            catch (Exception ex)
            {
                Logger.Instance().WriteLog(LogLevels.Error, "Cannot create common app data folder for '" + relativePath + "': " + ex.Message);
            }

            // fallback to parent folder
            return GetCommonAppDataFolder();
        }

        public static string GetLocalAppDataFolder()
        {
            return GenUtils.GetSpecialFolder(Environment.SpecialFolder.LocalApplicationData, true);
        }

        public static string GetLocalAppDataFolder(string relativePath)
        {
            // return folder and create on demand
            string dataFolder = System.IO.Path.Combine(GetLocalAppDataFolder(), relativePath);
            try
            {
                System.IO.Directory.CreateDirectory(dataFolder);
                return dataFolder;
            }
            catch (Exception ex)
            {
                Logger.Instance().WriteLog(LogLevels.Error, "Cannot create local app data folder for '" + relativePath + "': " + ex.Message);
            }

            // fallback to parent folder
            return GetLocalAppDataFolder();
        }

        /// <summary>
        /// Only builds the path; unlike the overload below, it does not create the folder.
        /// </summary>
        public static string GetLogFolder()
        {
            return System.IO.Path.Combine(GetLocalAppDataFolder(), "Log");
        }

        /// <summary>
        /// On failure, returns the plain Log folder, which may not exist yet.
        /// </summary>
        public static string GetLogFolder(string subfolderName)
        {
            // return folder and create on demand
            string dataFolder = System.IO.Path.Combine(GetLogFolder(), subfolderName);
            try
            {
                System.IO.Directory.CreateDirectory(dataFolder);
                return dataFolder;
            }
            catch (Exception ex)
            {
                Logger.Instance().WriteLog(LogLevels.Error, "Cannot create log folder for '"+ subfolderName + "': " + ex.Message);
            }

            // fallback to parent folder
            return GetLogFolder();
        }

        /// <summary>
        /// An empty extension leaves the folder unchanged, because Path.Combine with an empty
        /// second part returns the first. With isTormeraFolder, AppDataFolder must already be set
        /// by ReadProductInitializationData.
        /// </summary>
        public static string GetSpecialFolder(Environment.SpecialFolder rootType, bool isTormeraFolder=false, string extension="")
        {
            // base path
            string folder = Environment.GetFolderPath(rootType);

            if(isTormeraFolder)
                folder = System.IO.Path.Combine(folder, AppDataFolder);

            // join with the extension
            return System.IO.Path.Combine(folder, extension);
        }

        public static string GetWebView2UserDataFolder()
        {
            //the same as Local folder
            return GetLocalAppDataFolder();
        }

        private static string _webView2Language="en";
        public static string WebView2Language
        {
            set
            {
                // "zh" alone is mapped to "zh-CN" before the culture is built; other values pass
                // through unchanged.
                var tmpLang = value != "zh" ? value : "zh-CN";
                // Stores only the two-letter code, so "en-US" is kept as "en"; an unknown name
                // throws CultureNotFoundException and leaves the previous value in place.
                _webView2Language = CultureInfo.CreateSpecificCulture(tmpLang).TwoLetterISOLanguageName;
            }
            get
            {
                return _webView2Language;
            }
        }

        /// <summary>
        /// Copies the whole tree under source into destination. TargetPath strips the source prefix
        /// and its separator: with source "C:\src", "C:\src\a\b.txt" maps to destination\a\b.txt. A
        /// cancel request makes the method return false and leaves a partial copy.
        /// </summary>
        public static bool XCopy(string source, string destination, CancellationToken? ct=default(CancellationToken?))
        {
            // The path below the source is put under the destination.
            string TargetPath(string path) => Path.Combine(destination, path.Substring(source.Length).TrimStart('\\', '/'));

            try
            {
                // create destination directory
                Directory.CreateDirectory(destination);

                // create sub directories
                foreach (var dir in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
                {
                    if (ct?.IsCancellationRequested == true)
                        return false;

                    // Every directory is created before any file is copied, so each copy has its
                    // target folder; empty source folders are recreated as well.
                    Directory.CreateDirectory(TargetPath(dir));
                }

                // files:
                bool success = true;
                foreach (string fileName in Directory.GetFiles(source, "*.*", SearchOption.AllDirectories))
                {
                    if (ct?.IsCancellationRequested == true)
                        return false;

                    try
                    {
                        // Existing target files are overwritten.
                        File.Copy(fileName, TargetPath(fileName), true);
                    }
                    catch (Exception)
                    {
                        // A failed file does not stop the loop; the rest are still copied, and the
                        // result becomes false.
                        success = false;
                    }
                }

                return success;
            }
            catch (Exception)
            {
                // Failures outside the per-file copies, such as a missing source or an uncreatable
                // destination, give false.
                return false;
            }
        }

        public static DateTime UnixTimeToDateTime(long seconds)
        {
            // No time zone conversion is done: the result has Kind Unspecified and represents
            // whatever zone the seconds were counted in; 86400 gives exactly one day after the
            // epoch.
            return new DateTime(1970, 1, 1, 0, 0, 0).AddSeconds(seconds);
        }

        public static long DateTimeToUnixTime(DateTime dateTime)
        {
            var ts = dateTime - new DateTime(1970, 1, 1, 0, 0, 0);
            // The cast truncates toward zero, so 1.9 seconds gives 1; dates before the epoch give
            // negative values.
            return (long)ts.TotalSeconds;
        }
    }
}
