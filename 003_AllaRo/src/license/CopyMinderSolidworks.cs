/*
 * Declares P/Invoke entry points into the native library named by DLLName, which LicenseChecker
 * selects when the software type is the SOLIDWORKS value. They cover the protection check, product
 * code and key, feature bits, trial flag, ending a network user and reading the device data area;
 * each returns an int status, and results come back through ref ints, string builders and the
 * buffer.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace AllaRo.license {
    internal sealed class CopyMinderSolidworks {

        private const String DLLName = "sw64.dll";

        /// <summary>
        /// algVars goes in and algResult comes back for LicenseChecker to compare with its own
        /// formula over the same values.
        /// </summary>
        [DllImport(DLLName, EntryPoint = "CM_CheckProtectionWithAlgorithm", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern int CM_CheckProtectionWithAlgorithm(
        /* I */      int options,
        /* I */      int NumAlgVars,
        /* I */      int[] algVars,
        /* IO */     ref int algResult);

        [DllImport(DLLName, EntryPoint = "CM_GetFeatures", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern int CM_GetFeatures(ref int features);

        [DllImport(DLLName, EntryPoint = "CM_GetProductCode", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern int
        CM_GetProductCode(StringBuilder prodcode);

        [DllImport(DLLName, EntryPoint = "CM_GetProductKeyA", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern int
        CM_GetProductKeyA(StringBuilder prodkey);

        [DllImport(DLLName, EntryPoint = "CM_IsItTrial", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern int CM_IsItTrial(ref int isTrial);

        [DllImport(DLLName, EntryPoint = "CM_EndNetworkUser", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern int CM_EndNetworkUser();

        /// <summary>
        /// LicenseChecker reads up to 256 bytes from offset 0 and treats a zero return with nonzero
        /// numBytesRead as success.
        /// </summary>
        [DllImport(DLLName, EntryPoint = "CM_SDA_Read", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern int CM_SDA_Read(
        /* O */       [MarshalAs(UnmanagedType.LPArray)]		byte[] buffer,				// buffer
        /* I */       int offset,			 						// start at offset in dongle
        /* I */       int numBytesToRead, 					    // how many bytes to read
        /* O */       ref int numBytesRead, 					// bytes read
        /* I */       int flags);
    }
}
