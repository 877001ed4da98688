/*
 * Loads URL rules once, when NgUrlsDatabase is first used, and answers whether a URL matches any
 * rule. Each line becomes an NgUrlsRecord. A record takes one part of the URL through NgUrlsValue
 * and tests it with a case-insensitive substring, prefix, suffix, equality, wildcard or regex
 * check.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.WildcardExpression;

namespace Ixrodor
{
	public static class NgUrlsDatabase
	{
		private static readonly NgUrlsRecord[] records;

		static NgUrlsDatabase()
		{
			List<NgUrlsRecord> list = new List<NgUrlsRecord>();
			try {
				string filePath = "NGUrls.txt";
				// NGUrls.Default.txt is read only when NGUrls.txt does not exist.
				if (!File.Exists(filePath)) {
					filePath = "NGUrls.Default.txt";
				}
				using (StreamReader sr = new StreamReader(filePath, Encoding.UTF8)) {
					string line;
					while ((line = sr.ReadLine()) != null) {
						if (line.Length == 0) {
							continue;
						}
						if (line[0] == '#') {
							continue;
						}
						// Text after "///" is dropped. "Hc host /// note" becomes "Hc host". The
						// blank and '#' checks are repeated after trimming because only then can
						// such lines be seen.
						int commentPos = line.IndexOf("///");
						if (commentPos >= 0) {
							line = line.Substring(0, commentPos);
						}
						line = line.Trim(' ', '\t');
						if (line.Length == 0) {
							continue;
						}
						if (line[0] == '#') {
							continue;
						}

						try {
							NgUrlsRecord r = NgUrlsRecord.ParseLine(line);
							list.Add(r);
						} catch (FormatException) {
						} catch (ArgumentException) {
						}
					}
				}
			} catch {
			}
			// records is never null. If loading fails from the start, it is empty and nothing
			// matches.
			records = list.ToArray();
		}

		public static int RecordCount { get { return records.Length; } }

		public static bool IsMatch(Uri url)
		{
			NgUrlsValue value = new NgUrlsValue(url);
			// Records are tried in file order, and the first match returns true.
			for (int i = 0; i < records.Length; i++) {
				if (records[i].IsMatch(value)) {
					return true;
				}
			}
			return false;
		}
		public static bool IsMatch(string url, bool resultForIlligalFormat = true)
		{
			Uri u;
			if (Uri.TryCreate(url, UriKind.Absolute, out u)) {
				return IsMatch(u);
			}
			// A string that is not an absolute URI returns this flag. It defaults to true, so such
			// a string counts as a match unless the caller says otherwise.
			return resultForIlligalFormat;
		}
	}

	class NgUrlsRecord
	{
		private readonly NgUrlsPart part;
		private readonly MatchType type;
		private readonly string literal;
		private readonly Wildcard wildcard;
		private readonly Regex regexpression;

		public static NgUrlsRecord ParseLine(string line)
		{
			// A line must be one part letter, one type letter, whitespace and a body. "Fe .gif"
			// gives part File, type Ends and body ".gif". Any other line, such as "example.com" or
			// lowercase "hc x", becomes a literal searched in the whole URL.
			Match m = re.Match(line);
			if (m.Success) {
				NgUrlsPart part = NgUrlsPart.Whole;
				switch (m.Groups["part"].Value) {
					case "W":
						part = NgUrlsPart.Whole;
						break;
					case "H":
						part = NgUrlsPart.Host;
						break;
					case "N":
						part = NgUrlsPart.Port;
						break;
					case "S":
						part = NgUrlsPart.Sock;
						break;
					case "P":
						part = NgUrlsPart.Path;
						break;
					case "F":
						part = NgUrlsPart.File;
						break;
					case "D":
						part = NgUrlsPart.Dir;
						break;
				}
				MatchType type = MatchType.Contains;
				switch (m.Groups["type"].Value) {
					case "c":
						type = MatchType.Contains;
						break;
					case "s":
						type = MatchType.Starts;
						break;
					case "e":
						type = MatchType.Ends;
						break;
					case "q":
						type = MatchType.Equals;
						break;
					case "w":
						type = MatchType.Wildcard;
						break;
					case "r":
						type = MatchType.RegularExp;
						break;
				}
				string text = m.Groups["body"].Value;
				return new NgUrlsRecord(part, type, text);
			} else {
				// デフォルトは部分一致
				return new NgUrlsRecord(NgUrlsPart.Whole, MatchType.Contains, line);
			}
		}
		internal NgUrlsRecord(NgUrlsPart part, MatchType type, string text)
		{
			this.part = part;
			this.type = type;
			// Only the field for the chosen type is set. IsMatch reads only that field.
			switch (this.type) {
				case MatchType.Contains:
				case MatchType.Starts:
				case MatchType.Ends:
				case MatchType.Equals:
					literal = text;
					break;
				case MatchType.Wildcard:
					wildcard = new Wildcard(text, RegexOptions.IgnoreCase);
					break;
				case MatchType.RegularExp:
					regexpression = new Regex(text, RegexOptions.ExplicitCapture | RegexOptions.IgnoreCase);
					break;
			}
		}

		/// <summary>
		/// Letters are matched case-sensitively, so "we x" does not qualify and falls back to the
		/// default rule.
		/// </summary>
		private static Regex re
			= new Regex(@"^(?<part>[WHNSPFD])(?<type>[cseqwr])\s+(?<body>.+)$",
						RegexOptions.ExplicitCapture | RegexOptions.Compiled);

		public bool IsMatch(NgUrlsValue value)
		{
			string str = value.GetPart(part);
			// Every type ignores case. The literal types compare ordinally, and the wildcard and
			// regex are built with IgnoreCase.
			switch (type) {
				case MatchType.Contains:
					return str.IndexOf(literal, StringComparison.OrdinalIgnoreCase) >= 0;
				case MatchType.Starts:
					return str.StartsWith(literal, StringComparison.OrdinalIgnoreCase);
				case MatchType.Ends:
					return str.EndsWith(literal, StringComparison.OrdinalIgnoreCase);
				case MatchType.Equals:
					return str.Equals(literal, StringComparison.OrdinalIgnoreCase);
				case MatchType.Wildcard:
					return wildcard.IsMatch(str);
				case MatchType.RegularExp:
					return regexpression.IsMatch(str);
				default:
					throw new InvalidOperationException();
			}
		}

	}
}
