/*
 * Formats dates as ISO 8601 basic strings in UTC and parses date strings into DateTime, with parse
 * failures reported through FError.
 */
using System;
using System.Globalization;

namespace Selrinor
{
public class ISO8601Date
{
	public static string GetErrorDomain() {
		return "ISO8601DateErrorDomain";
	}
	
	public static string BasicDateStringFromDate(DateTime theDateTime) {
		// Converts to UTC first, so the eight digits are the UTC day, not the local day.
		return theDateTime.ToUniversalTime().ToString("yyyyMMdd", CultureInfo.InvariantCulture);
	}
	
	public static string BasicDateTimeStringFromDate(DateTime theDateTime) {
		// In .NET custom formats, 'T' and 'Z' are copied literally, giving a 16-character string.
		return theDateTime.ToUniversalTime().ToString("yyyyMMddTHHmmssZ", CultureInfo.InvariantCulture);
	}
	
	/// <summary>
	/// On failure theDateTime keeps its previous value, because the assignment never happens when
	/// Parse throws.
	/// </summary>
	public static bool DateFromString(string theString, ref DateTime theDateTime, ref FError error) {
		try
		{
			theDateTime = DateTime.Parse(theString, CultureInfo.InvariantCulture);
			return true;
		}
		catch (Exception e)
		{
			error = new FError(GetErrorDomain(), -1, "failed to parse date/time '" + theString + "': " + e.Message);
			return false;
		}
	}
}
}
