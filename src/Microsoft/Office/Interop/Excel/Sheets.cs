/*
 * Declares Excel's Sheets collection as a COM interface that can be enumerated. Its default
 * indexer takes a VARIANT index and returns the sheet as an IDispatch object, which callers cast.
 */
namespace Microsoft.Office.Interop.Excel
{
    using System;
    using System.Collections;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    [Guid("000208D7-0000-0000-C000-000000000046"), TypeIdentifier, ComImport]
    public interface Sheets : IEnumerable
    {
        [IndexerName("_Default")]
        object this[[In, MarshalAs(UnmanagedType.Struct)] object Index]
        {
            [return: MarshalAs(UnmanagedType.IDispatch)]
            [DispId(0)]
            get;
        }
    }
}
