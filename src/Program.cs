/*
 * Resolves each command-line URL's proxy through ProxyServer and prints one line per URL. A failed
 * lookup sets the exit code to 1 but does not stop the remaining URLs.
 */
using System;
using System.Diagnostics;

namespace SOLNENIA.WebLauncher {
    public static class Program {
        public static void Log(string message, EventLogEntryType type) {
            Console.Error.WriteLine("{0}: {1}", type, message);
        }

        public static int Main(string[] args) {
            if (args.Length == 0) {
                Console.Error.WriteLine("usage: WebLauncher.exe URL...");
                return 1;
            }
            int exitCode = 0;
            foreach (string url in args) {
                string[] proxy = null;
                if (ProxyServer.GetProxyForUrlUsingPac(url, ref proxy)) {
                    // A null list prints DIRECT. Otherwise the entries are joined with semicolons,
                    // so a:80 and b:8080 print as a:80;b:8080.
                    Console.WriteLine("{0} {1}", url, proxy == null ? "DIRECT" : string.Join(";", proxy));
                }
                else {
                    exitCode = 1;
                }
            }
            return exitCode;
        }
    }
}
