using System.Collections.Generic;
using System.Drawing;
using Resources = Arq.Properties.Resources;

namespace Selrinor
{
	/// <summary>
	/// The sidebar's icons. MainForm puts their images into the tree's ImageList in the order of
	/// All, so Index is a node's image index.
	/// </summary>
	public class TreeViewIcon
	{
		public static readonly TreeViewIcon Dots = new TreeViewIcon(0, Resources.Dots);
		public static readonly TreeViewIcon CheckCircle = new TreeViewIcon(1, Resources.CheckCircle);
		public static readonly TreeViewIcon ExclamationCircle = new TreeViewIcon(2, Resources.ExclamationCircle);
		public static readonly TreeViewIcon ExclamationCircleOrange = new TreeViewIcon(3, Resources.ExclamationCircleOrange);
		public static readonly TreeViewIcon MinusCircle = new TreeViewIcon(4, Resources.MinusCircle);
		public static readonly TreeViewIcon PlayCircle = new TreeViewIcon(5, Resources.PlayCircle);
		public static readonly TreeViewIcon Folder = new TreeViewIcon(6, Resources.Folder);
		public static readonly TreeViewIcon Cloud = new TreeViewIcon(7, Resources.Cloud);
		public static readonly TreeViewIcon Drive = new TreeViewIcon(8, Resources.Drive);

		public static readonly List<TreeViewIcon> All = new List<TreeViewIcon> { Dots, CheckCircle, ExclamationCircle, ExclamationCircleOrange, MinusCircle, PlayCircle, Folder, Cloud, Drive };

		public int Index { get; private set; }
		public Image Image { get; private set; }

		private TreeViewIcon(int theIndex, Image theImage)
		{
			Index = theIndex;
			Image = theImage;
		}

		/// <summary>A folder or network share location shows a drive, every other provider a cloud.</summary>
		public static TreeViewIcon TreeViewIconForProviderType(string theProviderType)
		{
			return ProviderType.FOLDER.Equals(theProviderType) ? Drive : Cloud;
		}
	}
}
