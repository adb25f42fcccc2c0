/*
 * Identifies a stored pack by its pack set name and the hex SHA1 of its bytes. PackBuilder
 * compares these ids to decide whether to delete a source pack.
 */
using System;

namespace Selrinor
{
	public class PackId
	{
		string packSetName;
		string packSHA1;
		
		public PackId(string thePackSetName, string thePackSHA1)
		{
			this.packSetName = thePackSetName;
			this.packSHA1 = thePackSHA1;
		}
		
		public string PackSetName {
			get {
				return packSetName;
			}
		}
		
		public string PackSHA1 {
			get {
				return packSHA1;
			}
		}
		
		public override string ToString ()
		{
			return "<PackId: packset=" + PackSetName + ",packSHA1=" + packSHA1 + ">";
		}
		
		public override bool Equals(object obj)
		{
			PackId that = obj as PackId;
			if (that == null) {
				return false;
			}
			return that.PackSetName.Equals(this.packSetName) && that.PackSHA1.Equals(this.PackSHA1);
		}
		
		/// <summary>
		/// Hashes on the SHA1 alone, which stays consistent with Equals because equal ids always
		/// share it.
		/// </summary>
		public override int GetHashCode()
		{
			return packSHA1.GetHashCode();
		}
	}
}
