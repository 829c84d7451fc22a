/*
 * Declares the _Worksheet COM interface with Index, the Cells range and an indexer that returns a
 * Range.
 */
namespace Microsoft.Office.Interop.Excel
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    [Guid("000208D8-0000-0000-C000-000000000046"), TypeIdentifier]
    [ComImport]
    public interface _Worksheet
    {
        int Index { [LCIDConversion(0), DispId(0x1e6)]
            get; }
        Range Cells { [return: MarshalAs(UnmanagedType.Interface)]
            [DispId(0xee)]
            get; }
        /// <summary>
        /// IndexerName maps this indexer to the COM Range property, DispId 0xC5. Cell2 may be
        /// omitted for a single-argument range.
        /// </summary>
        [IndexerName("Range")]
        Range this[[In, MarshalAs(UnmanagedType.Struct)] object Cell1, [In, Optional, MarshalAs(UnmanagedType.Struct)] object Cell2] { [return: MarshalAs(UnmanagedType.Interface)]
            [DispId(0xc5)]
            get; }
    }
}
