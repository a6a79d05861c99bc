// Stand-in for Excel's object model (Microsoft.Office.Interop.Excel), written from the add-in's calls: the enums and the values it uses.
namespace Microsoft.Office.Interop.Excel
{
    public enum Constants { xlNone = -4142 }
    public enum XlBorderWeight { xlHairline = 1, xlThin = 2, xlThick = 4, xlMedium = -4138 }
    public enum XlBordersIndex { xlEdgeLeft = 7, xlEdgeTop = 8, xlEdgeBottom = 9, xlEdgeRight = 10, xlInsideVertical = 11, xlInsideHorizontal = 12 }
    public enum XlCalculation { xlCalculationManual = -4135, xlCalculationAutomatic = -4105 }
    public enum XlCalculationState { xlDone = 0 }
    public enum XlColorIndex { xlColorIndexNone = -4142, xlColorIndexAutomatic = -4105 }
    public enum XlDeleteShiftDirection { xlShiftUp = -4162, xlShiftToLeft = -4159 }
    public enum XlFileFormat { xlOpenXMLWorkbookMacroEnabled = 52 }
    public enum XlFixedFormatQuality { xlQualityStandard = 0 }
    public enum XlFixedFormatType { xlTypePDF = 0 }
    public enum XlFormatConditionOperator { xlBetween = 1, xlNotBetween = 2, xlEqual = 3, xlNotEqual = 4, xlGreater = 5, xlLess = 6, xlGreaterEqual = 7, xlLessEqual = 8 }
    public enum XlFormatConditionType { xlCellValue = 1 }
    public enum XlHAlign { xlHAlignGeneral = 1, xlHAlignLeft = -4131, xlHAlignCenter = -4108, xlHAlignRight = -4152 }
    public enum XlInsertFormatOrigin { xlFormatFromLeftOrAbove = 0, xlFormatFromRightOrBelow = 1 }
    public enum XlInsertShiftDirection { xlShiftDown = -4121, xlShiftToRight = -4161 }
    public enum XlLineStyle { xlContinuous = 1, xlLineStyleNone = -4142, xlDot = -4118, xlDash = -4115, xlDouble = -4119 }
    public enum XlLink { xlExcelLinks = 1 }
    public enum XlMousePointer { xlWait = 2, xlDefault = -4143 }
    public enum XlPageOrientation { xlPortrait = 1, xlLandscape = 2 }
    public enum XlPaperSize { xlPaperLetter = 1 }
    public enum XlPasteSpecialOperation { xlPasteSpecialOperationNone = -4142 }
    public enum XlPasteType { xlPasteFormats = -4122, xlPasteAll = -4104 }
    public enum XlReferenceStyle { xlA1 = 1 }
    public enum XlRgbColor { }
    public enum XlSaveAsAccessMode { xlNoChange = 1 }
    public enum XlSaveConflictResolution { xlLocalSessionChanges = 2 }
    public enum XlSheetVisibility { xlSheetVisible = -1, xlSheetHidden = 0 }
}
