/*
 * Returns value cast to enum T when defined there; otherwise, or on any exception, the default.
 */
using System;

namespace BelsaTra.Types {
	public class EnumUtil<T> {
		public static T SafeCast(Object value, T defaultValue) {
			try {
				if (Enum.IsDefined(typeof(T), value)) {
					return (T)value;
				}
			}
			catch (Exception) { } // swallow 

			return defaultValue;
		}
	}
}
