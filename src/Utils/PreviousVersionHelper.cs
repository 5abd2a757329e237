/*
 * Reports whether any product install is recorded in the local machine registry, one key per year.
 */
namespace Utils
{
	public class PreviousVersionHelper
	{
		private static bool IsTherePreviousTormeraVersionInstalled(string year)
		{
			using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(string.Format(@"Software\BelsaTra\Tormera_{0}", year)))
				return null != key;
		}

        public static bool IsThere_Any_TormeraVersionInstalled()
        {
            // Probes years 2013 through 2021 and stops at the first key found.
            for (int year = 2013; year < 2022; year++)
                if (IsTherePreviousTormeraVersionInstalled(year.ToString()))
                    return true;

            return false;
        
        }
    }
}
