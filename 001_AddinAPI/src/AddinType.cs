/*
 * Add-in kinds are numbered from 1, so a default value of zero matches none of them.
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
