// Stand-in for the outside library System.Text.WildcardExpression (no package serves it):
// only what NgUrlsRecord calls. '*' matches any run of characters, '?' one character,
// and the pattern must match the whole text.
using System.Text.RegularExpressions;

namespace System.Text.WildcardExpression
{
	public class Wildcard : Regex
	{
		public Wildcard(string pattern, RegexOptions options)
			: base("^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", options | RegexOptions.Singleline)
		{
		}
	}
}
