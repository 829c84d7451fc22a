/*
 * Declares Excel's Range as a dispatch-only COM interface, so every member call goes through
 * IDispatch by its DispId rather than by a vtable slot. TypeIdentifier together with the Guid
 * marks it as an embedded type that is equivalent to the same interface declared elsewhere.
 */
namespace Microsoft.Office.Interop.Excel
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    [Guid("00020846-0000-0000-C000-000000000046"), TypeIdentifier, InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [ComImport]
    public interface Range
    {
        /// <summary>
        /// The default member is DispId 0. Both indexes are VARIANTs, and either one may be left
        /// out.
        /// </summary>
        [IndexerName("_Default")]
        object this[[In, Optional, MarshalAs(UnmanagedType.Struct)] object RowIndex, [In, Optional, MarshalAs(UnmanagedType.Struct)] object ColumnIndex]
        {
            [return: MarshalAs(UnmanagedType.Struct)]
            [MethodImpl(MethodImplOptions.PreserveSig), DispId(0)]
            get;
            [param: In, Optional, MarshalAs(UnmanagedType.Struct)]
            [MethodImpl(MethodImplOptions.PreserveSig), DispId(0)]
            set;
        }
        /// <summary>
        /// Value takes an argument, so it is split into explicit get_Value and set_Value methods.
        /// Both use DispId 6.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Struct)]
        [MethodImpl(MethodImplOptions.PreserveSig), DispId(6)]
        object get_Value([In, Optional, MarshalAs(UnmanagedType.Struct)] object RangeValueDataType);
        [MethodImpl(MethodImplOptions.PreserveSig), DispId(6)]
        void set_Value([In, Optional, MarshalAs(UnmanagedType.Struct)] object RangeValueDataType, [In, Optional, MarshalAs(UnmanagedType.Struct)] object value);
    }
}
