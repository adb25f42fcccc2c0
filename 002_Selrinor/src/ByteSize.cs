/*
 * Formats a byte count in decimal units: GB with three decimals, whole MB, KB with one decimal, or
 * bytes.
 */
namespace Selrinor
{
	public class ByteSize
	{
		public static string GetDescriptionForSize(ulong value)
		{
			if(value > 1000000000){
				double gb = value / 1000000000.0;
				return gb.ToString("F3") + " GB";
			}
			if(value > 1000000){
				// Integer division truncates, so 1,999,999 gives "1 MB".
				return (value / 1000000).ToString() + " MB";
			}
			if(value > 1000){
				return (value / 1000.0).ToString("F1") + " KB";
			}
			if(value > 0){
				return value.ToString() + " byte" + (value == 1 ? "" : "s");
			}
			return "0";
		}
	}
}
