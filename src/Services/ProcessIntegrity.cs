/*
 * Reports whether the current process token carries a mandatory integrity label below Medium,
 * reading it through the Win32 token API. IsLowIntegrity opens the process token for query, calls
 * GetTokenInformation once for the size and once for the data, and reads the RID from the label's
 * SID. Every failure path, including an exception, returns false with integrityRid left at 0.
 */
using System;
using System.Runtime.InteropServices;

namespace PWOpener.Services {
    public static class ProcessIntegrity {
        /// <summary>
        /// These are the Win32 values for the named access right, token information class and
        /// Medium RID, and they are passed unchanged to the P/Invoke calls below.
        /// </summary>
        const uint TokenQuery = 0x0008;
        const int TokenIntegrityLevel = 25;
        const int MediumIntegrityRid = 0x2000;

        [DllImport("kernel32.dll")] static extern IntPtr GetCurrentProcess();
        [DllImport("advapi32.dll", SetLastError = true)] static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);
        [DllImport("advapi32.dll", SetLastError = true)] static extern bool GetTokenInformation(IntPtr tokenHandle, int tokenInformationClass, IntPtr tokenInformation, int tokenInformationLength, out int returnLength);
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// True, если процесс запущен с уровнем Mandatory Integrity Level ниже Medium
        /// (например, изолированный AppContainer или Protected Mode браузера).
        /// </summary>
        public static bool IsLowIntegrity(out int integrityRid) {
            integrityRid = 0;
            IntPtr token = IntPtr.Zero;
            try {
                if (!OpenProcessToken(GetCurrentProcess(), TokenQuery, out token)) return false;
                // The first call with a null buffer only fills size with the needed length, so its
                // false result is expected and ignored.
                GetTokenInformation(token, TokenIntegrityLevel, IntPtr.Zero, 0, out int size);
                // A size of zero means the query failed outright, and the process is then treated
                // as not low.
                if (size <= 0) return false;
                IntPtr buffer = Marshal.AllocHGlobal(size);
                try {
                    if (!GetTokenInformation(token, TokenIntegrityLevel, buffer, size, out _)) return false;
                    // TOKEN_MANDATORY_LABEL: { SID_AND_ATTRIBUTES Label; } — первым идёт указатель на SID.
                    // Последний подчинённый RID в SID мандатной метки — это и есть уровень целостности.
                    IntPtr sid = Marshal.ReadIntPtr(buffer);
                    // In a SID, byte 1 holds the sub-authority count and the sub-authorities start
                    // at offset 8, four bytes each. With a count of 1 the RID is read at 8 + 0 * 4
                    // = 8.
                    byte subAuthorities = Marshal.ReadByte(sid, 1);
                    integrityRid = Marshal.ReadInt32(sid, 8 + (subAuthorities - 1) * 4);
                    // For example, a RID of 0x1000 is below 0x2000 and yields true, while 0x2000
                    // or above yields false.
                    return integrityRid < MediumIntegrityRid;
                }
                finally {
                    Marshal.FreeHGlobal(buffer);
                }
            }
            catch {
                return false;
            }
            finally {
                // This also runs on the early returns above, so the token handle is closed on
                // every path once it was opened.
                if (token != IntPtr.Zero) CloseHandle(token);
            }
        }
    }
}
