/*
 * Five screen scaling levels, numbered 0 to 4 in rising order of the percentages in their names.
 */
namespace DotNetUtils;

public enum ScreenDPI
{
	screen100 =   0,
	screen125 = 1,
	screen150 = 2,
	screen175 = 3,
	screen240 = 4
}
