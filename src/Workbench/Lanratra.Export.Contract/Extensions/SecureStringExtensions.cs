/*
 * Copies a SecureString into an ordinary managed string. It marshals the secure text to unmanaged
 * Unicode memory and reads it from there, then zeroes and frees that unmanaged copy in finally,
 * even if reading fails.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace Lanratra.Export.Contract.Extensions
{
    public static class SecureStringExtensions
    {
        public static string ToUnsecureString(this SecureString secureString)
        {
            var pointer = IntPtr.Zero;
            try
            {
                pointer = Marshal.SecureStringToGlobalAllocUnicode(secureString);
                return Marshal.PtrToStringUni(pointer);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(pointer);
            }
        }
    }
}
