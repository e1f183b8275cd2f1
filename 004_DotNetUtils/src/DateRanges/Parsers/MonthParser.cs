/*
 * Parses "M", an optional separator, a month token matching DateUtils.MonthsRegEx, another
 * optional separator and a year. The result runs from MonthBeginUtc to MonthEndUtc for that month.
 * Matching ignores case.
 */
using System;
using System.Text.RegularExpressions;

namespace DotNetUtils.DateRanges.Parsers;

[DateParserAtt]
public class MonthParser : DateRangeParser
{
	protected override Regex[] Regex =>
		new[] { new Regex("^M" + _matchSeperatorNonCapture + $"?(?<month>{DateUtils.MonthsRegEx})" + _matchSeperatorNonCapture + "?" + _matchYearAsVariable + "$", RegexOptions.IgnoreCase) };

	public override TimeStampRange OnMatch(MatchCollection matchCollection, string originalString)
	{
		// Three groups: the whole match, month and year.
		if (matchCollection[0].Groups.Count != 3) return null;

		var year  = DateUtils.AlignYear(matchCollection[0].Groups["year"].Value.Trim());
		// ParseMonth converts the matched token into the value that MonthBeginUtc and MonthEndUtc
		// expect.
		var month = matchCollection[0].Groups["month"].Value.Trim().ParseMonth();

		return new TimeStampRange(originalString, DateUtils.MonthBeginUtc(month, year), DateUtils.MonthEndUtc(month, year));
	}
}
