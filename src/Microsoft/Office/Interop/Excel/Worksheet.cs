namespace Microsoft.Office.Interop.Excel
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// The worksheet interface; its members come from _Worksheet.
    /// </summary>
    [Guid("000208D8-0000-0000-C000-000000000046"), TypeIdentifier, ComImport]
    public interface Worksheet : _Worksheet
    {
    }
}
