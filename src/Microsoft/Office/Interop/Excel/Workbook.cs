namespace Microsoft.Office.Interop.Excel
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// The workbook interface that Workbooks hands out; its members come from _Workbook.
    /// </summary>
    [Guid("000208DA-0000-0000-C000-000000000046"), TypeIdentifier, ComImport]
    public interface Workbook : _Workbook
    {
    }
}
