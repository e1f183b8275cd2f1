/*
 * Numeric codes naming the Office host an add-in runs in: Excel, PowerPoint or Word.
 */
namespace AddinAPI
{
    public enum AddinType
	{
		addinExcel = 1,
		addinPowerPoint = 2,
		addinWord = 3
	}
}
