/*
 * Sorts error types into two sources. The nine types listed map to structureError, and every other
 * type maps to dataError. DataError constructors call this once to set ErrorSource.
 */
namespace AddinInterfaces.Models.Errors
{
    public static class DataErrorHelpers
    {
        public static DataErrorSource ToDataErrorSource(this DataErrorType err)
        {
            switch (err)
            {
                case DataErrorType.circularReference:
                case DataErrorType.missingFunction:
                case DataErrorType.missingReport:
                case DataErrorType.protectedControlSheet:
                case DataErrorType.duplicateNamedRanges:
                case DataErrorType.lotusCompatibility:
                case DataErrorType.missingFunctionBulk: 
                case DataErrorType.date1904: 
                case DataErrorType.protectedWorkbook: 
                    return DataErrorSource.structureError;
                
                // Any type not listed, including general, function, table and drilldown, counts as
                // a data error.
                default:
                    return DataErrorSource.dataError;
            }
        }

    }
}
