/*
 * Parses quarter labels into the range from QuarterBeginUtc to QuarterEndUtc. The two forms are
 * "Q3 2024" or "Q324", where the separator is optional, and "2024-Q3" or "24 Q3", where the
 * separator is required. The regexes are tried in that order, and both accept only quarters 1 to
 * 4.
 */
using System;
using System.Text.RegularExpressions;

namespace DotNetUtils.DateRanges.Parsers;

[DateParserAtt]
public class QuarterParser : DateRangeParser
{
	protected override Regex[] Regex =>
		new[]
		{
			new Regex("^Q(?<quarter>[1-4])" + _matchSeperatorNonCapture + "?" + _matchYearAsVariable + "$", RegexOptions.IgnoreCase),
			new Regex("^" + _matchYearAsVariable + _matchSeperatorNonCapture + "Q(?<quarter>[1-4])$", RegexOptions.IgnoreCase)
		};

	public override TimeStampRange OnMatch(MatchCollection matchCollection, string originalString)
	{
		// Both regexes define three groups: the whole match, quarter and year.
		if (matchCollection[0].Groups.Count != 3) return null;

		var quarter = matchCollection[0].Groups["quarter"].Value.Trim().ToIntOrZero();
		var year    = DateUtils.AlignYear(matchCollection[0].Groups["year"].Value.Trim());

		return new TimeStampRange(originalString, DateUtils.QuarterBeginUtc(quarter, year), DateUtils.QuarterEndUtc(quarter, year));
	}
}
