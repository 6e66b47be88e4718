using System;
using System.Runtime.InteropServices;

namespace PCHealthLab.Diagnostics
{
    /// <summary>
    /// Thin wrapper over WinVerifyTrust, the Win32 API that checks an Authenticode signature.
    /// Returns true only when the file is signed AND the signature chains cleanly to a trusted
    /// root with no revocation check made (revocation is off - no network hit; a missing
    /// signature is the finding we care about).
    /// </summary>
    internal static class Authenticode
    {
        /// <summary>WINTRUST_ACTION_GENERIC_VERIFY_V2 - "valid signature", the standard check.</summary>
        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        private const uint WTD_UI_NONE = 2;
        private const uint WTD_REVOKE_NONE = 0;
        private const uint WTD_CHOICE_FILE = 1;
        private const uint WTD_STATEACTION_VERIFY = 1;
        private const uint WTD_STATEACTION_CLOSE = 2;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        [DllImport("wintrust.dll", ExactSpelling = true)]
        private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid actionId, IntPtr data);

        /// <summary>True when the file's Authenticode signature is present and valid.</summary>
        public static bool IsSigned(string path)
        {
            try
            {
                int result = WinVerifyTrustFile(path);
                return result == 0; // 0 (ERROR_SUCCESS) means valid
            }
            catch
            {
                return false;
            }
        }

        private static int WinVerifyTrustFile(string path)
        {
            // WinVerifyTrust takes the action GUID by ref, so a local copy keeps the static field
            // from being passed.
            Guid actionId = WINTRUST_ACTION_GENERIC_VERIFY_V2;

            WINTRUST_FILE_INFO fileInfo = new WINTRUST_FILE_INFO
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
                pcwszFilePath = path
            };

            // Both structs go into unmanaged memory because WinVerifyTrust keeps state between the
            // VERIFY and CLOSE calls, and pFile has to stay valid until both calls have returned.
            IntPtr fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
            IntPtr dataPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_DATA>());
            try
            {
                Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);

                WINTRUST_DATA data = new WINTRUST_DATA
                {
                    cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                    dwUIChoice = WTD_UI_NONE,
                    fdwRevocationChecks = WTD_REVOKE_NONE,
                    dwUnionChoice = WTD_CHOICE_FILE,
                    pFile = fileInfoPtr,
                    dwStateAction = WTD_STATEACTION_VERIFY
                };
                Marshal.StructureToPtr(data, dataPtr, false);

                // The same action GUID has to be passed to the VERIFY call and to the CLOSE call.
                int result = WinVerifyTrust(IntPtr.Zero, ref actionId, dataPtr);

                // Close the verification state to release resources.
                data = Marshal.PtrToStructure<WINTRUST_DATA>(dataPtr);
                data.dwStateAction = WTD_STATEACTION_CLOSE;
                // fDeleteOld true releases the marshaled pieces of the old copy before overwriting
                // it. Then CLOSE runs, and its return value is ignored so the verify result is
                // kept.
                Marshal.StructureToPtr(data, dataPtr, true);
                WinVerifyTrust(IntPtr.Zero, ref actionId, dataPtr);

                // Any nonzero value, such as an unsigned file or an untrusted chain, makes
                // IsSigned return false.
                return result;
            }
            finally
            {
                Marshal.FreeHGlobal(dataPtr);
                // fileInfoPtr is freed last, after dataPtr, which points to it. StructureToPtr put
                // the path string in unmanaged memory, which DestroyStructure releases before
                // FreeHGlobal frees the block.
                Marshal.DestroyStructure<WINTRUST_FILE_INFO>(fileInfoPtr);
                Marshal.FreeHGlobal(fileInfoPtr);
            }
        }
    }
}
