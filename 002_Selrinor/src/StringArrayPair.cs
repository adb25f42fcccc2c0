/*
 * Pairs one string with a list of strings, both fixed at construction; the list is stored and
 * returned as the same reference.
 */
using System.Collections.Generic;
namespace Selrinor
{
	/// <summary>
	/// For list target contents
	/// </summary>
	public class StringArrayPair
	{
		private string left;
		private List<string> right;

		public StringArrayPair(string theLeft, List<string> theRight) {
			this.left = theLeft;
			this.right = theRight;
		}

		public string Left {
			get {
				return this.left;
			}
		}

		public List<string> Right {
			get {
				return this.right;
			}
		}
	}
}
