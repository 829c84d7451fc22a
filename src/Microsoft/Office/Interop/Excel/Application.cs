namespace Microsoft.Office.Interop.Excel
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Minimal embedded view of the Excel application, with only Visible, Workbooks and Quit
    /// declared. CoClass makes `new Application()` create ApplicationClass.
    /// </summary>
    [Guid("000208D5-0000-0000-C000-000000000046"), TypeIdentifier, ComImport, CoClass(typeof(ApplicationClass))]
    public interface Application
    {
        bool Visible { [DispId(0x22e)]
            get; [DispId(0x22e)]
            set; }
        Workbooks Workbooks { [return: MarshalAs(UnmanagedType.Interface)]
            [DispId(0x23c)]
            get; }
        [DispId(0x12e)]
        void Quit();
    }
}
