using System;

namespace Westwind.Tools
{
	/// <summary>
	/// Small string helpers used by the generator tools.
	/// </summary>
	public class wwUtils
	{
		/// <summary>
		/// Returns the text between the first Begin delimiter and the End delimiter that follows
		/// it, or "" when either is missing.
		/// </summary>
		public static string ExtractString(string Source, string Begin, string End)
		{
			int lnStart = Source.IndexOf(Begin);
			if (lnStart < 0)
				return "";
			lnStart += Begin.Length;

			int lnEnd = Source.IndexOf(End,lnStart);
			if (lnEnd < 0)
				return "";

			return Source.Substring(lnStart,lnEnd - lnStart);
		}
	}
}
