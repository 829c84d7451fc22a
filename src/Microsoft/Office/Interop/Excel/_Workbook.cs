/*
 * Declares the _Workbook COM interface with Close, Save and the Worksheets collection, each bound
 * to a fixed DispId.
 */
namespace Microsoft.Office.Interop.Excel
{
    using System;
    using System.Runtime.InteropServices;

    [Guid("000208DA-0000-0000-C000-000000000046"), TypeIdentifier, ComImport]
    public interface _Workbook
    {
        /// <summary>
        /// LCIDConversion(3) appends the locale ID after the three optional arguments. Save uses 0
        /// because it takes no arguments.
        /// </summary>
        [LCIDConversion(3), DispId(0x115)]
        void Close([In, Optional, MarshalAs(UnmanagedType.Struct)] object SaveChanges, [In, Optional, MarshalAs(UnmanagedType.Struct)] object Filename, [In, Optional, MarshalAs(UnmanagedType.Struct)] object RouteWorkbook);
        [DispId(0x11b), LCIDConversion(0)]
        void Save();

        Sheets Worksheets { [return: MarshalAs(UnmanagedType.Interface)]
            [DispId(0x1ee)]
            get; }
    }
}
