namespace ZalsaRia.Excel;

/// <summary>
/// Controls how extracted content is laid out across Excel worksheets.
/// </summary>
public enum ExcelWorksheetMode
{
    /// <summary>
    /// All content is placed into a single worksheet.
    /// </summary>
    SingleWorksheet,

    /// <summary>
    /// Each extracted page is placed on its own Excel worksheet.
    /// </summary>
    OneWorksheetPerPage,
}
