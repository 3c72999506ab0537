/*
 * Declares COM interop views of part of the MSHTML document object model: a document exposing its
 * element collections and write, an element with attribute and HTML string access, and an
 * enumerable, indexable element collection. ComImport with TypeIdentifier makes these
 * type-equivalent local definitions, matched to the real interfaces by Guid. Only the members
 * declared here can be called, and each one binds to its COM member through its DispId. Strings
 * are marshalled as BSTRs and attribute values as VARIANTs.
 */
namespace mshtml
{
    using System;
    using System.Collections;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    [ComImport, Guid("332C4425-26CB-11D0-B483-00C04FD90119"), TypeIdentifier]
    public interface IHTMLDocument2 : IHTMLDocument
    {
        [DispId(1003)]
        IHTMLElementCollection all { [MethodImpl(MethodImplOptions.InternalCall), DispId(1003)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        [DispId(1011)]
        IHTMLElementCollection images { [MethodImpl(MethodImplOptions.InternalCall), DispId(1011)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        /// <summary>
        /// Each argument in the params array is passed to the document as one item to write.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(1054)]
        void write([In] params object[] psarray);
    }
    [ComImport, Guid("3050F1FF-98B5-11CF-BB82-00AA00BDCE0B"), TypeIdentifier]
    public interface IHTMLElement
    {
        /// <summary>
        /// The default flag value for setAttribute differs from the default used by getAttribute.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(-2147417611)]
        void setAttribute([In, MarshalAs(UnmanagedType.BStr)] string strAttributeName, [In, MarshalAs(UnmanagedType.Struct)] object AttributeValue, [In] int lFlags = 1);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(-2147417610)]
        [return: MarshalAs(UnmanagedType.Struct)]
        object getAttribute([In, MarshalAs(UnmanagedType.BStr)] string strAttributeName, [In] int lFlags = 0);
        [DispId(-2147417086)]
        string innerHTML { [MethodImpl(MethodImplOptions.InternalCall), DispId(-2147417086)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(-2147417086)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        /// <summary>
        /// Setting outerHTML replaces the element itself, while setting innerHTML replaces only its
        /// content.
        /// </summary>
        [DispId(-2147417084)]
        string outerHTML { [MethodImpl(MethodImplOptions.InternalCall), DispId(-2147417084)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(-2147417084)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
    }
    [ComImport, DefaultMember("item"), Guid("3050F21F-98B5-11CF-BB82-00AA00BDCE0B"), TypeIdentifier]
    public interface IHTMLElementCollection : IEnumerable
    {
        /// <summary>
        /// The custom marshaler converts the COM enumerator into a .NET IEnumerator, which lets
        /// foreach run over the collection.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(-4)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=1.0.3300.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new IEnumerator GetEnumerator();
        /// <summary>
        /// DefaultMember makes item the indexer-style default. Both name and index are optional
        /// VARIANTs, so either one can be left out.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        object item([In, Optional, MarshalAs(UnmanagedType.Struct)] object name, [In, Optional, MarshalAs(UnmanagedType.Struct)] object index);
    }
}
