/*
 * Year-to-date: "YTD", a month token and a year. Unlike QTD and MonthParser, both separators are
 * required here. The range runs from YearBeginUtc of that year to the end of the given month.
 */
using System;
using System.Text.RegularExpressions;

namespace DotNetUtils.DateRanges.Parsers;

[DateParserAtt]
public class YTD : DateRangeParser
{
	protected override Regex[] Regex =>
		new[] { new Regex("^YTD" + _matchSeperatorNonCapture + $"(?<month>{DateUtils.MonthsRegEx})" + _matchSeperatorNonCapture + _matchYearAsVariable + "$", RegexOptions.IgnoreCase) };

	public override TimeStampRange OnMatch(MatchCollection matchCollection, string originalString)
	{
		if (matchCollection[0].Groups.Count != 3) return null;

		var year  = DateUtils.AlignYear(matchCollection[0].Groups["year"].Value.Trim());
		var month = matchCollection[0].Groups["month"].Value.Trim().ParseMonth();

		// The start is always the year's beginning, whatever month is given.
		return new TimeStampRange(originalString, DateUtils.YearBeginUtc(year), DateUtils.MonthEndUtc(month, year));
	}
}
