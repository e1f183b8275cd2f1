// Stand-in for Excel (Microsoft.Office.Interop.Excel): the enums the add-ins use, with Excel's values.
namespace Microsoft.Office.Interop.Excel
{
    public enum XlCalculation { xlCalculationAutomatic = -4105, xlCalculationManual = -4135 }
    public enum XlBordersIndex { xlEdgeLeft = 7, xlEdgeTop = 8, xlEdgeBottom = 9, xlEdgeRight = 10 }
    /// <summary>
    /// Excel's XlBorderWeight also has xlHairline, xlMedium and xlThick; like other enums here it
    /// lists only some of Excel's members, so code that names one of the others does not compile
    /// against this stub.
    /// </summary>
    public enum XlBorderWeight { xlThin = 2 }
    public enum XlCellType { xlCellTypeFormulas = -4123, xlCellTypeAllFormatConditions = -4172 }
    public enum XlColorIndex { xlColorIndexAutomatic = -4105, xlColorIndexNone = -4142 }
    public enum XlConsolidationFunction { xlAverage = -4106, xlCount = -4112, xlMax = -4136, xlMin = -4139, xlSum = -4157 }
    public enum XlDeleteShiftDirection { xlShiftToLeft = -4159, xlShiftUp = -4162 }
    public enum XlInsertShiftDirection { xlShiftDown = -4121, xlShiftToRight = -4161 }
    public enum XlInsertFormatOrigin { xlFormatFromLeftOrAbove = 0, xlFormatFromRightOrBelow = 1 }
    public enum XlFindLookIn { xlFormulas = -4123, xlValues = -4163 }
    public enum XlFixedFormatType { xlTypePDF = 0 }
    public enum XlFormatConditionOperator { xlEqual = 3 }
    public enum XlFormatConditionType { xlExpression = 2, xlDatabar = 4 }
    public enum XlHAlign { xlHAlignCenter = -4108, xlHAlignCenterAcrossSelection = 7, xlHAlignLeft = -4131, xlHAlignRight = -4152 }
    public enum XlVAlign { xlVAlignBottom = -4107, xlVAlignCenter = -4108, xlVAlignTop = -4160 }
    public enum XlLineStyle { xlContinuous = 1, xlDash = -4115, xlDashDot = 4, xlDashDotDot = 5, xlDot = -4118, xlDouble = -4119, xlLineStyleNone = -4142, xlSlantDashDot = 13 }
    public enum XlListObjectSourceType { xlSrcRange = 1 }
    public enum XlListObjectHasHeaders { xlGuess = 0, xlYes = 1, xlNo = 2 }
    public enum XlLookAt { xlWhole = 1, xlPart = 2 }
    public enum XlMousePointer { xlDefault = -4143, xlWait = 2 }
    public enum XlPattern { xlPatternNone = -4142, xlPatternSolid = 1, xlPatternGray8 = 18 }
    public enum XlPivotTableSourceType { xlDatabase = 1 }
    public enum XlPlacement { xlMoveAndSize = 1 }
    public enum XlReferenceStyle { xlA1 = 1, xlR1C1 = -4150 }
    public enum XlSaveAsAccessMode { xlNoChange = 1 }
    public enum XlSearchDirection { xlNext = 1, xlPrevious = 2 }
    public enum XlSearchOrder { xlByRows = 1, xlByColumns = 2 }
    public enum XlSheetVisibility { xlSheetVisible = -1, xlSheetHidden = 0, xlSheetVeryHidden = 2 }
    public enum XlSpecialCellsValue { xlNumbers = 1, xlTextValues = 2, xlLogical = 4, xlErrors = 16 }
    public enum XlUnderlineStyle { xlUnderlineStyleNone = -4142, xlUnderlineStyleSingle = 2 }
    public enum XlYesNoGuess { xlGuess = 0, xlYes = 1, xlNo = 2 }
    public enum XlDVType { xlValidateList = 3 }
    public enum XlAutoFillType { xlFillDefault = 0 }
}
