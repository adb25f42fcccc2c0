/*
 * Describes one exclude rule, made of a kind and a text. The rule is tested against a file's name,
 * or against its full path for the regex kind. It converts to and from a small dictionary with the
 * keys type and text.
 */
using System;
using System.Reflection;
using log4net;
using System.Text.RegularExpressions;

namespace Selrinor
{	
	public class BucketExclude
	{
		static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		public enum Type {FileNameIs = 1, FileNameContains = 2, FileNameStartsWith = 3, FileNameEndsWith = 4, PatchMatchesRegex = 5};
		
		/// <summary>
		/// Type 0 names no enum member, so a rule left at 0 reaches the default case and matches
		/// nothing.
		/// </summary>
		Type type = (Type)0;
		string text = null;
		
		public BucketExclude(Type theType, string theText) {
			type = theType;
			text = theText;
		}
		
		public BucketExclude(DictNode thePlist) {
			type = (Type)thePlist.IntegerNodeForKey("type").IntValue();
			// Text read from a dictionary is lowercased for every kind, including regex.
			text = thePlist.StringNodeForKey("text").StringValue().ToLower();
		}
		
		public Type ExcludeType {
			get {
				return type;
			}
		}
		
		public string Text {
			get {
				return text;
			}
		}
		
		/// <summary>
		/// The name kinds lowercase only the filename, so Contains, StartsWith and EndsWith match
		/// only when text is already lowercase. FileNameIs compares ignoring case instead.
		/// </summary>
		public bool MatchesFullPathAndFilename(string thePath, string theFilename) {
			FError error = null;
			switch (type) {
			case Type.FileNameIs:
				return theFilename.Equals(text, StringComparison.OrdinalIgnoreCase);
			case Type.FileNameContains:
				return theFilename.ToLower().Contains(text);
			case Type.FileNameStartsWith:
				return theFilename.ToLower().StartsWith(text);
			case Type.FileNameEndsWith:
				return theFilename.ToLower().EndsWith(text);
			case Type.PatchMatchesRegex: {
				// The regex is run on the path returned by Strings.GetWindowsPath. If that returns
				// null, the failure is logged and the given path is used instead.
				string windowsPath = Strings.GetWindowsPath(thePath, ref error);
				if (windowsPath == null) {
					log.Error("failed to get windows path for " + thePath + ": " + error.ToString());
					windowsPath = thePath;
				}
				bool match = false;
				try {
					// Matching ignores case and has a 30-second timeout. A bad pattern or a
					// timeout is logged and counts as no match.
					match = new Regex(text, RegexOptions.IgnoreCase, TimeSpan.FromSeconds(30)).Match(windowsPath).Success;
				}  catch (Exception ex) {
					log.Error("exclude regex error: " + ex.Message);
				}
				return match;
			}
			default:
				return false;
			}
		}

		public DictNode ToPlist() {
			DictNode plist = new DictNode();
			plist.Put("type", new IntegerNode((int)type));
			plist.Put("text", new StringNode(text));
			return plist;
		}
	}
}
