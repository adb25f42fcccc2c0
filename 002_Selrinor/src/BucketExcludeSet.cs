/*
 * Holds a bucket's exclude rules and reports a match when any one rule matches. LoadFromPlist
 * reads either of two dictionary layouts. One is a Conditions array whose entries give MatchText,
 * MatchTypeId and ObjectTypeId, which become name rules or anchored path regexes. The other is the
 * excludes array of type and text that ToPlist writes. Loading appends to the current list rather
 * than replacing it.
 */
using System;
using System.Collections.Generic;

namespace Selrinor
{
	public class BucketExcludeSet
	{
		List<BucketExclude> bucketExcludes = new List<BucketExclude>();
		
		/// <summary>
		/// The setter stores the caller's list object itself; BucketIO uses this to install the
		/// rules it has read.
		/// </summary>
		public List<BucketExclude> BucketExcludes {
			get { return bucketExcludes; }
			set { bucketExcludes = value; }
		}
		
		/// <summary>
		/// Returns at the first rule that matches, so an empty set matches nothing.
		/// </summary>
		public bool MatchesFullPathAndFilename(string thePath, string theFilename) {
			foreach (BucketExclude exclude in bucketExcludes) {
				if (exclude.MatchesFullPathAndFilename(thePath, theFilename)) {
					return true;
				}
			}
			return false;
		}
		
		public DictNode ToPlist() {
			DictNode plist = new DictNode();
			ArrayNode excludesArray = new ArrayNode();
			plist.Put("excludes", excludesArray);
			foreach (BucketExclude exclude in bucketExcludes) {
				excludesArray.Add(exclude.ToPlist());
			}
			return plist;
		}
		
		public void LoadFromPlist(DictNode thePlist, string theLocalPath) {
			if (thePlist.ContainsKey("Conditions")) {
				ArrayNode conditions = (ArrayNode)thePlist.GetNodeForKey("Conditions");
				for (int i = 0; i < conditions.Size; i++) {
					DictNode exclude = (DictNode)conditions.GetPListNodeAtIndex(i);
					string matchText = exclude.StringNodeForKey("MatchText").StringValue();
					
					// Escape the parts that may need escaping.
					string regexStart = theLocalPath.Replace(@"\", @"\\");
					regexStart = regexStart.Replace("^", @"\^");
					regexStart = regexStart.Replace("$", @"\$");
					regexStart = regexStart.Replace(".", @"\.");
					regexStart = regexStart.Replace("*", @"\*");
					regexStart = regexStart.Replace("|", @"\|");
					regexStart = regexStart.Replace("+", @"\+");
					regexStart = regexStart.Replace("?", @"\?");
					regexStart = regexStart.Replace("{", @"\{");
					regexStart = regexStart.Replace("(", @"\(");
					regexStart = regexStart.Replace(")", @"\)");
					regexStart = regexStart.Replace("[", @"\[");
					
					// For both the local path and the match text, the backslash is escaped first
					// so the backslashes added by later replacements are not doubled. For example,
					// local path C:\Data and MatchText a.txt become C:\\Data and a\.txt.
					string fixedMatchText = matchText.Replace(@"\", @"\\");
					fixedMatchText = fixedMatchText.Replace("^", @"\^");
					fixedMatchText = fixedMatchText.Replace("$", @"\$");
					fixedMatchText = fixedMatchText.Replace(".", @"\.");
					fixedMatchText = fixedMatchText.Replace("*", @"\*");
					fixedMatchText = fixedMatchText.Replace("|", @"\|");
					fixedMatchText = fixedMatchText.Replace("+", @"\+");
					fixedMatchText = fixedMatchText.Replace("?", @"\?");
					fixedMatchText = fixedMatchText.Replace("{", @"\{");
					fixedMatchText = fixedMatchText.Replace("(", @"\(");
					fixedMatchText = fixedMatchText.Replace(")", @"\)");
					fixedMatchText = fixedMatchText.Replace("[", @"\[");
					
					string regex = null;
					int matchType = exclude.IntegerNodeForKey("MatchTypeId").IntValue();
					int objectType = exclude.IntegerNodeForKey("ObjectTypeId").IntValue();
				
					BucketExclude.Type type = (BucketExclude.Type)0;
					switch (matchType) {
					case 2:
						type = BucketExclude.Type.FileNameContains;
						regex = "^" + regexStart + ".*/[^/]*" + fixedMatchText + "[^/]*$";
						break;
					case 4:
						type = BucketExclude.Type.FileNameIs;
						regex = "^" + regexStart + ".*/" + fixedMatchText + "$";
						break;
					case 6:
						type = BucketExclude.Type.FileNameStartsWith;
						regex = "^" + regexStart + ".*/" + fixedMatchText + "[^/]*$";
						break;
					case 7:
						type = BucketExclude.Type.FileNameEndsWith;
						regex = "^" + regexStart + "/.*" + fixedMatchText + "$";
						break;
					}
					// ObjectTypeId 2 turns the built regex into a path rule; any other value keeps
					// the name rule with the MatchText, lowercased for contains, starts and ends
					// rules. An unlisted MatchTypeId leaves type 0 there.
					if (objectType == 2) {
						type = BucketExclude.Type.PatchMatchesRegex;
						matchText = regex;
					} else if (type == BucketExclude.Type.FileNameContains || type == BucketExclude.Type.FileNameStartsWith || type == BucketExclude.Type.FileNameEndsWith) {
						matchText = matchText.ToLower();
					}
					BucketExclude newExclude = new BucketExclude(type, matchText);
					bucketExcludes.Add(newExclude);
				}
			} else {
				// Without Conditions, the excludes key must be present. Each entry goes through
				// BucketExclude's dictionary constructor, which lowercases its text.
				ArrayNode excludes = (ArrayNode)thePlist.GetNodeForKey("excludes");
				for (int i = 0; i < excludes.Size; i++) {
					BucketExclude bucketExclude = new BucketExclude((DictNode)excludes.GetPListNodeAtIndex(i));
					bucketExcludes.Add(bucketExclude);
				}
			}
		}
	}
}
