/*
 * Checks a downloaded installer before it runs: a lower-case hex SHA-256 for comparison with the
 * manifest digest, and an Authenticode check. VerifySignature first calls WinVerifyTrust through
 * P/Invoke, with no UI and no revocation checks. Only when that returns zero does it read the
 * signing certificate and require its subject and issuer to match anchored patterns. Every failure
 * throws UpdateTrustException. CheckWinTrust frees the unmanaged memory it allocates and always
 * makes the closing call after verifying.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace WelteRa
{
    /// <summary>The installer failed a trust check, so it must never be run.</summary>
    sealed class UpdateTrustException : Exception
    {
        /// <summary>
        /// Thrown for a digest mismatch, a nonzero trust result, or a subject or issuer that does
        /// not match.
        /// </summary>
        public UpdateTrustException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Hash and Authenticode checks on what we download.
    /// </summary>
    static class UpdateTrust
    {
        // Anchored so a look-alike subject cannot slip through.
        public const string SignerPattern = "^CN=Kestrel Labs Ltd\\.,";

        /// <summary>
        /// Anchored at the start; the closing (,|$) ends the organization field, so an organization
        /// name that merely starts with this text fails.
        /// </summary>
        public const string IssuerPattern = "^CN=Microsoft ID Verified CS [^,]+ CA \\d+, O=Microsoft Corporation(,|$)";

        static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        static readonly IntPtr NoWindow = new IntPtr(-1); // INVALID_HANDLE_VALUE: never show UI

        /// <summary>
        /// The values set in WinTrustData: no UI, no revocation checks, a file target, and a verify
        /// call followed by a close call.
        /// </summary>
        const uint WTD_UI_NONE = 2;
        const uint WTD_REVOKE_NONE = 0;
        const uint WTD_CHOICE_FILE = 1;
        const uint WTD_STATEACTION_VERIFY = 1;
        const uint WTD_STATEACTION_CLOSE = 2;

        /// <summary>Lower-case hex SHA-256.</summary>
        public static string Sha256Hex(byte[] bytes)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // BitConverter gives upper-case pairs joined by hyphens, so bytes AB 01 become
                // "AB-01" and then "ab01", the form the manifest digest uses.
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>Verifies the file's Authenticode signature and that it is the signer's own. Throws UpdateTrustException otherwise.</summary>
        public static void VerifySignature(string path)
        {
            // Any nonzero result fails; it is shown as eight hex digits, so -1 reads 0xFFFFFFFF.
            int result = CheckWinTrust(path);
            if (result != 0)
            {
                throw new UpdateTrustException(string.Format("The installer is not validly signed (0x{0:X8})", result));
            }

            // Reads the signer's certificate from the file, and the X509Certificate2 wrapper
            // exposes its Subject and Issuer as strings; both are disposed.
            using (X509Certificate signed = X509Certificate.CreateFromSignedFile(path))
            using (X509Certificate2 certificate = new X509Certificate2(signed))
            {
                RequireMatch(certificate.Subject, SignerPattern, "The installer is signed by");
                RequireMatch(certificate.Issuer, IssuerPattern, "The installer's certificate is issued by");
            }
        }

        /// <summary>
        /// The failure message carries the actual value, so the log shows which signer or issuer
        /// was found.
        /// </summary>
        static void RequireMatch(string value, string pattern, string what)
        {
            if (!Regex.IsMatch(value, pattern, RegexOptions.CultureInvariant))
            {
                throw new UpdateTrustException(what + " " + value);
            }
        }

        [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", ExactSpelling = true)]
        static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WinTrustData pWVTData);

        /// <summary>
        /// Sequential layout keeps the native field order, and cbStruct tells the API which size of
        /// structure it was given.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct WinTrustFileInfo
        {
            public uint cbStruct;
            public IntPtr pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct WinTrustData
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile; // points at a WinTrustFileInfo; dwUnionChoice says which member this is
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        static int CheckWinTrust(string path)
        {
            // Both the path and the file-info structure go into unmanaged memory because the
            // native structures hold raw pointers to them; the outer finally frees both after both
            // calls.
            IntPtr pathPtr = Marshal.StringToHGlobalUni(path);
            IntPtr infoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());

            try
            {
                // fDeleteOld is false because the block is freshly allocated and holds nothing to
                // release.
                Marshal.StructureToPtr(new WinTrustFileInfo
                {
                    cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
                    pcwszFilePath = pathPtr
                }, infoPtr, false);

                WinTrustData data = new WinTrustData
                {
                    cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
                    dwUIChoice = WTD_UI_NONE,
                    fdwRevocationChecks = WTD_REVOKE_NONE,
                    dwUnionChoice = WTD_CHOICE_FILE,
                    pFile = infoPtr,
                    dwStateAction = WTD_STATEACTION_VERIFY
                };

                // Copied into a local because a static readonly field cannot be passed by ref.
                Guid action = GenericVerifyV2;
                try
                {
                    return WinVerifyTrust(NoWindow, ref action, ref data);
                }
                finally
                {
                    // State data would otherwise leak for the lifetime of the process.
                    data.dwStateAction = WTD_STATEACTION_CLOSE;
                    // Runs even if the verify call threw, and its result is ignored; only the
                    // verify result decides trust.
                    WinVerifyTrust(NoWindow, ref action, ref data);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(infoPtr);
                Marshal.FreeHGlobal(pathPtr);
            }
        }
    }
}
