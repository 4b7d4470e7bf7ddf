/*
 * Asks WinHTTP which proxy the current user's Internet Explorer settings choose for a given URL,
 * and returns it as an array of proxy entries. The public overload calls a private one, which
 * reads the IE proxy configuration, opens a WinHTTP session, and resolves the proxy by
 * auto-detection or by a configured PAC file. Both of those routes build auto-proxy options and
 * pass them to a shared WinHttpGetProxyForUrl wrapper. Failures are logged as warnings with the
 * Win32 error code.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace SOLNENIA.WebLauncher {
    /// <summary>
    /// Only static members are exposed, and the private constructor prevents instances.
    /// </summary>
    public class ProxyServer {
        private ProxyServer() { }

        /// <summary>
        /// http://www.codeproject.com/Articles/2470/Get-IE-Proxy-Server-Settings
        /// http://blogs.msdn.com/b/wndp/archive/2005/09/13/PacFileSupportInWinHttp.aspx
        /// http://msdn.microsoft.com/en-us/library/aa383153(VS.85).aspx
        /// </summary>
        public static bool GetProxyForUrlUsingPac(string destinationUrl, ref string[] proxy) {
            // This starts empty, not null. If no lookup assigns it, Split returns one empty entry,
            // [""].
            string proxyServer = "";
            bool result = GetProxyForUrlUsingPac(destinationUrl, ref proxyServer);
            if (proxyServer == null) {
                proxy = null;
            }
            else {
                // WinHTTP can return several proxies separated by semicolons. For example,
                // "a:80;b:8080" becomes two entries.
                proxy = proxyServer.Split(';');
            }
            return result;
        }

        /// <summary>
        /// Returns false when the IE settings cannot be read, when the session fails to open, or
        /// when neither auto-detect nor a PAC URL is configured.
        /// </summary>
        static bool GetProxyForUrlUsingPac(string destinationUrl, ref string proxy) {
            Win32Api.WINHTTP_CURRENT_USER_IE_PROXY_CONFIG ieProxyConfig = new Win32Api.WINHTTP_CURRENT_USER_IE_PROXY_CONFIG();
            if (!Win32Api.WinHttpGetIEProxyConfigForCurrentUser(ref ieProxyConfig)) {
                Program.Log(string.Format("Error {0} in WinHttpGetIEProxyConfigForCurrentUser", Marshal.GetLastWin32Error()), EventLogEntryType.Warning);
                return (false);
            }

            // The agent string is "User", and both the access type and the flags are passed as 0.
            IntPtr session = Win32Api.WinHttpOpen("User", 0, IntPtr.Zero, IntPtr.Zero, 0);
            Win32Api.WINHTTP_PROXY_INFO wpi = new Win32Api.WINHTTP_PROXY_INFO();

            if (session != IntPtr.Zero) {
                bool returnvalue = false;
                // Auto-detect is checked before the PAC URL. When neither is set, returnvalue
                // stays false and proxy is left unchanged.
                if (ieProxyConfig.fAutoDetect)
                {
                    Program.Log("AutoDetect configured for proxy. Trying to autodetect the proxy server...", EventLogEntryType.Information);
                    returnvalue = GetAutoDetectProxy(session, destinationUrl, wpi, ref proxy);
                }
                else if (ieProxyConfig.lpszAutoConfigUrl != null)
                {
                    Program.Log($"Auto config for pac files detected. Trying determine proxy using the pac file in: {ieProxyConfig.lpszAutoConfigUrl}", EventLogEntryType.Information);
                    returnvalue = GetAutoConfigProxy(session, destinationUrl, ieProxyConfig.lpszAutoConfigUrl, wpi, ref proxy);
                }
                // The session is closed on both configured branches and on the unconfigured path
                // before returning.
                Win32Api.WinHttpCloseHandle(session);

                return returnvalue;
            }

            Program.Log(string.Format("Error {0} in WinHttpOpen.", Marshal.GetLastWin32Error()), EventLogEntryType.Warning);

            return false;
        }

        static bool GetAutoConfigProxy(IntPtr winHttpSession, string destinationUrl, string pacFileUrl, Win32Api.WINHTTP_PROXY_INFO wpi, ref string proxy) {
            Win32Api.WINHTTP_AUTOPROXY_OPTIONS wao = new Win32Api.WINHTTP_AUTOPROXY_OPTIONS();
            wao.dwFlags = Win32Api.AutoProxyFlags.WINHTTP_AUTOPROXY_CONFIG_URL;
            wao.dwAutoDetectFlags = 0;
            wao.lpszAutoConfigUrl = pacFileUrl;
            wao.lpvReserved = IntPtr.Zero;
            wao.dwReserved = 0;
            // If the PAC server challenges the request, WinHTTP may log on automatically with the
            // current user's credentials.
            wao.fAutoLogonIfChallenged = true;

            return GetProxyForUrl(winHttpSession, destinationUrl, wao, wpi, ref proxy);
        }

        static bool GetAutoDetectProxy(IntPtr winHttpSession, string destinationUrl, Win32Api.WINHTTP_PROXY_INFO wpi, ref string proxy) {
            Win32Api.WINHTTP_AUTOPROXY_OPTIONS wao = new Win32Api.WINHTTP_AUTOPROXY_OPTIONS();
            wao.dwFlags = Win32Api.AutoProxyFlags.WINHTTP_AUTOPROXY_AUTO_DETECT;
            // Discovery tries both DHCP and DNS A-record lookups.
            wao.dwAutoDetectFlags = Win32Api.AutoDetectType.WINHTTP_AUTO_DETECT_TYPE_DHCP | Win32Api.AutoDetectType.WINHTTP_AUTO_DETECT_TYPE_DNS_A;
            wao.lpszAutoConfigUrl = null;
            wao.lpvReserved = IntPtr.Zero;
            wao.dwReserved = 0;
            wao.fAutoLogonIfChallenged = true;

            return GetProxyForUrl(winHttpSession, destinationUrl, wao, wpi, ref proxy);
        }

        static bool GetProxyForUrl(IntPtr winHttpSession, string destinationUrl, Win32Api.WINHTTP_AUTOPROXY_OPTIONS wao, Win32Api.WINHTTP_PROXY_INFO wpi, ref string proxy) {
            // On failure, proxy keeps its previous value. On success, it takes lpszProxy, which
            // the public overload turns into a null array if it is null.
            if (!Win32Api.WinHttpGetProxyForUrl(winHttpSession, destinationUrl, ref wao, ref wpi)) {
                Program.Log(string.Format("Error {0} in WinHttpGetProxyForUrl", Marshal.GetLastWin32Error()), EventLogEntryType.Warning);
                return false;                
            }
            else {
                proxy = wpi.lpszProxy;
                return true;
            }
        }
    }
}
