/*
 * Declares native entry points in km_enc.dll, loaded from the UnionDLL folder on first call, for
 * encrypting and decrypting strings.
 */
using System;
using System.Runtime.InteropServices;

namespace talmenex.XddReport
{
    //库外表加密算法
    public class KmEncHelpApi
    {
        /// <summary>
        /// Output comes back as a native pointer and byte count, not a managed string, so callers
        /// must copy it out; FreeMemory accepts such a pointer.
        /// </summary>
        [DllImport(@"UnionDLL\km_enc.dll", EntryPoint = "EncString")]
        public static extern long EncString(string szIn, out IntPtr pOutBuf, out uint pnOutSize);

        [DllImport(@"UnionDLL\km_enc.dll", EntryPoint = "EncString3")]
        public static extern long EncString3(string szIn, out IntPtr pOutBuf, out uint pnOutSize);

        [DllImport(@"UnionDLL\km_enc.dll", EntryPoint = "DecString")]
        public static extern long DecString(string szIn, out IntPtr pOutBuf, out uint pnOutSize);

        [DllImport(@"UnionDLL\km_enc.dll", EntryPoint = "DecString2")]
        public static extern long DecString2(string szIn, out IntPtr pOutBuf, out uint pnOutSize);

        [DllImport(@"UnionDLL\km_enc.dll", EntryPoint = "FreeMemory")]
        public static extern long FreeMemory(IntPtr pData);
    }
}
