/*
 * Declares the WinHTTP P/Invoke signatures and marshalled structs used to read the current user's
 * Internet Explorer proxy settings, open a session, resolve a URL's proxy by auto-detection or by
 * a PAC script URL, and close the handle. CharSet.Auto selects the Unicode entry points and UTF-16
 * strings on Windows.
 */
using System;
using System.Runtime.InteropServices;

namespace SOLNENIA.WebLauncher {
    // The parts of winhttp.dll that ProxyServer uses.
    public static class Win32Api {
        public enum AutoProxyFlags {
            WINHTTP_AUTOPROXY_AUTO_DETECT = 1,
            WINHTTP_AUTOPROXY_CONFIG_URL = 2
        }

        /// <summary>
        /// Because this is a flag set, DHCP and DNS_A can be OR-ed to 3 to try both discovery
        /// methods.
        /// </summary>
        [Flags]
        public enum AutoDetectType {
            WINHTTP_AUTO_DETECT_TYPE_DHCP = 1,
            WINHTTP_AUTO_DETECT_TYPE_DNS_A = 2
        }

        /// <summary>
        /// Sequential layout means the field order must match the native struct exactly; reordering
        /// fields would misalign the data.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct WINHTTP_CURRENT_USER_IE_PROXY_CONFIG {
            /// <summary>
            /// A C# bool marshals by default as a 4-byte Win32 BOOL, which matches the native
            /// field.
            /// </summary>
            public bool fAutoDetect;
            public string lpszAutoConfigUrl;
            public string lpszProxy;
            public string lpszProxyBypass;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct WINHTTP_AUTOPROXY_OPTIONS {
            public AutoProxyFlags dwFlags;
            public AutoDetectType dwAutoDetectFlags;
            public string lpszAutoConfigUrl;
            /// <summary>
            /// The reserved fields stay in place so that fAutoLogonIfChallenged lines up with its
            /// native offset.
            /// </summary>
            public IntPtr lpvReserved;
            public int dwReserved;
            public bool fAutoLogonIfChallenged;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct WINHTTP_PROXY_INFO {
            public int dwAccessType;
            public string lpszProxy;
            public string lpszProxyBypass;
        }

        /// <summary>
        /// SetLastError lets callers read the Win32 error code through Marshal.GetLastWin32Error
        /// after a false return.
        /// </summary>
        [DllImport("winhttp.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool WinHttpGetIEProxyConfigForCurrentUser(ref WINHTTP_CURRENT_USER_IE_PROXY_CONFIG config);

        /// <summary>
        /// On failure this returns IntPtr.Zero. A non-zero handle must be released with
        /// WinHttpCloseHandle.
        /// </summary>
        [DllImport("winhttp.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern IntPtr WinHttpOpen(string agent, int accessType, IntPtr proxy, IntPtr bypass, int flags);

        [DllImport("winhttp.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool WinHttpGetProxyForUrl(IntPtr session, string url, ref WINHTTP_AUTOPROXY_OPTIONS options, ref WINHTTP_PROXY_INFO info);

        [DllImport("winhttp.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool WinHttpCloseHandle(IntPtr handle);
    }
}
