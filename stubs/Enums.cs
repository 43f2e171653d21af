// A stand-in of Excel, so that the add-in runs off Windows: the enums and event delegates it names.
namespace Microsoft.Office.Interop.Excel
{
    /// <summary>
    /// XlCellType here has only xlCellTypeVisible, unlike Excel's, which also has members such as
    /// xlCellTypeBlanks and xlCellTypeConstants.
    /// </summary>
    public enum XlCellType
    {
        xlCellTypeVisible = 12
    }

    public enum XlColorIndex
    {
        xlColorIndexNone = -4142
    }

    public enum XlDeleteShiftDirection
    {
        xlShiftUp = -4162
    }

    public enum XlFormatConditionType
    {
        xlExpression = 2
    }

    public enum XlReferenceStyle
    {
        xlA1 = 1
    }

    public enum XlRangeValueDataType
    {
        xlRangeValueDefault = 10
    }

    public enum XlSheetVisibility
    {
        xlSheetVisible = -1,
        xlSheetHidden = 0,
        xlSheetVeryHidden = 2
    }

    public enum XlWBATemplate
    {
        xlWBATWorksheet = -4167
    }

    public enum XlWindowView
    {
        xlNormalView = 1,
        xlPageBreakPreview = 2,
        xlPageLayoutView = 3
    }

    public enum XlBuiltInDialog
    {
        xlDialogFunctionWizard = 450
    }

    /// <summary>What Range.Copy or Cut left pending; 0 is none.</summary>
    public enum XlCutCopyMode
    {
        xlCopy = 1,
        xlCut = 2
    }

    public delegate void AppEvents_SheetSelectionChangeEventHandler(object Sh, Range Target);

    public delegate void AppEvents_SheetActivateEventHandler(object Sh);

    public delegate void AppEvents_WorkbookBeforeSaveEventHandler(Workbook Wb, bool SaveAsUI, ref bool Cancel);

    public delegate void AppEvents_WorkbookAfterSaveEventHandler(Workbook Wb, bool Success);

    public delegate void AppEvents_WorkbookBeforeCloseEventHandler(Workbook Wb, ref bool Cancel);
}
