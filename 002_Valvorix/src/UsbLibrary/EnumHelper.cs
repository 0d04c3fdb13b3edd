using System;

namespace Valvorix.UsbLibrary
{
  /// <summary>
  /// Helper methods to convert enum values from and to their index or name.
  /// </summary>
	public static class EnumHelper<T>
	{
	  public static T FromIndex(int index)
	  {
		  // Index follows the order returned by Enum.GetValues; out of range throws.
		  var values = (T[])Enum.GetValues(typeof(T));
		  return values[index];
	  }

	  public static T Parse(String text)
	  {
		  return (T)Enum.Parse(typeof(T), text);
	  }

	  public static int ToIndex(T value)
	  {
		  // Returns -1 for a value not in the enum.
		  return Array.IndexOf(Enum.GetValues(typeof(T)), value);
	  }
	}
}
