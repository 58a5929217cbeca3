/*
 * Declares delegate signatures for native functions that take 32-bit integers, a double and UTF-16
 * strings, and return a raw pointer-sized value. None has an UnmanagedFunctionPointer attribute,
 * so marshaling uses the platform's default calling convention.
 */
using System;
using System.Security;
using System.Runtime.InteropServices;

namespace DebenuPDFLibraryDLL1711
{
    partial class DLL
    {
        /// <summary>
        /// Each LPWStr string is passed as a pointer to null-terminated UTF-16 text, and a null
        /// string becomes a null pointer; the IntPtr result is returned without interpretation.
        /// </summary>
        unsafe internal delegate IntPtr DelegateWIDWW(
        Int32 P1, Double P2, [MarshalAs(UnmanagedType.LPWStr)] String P3,
        [MarshalAs(UnmanagedType.LPWStr)] String P4);

        unsafe internal delegate IntPtr DelegateWII(
        Int32 P1, Int32 P2);
        unsafe internal delegate IntPtr DelegateWIII(
        Int32 P1, Int32 P2, Int32 P3);
        unsafe internal delegate IntPtr DelegateWIIII(
        Int32 P1, Int32 P2, Int32 P3, Int32 P4);
        unsafe internal delegate IntPtr DelegateWIIIII(
        Int32 P1, Int32 P2, Int32 P3, Int32 P4, Int32 P5);
        unsafe internal delegate IntPtr DelegateWIIW(
        Int32 P1, Int32 P2, [MarshalAs(UnmanagedType.LPWStr)] String P3);
        unsafe internal delegate IntPtr DelegateWIW(
        Int32 P1, [MarshalAs(UnmanagedType.LPWStr)] String P2);
        unsafe internal delegate IntPtr DelegateWIWI(
        Int32 P1, [MarshalAs(UnmanagedType.LPWStr)] String P2, Int32 P3);
        unsafe internal delegate IntPtr DelegateWIWW(
        Int32 P1, [MarshalAs(UnmanagedType.LPWStr)] String P2,
        [MarshalAs(UnmanagedType.LPWStr)] String P3);

        /// <summary>
        /// Arguments are matched by position, so swapping the two strings or P4 and P5 still
        /// compiles but sends the wrong values.
        /// </summary>
        unsafe internal delegate IntPtr DelegateWIWWII(
        Int32 P1, [MarshalAs(UnmanagedType.LPWStr)] String P2,
        [MarshalAs(UnmanagedType.LPWStr)] String P3, Int32 P4, Int32 P5);
    }
}
