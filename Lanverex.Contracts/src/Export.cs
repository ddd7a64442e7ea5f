/*
 * Export file formats, and the value kinds an export column can hold.
 */
namespace Lanverex.Contracts;

public enum ExportFormat
{
    Excel = 1,
    Pdf = 2
}

public enum ExportColumnKind
{
    Text = 1,
    Number = 2,
    Money = 3,
    Date = 4
}
