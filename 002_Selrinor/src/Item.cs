/*
 * Holds one file or directory entry's metadata as plain settable properties; ToString returns
 * Name, so an Item displays as its name.
 */
using System;

namespace Selrinor
{
	public class Item
	{
		public override string ToString(){
			return Name;
		}

		public string ItemId { get; set; }
		public string ParentId { get; set; }
		public string Name { get; set; }
		public bool IsDirectory { get; set; }
		public UInt64 FileSize { get; set; }
		public System.DateTime UtcFileLastModified { get; set; }
		public System.DateTime UtcCreatedDate { get; set; }
		public string StorageClass { get; set; }
		public string Checksum { get; set; }

		public Item(){
		}
		
	}
}
