/*
 * Contract for a parser: parse a whole string, or build a range from a regex match.
 */
using System.Text.RegularExpressions;

namespace DotNetUtils.DateRanges;

public interface IDateRangeParser
{
	TimeStampRange? Parse(string str);
	TimeStampRange? OnMatch(MatchCollection matchCollection, string originalString);
}
