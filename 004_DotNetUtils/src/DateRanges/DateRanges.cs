/*
 * Turns a short period label into a UTC range stored as Unix timestamps. DateRanges.Init finds
 * every type in the executing assembly marked with DateParserAtt, creates one instance of each,
 * and keeps them in a shared static list. DateRanges.Parse asks the parsers in list order and
 * returns the first non-null range. Each DateRangeParser tries its own regexes in order and passes
 * the first one that matches to OnMatch. Init must run before Parse, because the list is null
 * until then.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using Talvezo.DotNet.WinUtils;

namespace DotNetUtils.DateRanges;

public class DateParserAtt : Attribute
{
}

public abstract class DateRangeParser : IDateRangeParser
{
	/// <summary>
	/// Year group takes exactly two or four digits; the regexes anchor with ^ and $, so three
	/// digits fail.
	/// </summary>
	protected static string _matchYearAsVariable       = @"(?<year>\d{2}|\d{4})";
	/// <summary>
	/// One dash or one whitespace character, not captured, so it does not add to Groups.Count.
	/// </summary>
	protected static string _matchSeperatorNonCapture = @"(?:[-\s])";
	protected abstract Regex[] Regex { get; }

	public TimeStampRange Parse(string str)
	{
		foreach (var regex in Regex)
		{
			var match = regex.Matches(str);
			if (match.Count <= 0) continue;
			// When OnMatch returns null, the loop goes on to the next regex instead of giving up.
			var onMatch = OnMatch(match, str);
			if (onMatch != null)
				return onMatch;
		}

		return null;
	}

	public abstract TimeStampRange OnMatch(MatchCollection matchCollection, string originalString);
}

public class TimeStampRange
{
	public TimeStampRange(string str, DateTime from, DateTime to)
	{
		// Both ends are kept only as Unix timestamps, so Equals and ToString work on those values.
		From      = from.UnixTimestampLong();
		To        = to.UnixTimestampLong();
		StringRep = str;
	}

	public           long   From      { get; private set; }
	public           long   To        { get; private set; }
	public           string StringRep { get; private set; }

	public bool Equals(DateTime from, DateTime to)
	{
		return from.UnixTimestampLong() == From && to.UnixTimestampLong() == To;
	}

	public override string ToString()
	{
		return "from: " + From.UnixTimestampToUtcDateTime() + " to: " + To.UnixTimestampToUtcDateTime();
	}
}

public static class DateRanges
{
	public static List<IDateRangeParser>? _dateRangeParsers;
	
	public static void Init()
	{
		_dateRangeParsers = new List<IDateRangeParser>();
		var dateRangeParsers = DynamicLoader.GetTypesWithAttribute<DateParserAtt>(Assembly.GetExecutingAssembly(), false);
		foreach (var type in dateRangeParsers)
			_dateRangeParsers.Add((IDateRangeParser)Activator.CreateInstance(type));
	}
	
	public static TimeStampRange? Parse(string str)
	{
		foreach (var dateRangeParser in _dateRangeParsers)
		{
			var parsed = dateRangeParser.Parse(str);
			if (parsed != null)
				return parsed;
		}

		return null;
	}
}
