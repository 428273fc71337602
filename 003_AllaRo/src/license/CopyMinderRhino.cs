/*
 * Declares P/Invoke entry points into the native rl64.dll for license protection checks. They read
 * enabled features, the product code and key, trial status and stored data, and end a network user
 * session. Each call returns the native int status and passes values back through ref ints,
 * caller-sized StringBuilders or byte arrays. The shown code gives no meaning for the status codes
 * or flags.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace AllaRo.license
{
    internal sealed class CopyMinderRhino
    {
        /// <summary>
        /// Loaded by bare file name, so the standard native library search order decides which copy
        /// of rl64.dll is bound on first call.
        /// </summary>
        const string DLLName = "rl64.dll";

        /// <summary>
        /// ExactSpelling stops the marshaller from probing A/W suffixed names, so every EntryPoint
        /// must match the export exactly, which is why the key reader names the A variant itself.
        /// SetLastError lets callers read the native error with Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport(DLLName, CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true, EntryPoint = "CM_CheckProtectionWithAlgorithm")]
        public static extern int CM_CheckProtectionWithAlgorithm(
            int options,
            int NumAlgVars,
            int[] algVars,
            ref int algResult);

        [DllImport(DLLName, CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true, EntryPoint = "CM_GetFeatures")]
        public static extern int CM_GetFeatures(ref int features);

        /// <summary>
        /// The native side writes an ANSI string into the StringBuilder, so the caller must give it
        /// enough capacity before the call.
        /// </summary>
        [DllImport(DLLName, CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true, EntryPoint = "CM_GetProductCode")]
        public static extern int CM_GetProductCode(StringBuilder prodcode);

        [DllImport(DLLName, CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true, EntryPoint = "CM_GetProductKeyA")]
        public static extern int CM_GetProductKeyA(StringBuilder prodkey);

        [DllImport(DLLName, CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true, EntryPoint = "CM_IsItTrial")]
        public static extern int CM_IsItTrial(ref int isTrial);

        [DllImport(DLLName, CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true, EntryPoint = "CM_EndNetworkUser")]
        public static extern int CM_EndNetworkUser();

        /// <summary>
        /// The buffer is passed as a raw array and filled in place; numBytesRead reports how many
        /// of the requested bytes from offset were actually written.
        /// </summary>
        [DllImport(DLLName, CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true, EntryPoint = "CM_SDA_Read")]
        public static extern int CM_SDA_Read(
            [MarshalAs(UnmanagedType.LPArray)] byte[] buffer,
            int offset,
            int numBytesToRead,
            ref int numBytesRead,
            int flags
        );
    }
}
