/*
 * Formats and parses RFC 822-style date strings.
 */
using System;
using System.Globalization;

namespace Selrinor
{
public class RFC822
{
	public static string GetErrorDomain() {
		return "RFC822ErrorDomain";
	}
	
	public static string StringFromDate(DateTime theDateTime) {
		// Renders UTC time with invariant English day and month abbreviations and appends a
		// literal " GMT".
		return theDateTime.ToUniversalTime().ToString("ddd, dd MMM yyyy HH:mm:ss", CultureInfo.InvariantCulture) + " GMT";
	}
	
	/// <summary>
	/// Parsing is lenient and uses DateTime.Parse. On failure theDateTime is left unchanged.
	/// </summary>
	public static bool DateFromString(string theString, ref DateTime theDateTime, ref FError error) {
		try
		{
			theDateTime = DateTime.Parse(theString, CultureInfo.InvariantCulture);
			return true;
		}
		catch (Exception e)
		{
			error = new FError(GetErrorDomain(), -1, "failed to parse RFC822 date/time '" + theString + "': " + e.Message);
			return false;
		}
	}
}
}
