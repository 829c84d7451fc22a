/*
 * Declares Excel's Workbooks collection as a COM interface. It has enumeration, a default indexer
 * that returns a Workbook, and Open, which loads a file and returns the opened workbook.
 */
namespace Microsoft.Office.Interop.Excel
{
    using System;
    using System.Collections;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    [Guid("000208DB-0000-0000-C000-000000000046"), TypeIdentifier, ComImport]
    public interface Workbooks : IEnumerable
    {
        /// <summary>
        /// The result is marshaled as a COM interface pointer and handed back as a Workbook.
        /// </summary>
        [IndexerName("_Default")]
        Workbook this[[In, MarshalAs(UnmanagedType.Struct)] object Index]
        {
            [return: MarshalAs(UnmanagedType.Interface)]
            [DispId(0)]
            get;
        }
        /// <summary>
        /// LCIDConversion(15) places the locale ID as the sixteenth unmanaged parameter, after all
        /// fifteen declared ones from Filename to CorruptLoad. Only Filename is required; the rest
        /// are optional VARIANTs.
        /// </summary>
        [LCIDConversion(15)]
        [return: MarshalAs(UnmanagedType.Interface)]
        [DispId(0x783)]
        Workbook Open([In, MarshalAs(UnmanagedType.BStr)] string Filename, [In, Optional, MarshalAs(UnmanagedType.Struct)] object UpdateLinks, [In, Optional, MarshalAs(UnmanagedType.Struct)] object ReadOnly, [In, Optional, MarshalAs(UnmanagedType.Struct)] object Format, [In, Optional, MarshalAs(UnmanagedType.Struct)] object Password, [In, Optional, MarshalAs(UnmanagedType.Struct)] object WriteResPassword, [In, Optional, MarshalAs(UnmanagedType.Struct)] object IgnoreReadOnlyRecommended, [In, Optional, MarshalAs(UnmanagedType.Struct)] object Origin, [In, Optional, MarshalAs(UnmanagedType.Struct)] object Delimiter, [In, Optional, MarshalAs(UnmanagedType.Struct)] object Editable, [In, Optional, MarshalAs(UnmanagedType.Struct)] object Notify, [In, Optional, MarshalAs(UnmanagedType.Struct)] object Converter, [In, Optional, MarshalAs(UnmanagedType.Struct)] object AddToMru, [In, Optional, MarshalAs(UnmanagedType.Struct)] object Local, [In, Optional, MarshalAs(UnmanagedType.Struct)] object CorruptLoad);
    }
}
