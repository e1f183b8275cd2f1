/*
 * Declares per-file settings keyed by file name; OnFileNameChanged takes the old and new names.
 */
namespace AddinInterfaces.Interfaces
{
    public interface ICachedSettingsManager
    {
        void OnFileNameChanged(string oldFile, string newFile);

        bool? IsUsingCachedValuesForDrFunctions(string fileName);

        void SetIsUsingCachedValuesForDrFunctions(string fileName, bool mode);

        string GetSheetNameForCalculateValue(string fileName);

        void SetSheetNameForCalculateValue(string fileName, string sheetName);

    }
}
