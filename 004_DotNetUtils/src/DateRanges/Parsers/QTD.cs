/*
 * Quarter-to-date: "QTD", then a month token and a year, each separator optional. The range starts
 * at the beginning of the quarter containing that month, found through GetQuarter. It ends at the
 * end of that month, not the end of the quarter.
 */
using System;
using System.Text.RegularExpressions;

namespace DotNetUtils.DateRanges.Parsers;

[DateParserAtt]
public class QTD : DateRangeParser
{
	protected override Regex[] Regex =>
		new[] { new Regex("^QTD" + _matchSeperatorNonCapture + $"?(?<month>{DateUtils.MonthsRegEx})" + _matchSeperatorNonCapture + "?" + _matchYearAsVariable + "$", RegexOptions.IgnoreCase) };

	public override TimeStampRange OnMatch(MatchCollection matchCollection, string originalString)
	{
		if (matchCollection[0].Groups.Count != 3) return null;

		var year  = DateUtils.AlignYear(matchCollection[0].Groups["year"].Value.Trim());
		var month = matchCollection[0].Groups["month"].Value.Trim().ParseMonth();

		// The start uses the month's quarter, and the end uses the month itself.
		return new TimeStampRange(originalString, DateUtils.QuarterBeginUtc(month.GetQuarter(), year), DateUtils.MonthEndUtc(month, year));
	}
}
