using System.Reflection;

namespace Utils
{
	public static class ObjectExtensionMethods
	{
		/// <summary>
		/// Only public members are searched and the name match is case-sensitive; a null object
		/// throws.
		/// </summary>
		public static bool HasMethod(this object objectToCheck, string methodName)
		{
			try
			{
				return objectToCheck.GetType().GetMethod(methodName) != null;
			}
			catch (AmbiguousMatchException)
			{
				// ambiguous means there is more than one result, 
				// which means: a method with that name does exist 
				return true;
			}
		}

		public static bool HasProperty(this object objectToCheck, string propertyName)
		{
			try
			{
				return objectToCheck.GetType().GetProperty(propertyName) != null;
			}
			catch (AmbiguousMatchException)
			{
				// ambiguous means there is more than one result, 
				// which means: a property with that name does exist 
				return true;
			}
		}
	}
}
