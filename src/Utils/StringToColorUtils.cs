/*
 * Derives a colour from a string's hash: the hash bytes become hex digits in a "#AARRGGBB" string,
 * which WPF's ColorConverter parses into a Color and then wraps in a SolidColorBrush.
 */
using System.Windows.Media;

namespace Utils {
	public class StringToColorUtils {

		private static string StringToARGB(string source)
		{
			// A null source hashes to 0, which gives transparent black "#00000000".
			int hash = (source?.GetHashCode() ?? 0);

			string color = "#";
			// Shifting and masking take the bytes from high to low, so for example hash 0x12345678
			// gives "#12345678".
			color += ((hash >> 24) & 0xFF).ToString("X2");
			color += ((hash >> 16) & 0xFF).ToString("X2");
			color += ((hash >> 8) & 0xFF).ToString("X2");
			color += ((hash >> 0) & 0xFF).ToString("X2");

			return color;
		}

		public static string StringToRGB(string source)
		{
			int hash = (source?.GetHashCode() ?? 0);

			// Alpha is fixed at FF so the colour is always opaque, and the hash's top byte is
			// dropped.
			string color = "#FF";
			color += ((hash >> 16) & 0xFF).ToString("X2");
			color += ((hash >> 8) & 0xFF).ToString("X2");
			color += ((hash >> 0) & 0xFF).ToString("X2");

			return color;
		}

		private static Color StringToColor(string source, bool alpha = true)
		{
			if (!alpha)
			{
				string color = StringToRGB(source);
				return (Color)ColorConverter.ConvertFromString(color);
			}
			else
			{
				string color = StringToARGB(source);
				return (Color) ColorConverter.ConvertFromString(color);
			}
		}

		public static SolidColorBrush StringToBrush(string source, bool alpha = true) {
			return new SolidColorBrush(StringToColor(source, alpha));
		}
	}
}
