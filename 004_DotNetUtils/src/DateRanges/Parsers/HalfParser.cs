/*
 * Parses half-year labels such as "H1 2024", "h2-24" or "H124" into the range from HalfBeginUtc to
 * HalfEndUtc. The regex allows only half 1 or 2 and needs a two- or four-digit year.
 */
using System;
using System.Text.RegularExpressions;

namespace DotNetUtils.DateRanges.Parsers;

[DateParserAtt]
public class HalfParser : DateRangeParser
{
	protected override Regex[] Regex =>
		new[] { new Regex("^H(?<half>[1-2])" + _matchSeperatorNonCapture + "?" + _matchYearAsVariable + "$", RegexOptions.IgnoreCase) };

	public override TimeStampRange OnMatch(MatchCollection matchCollection, string originalString)
	{
		// Group 0 is the whole match, and the named groups half and year make three.
		if (matchCollection[0].Groups.Count != 3) return null;

		var year = DateUtils.AlignYear(matchCollection[0].Groups["year"].Value.Trim());
		// The regex allows only "1" or "2" here, so ToIntOrZero does not fall back to zero.
		var half = matchCollection[0].Groups["half"].Value.Trim().ToIntOrZero();

		return new TimeStampRange(originalString, DateUtils.HalfBeginUtc(half, year), DateUtils.HalfEndUtc(half, year));
	}
}
