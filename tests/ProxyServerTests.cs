using System;
using System.IO;
using Xunit;

namespace SOLNENIA.WebLauncher.Tests {
    // One class, so that no two tests change the process-wide settings at once.
    public class ProxyServerTests {
        static string Script(string answer) {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "function FindProxyForURL(url, host) { return " + answer + "; }");
            return "file://" + path;
        }

        static string[] Lookup(string autoDetect, string wpadUrl, string autoConfigUrl, string url, bool found) {
            // Passing null deletes a variable, so each test starts with only the settings it
            // names.
            Environment.SetEnvironmentVariable("WINHTTP_AUTODETECT", autoDetect);
            Environment.SetEnvironmentVariable("WINHTTP_WPAD_URL", wpadUrl);
            Environment.SetEnvironmentVariable("WINHTTP_AUTOCONFIG_URL", autoConfigUrl);
            string[] proxy = null;
            Assert.Equal(found, ProxyServer.GetProxyForUrlUsingPac(url, ref proxy));
            return proxy;
        }

        [Fact]
        public void ScriptUrlGivesTheScriptsProxies() {
            string script = Script("host == 'intranet' ? 'DIRECT' : 'PROXY a:80; PROXY b:8080'");
            Assert.Equal(new[] { "a:80", "b:8080" }, Lookup(null, null, script, "http://x/", true));
            Assert.Null(Lookup(null, null, script, "http://intranet/", true));
        }

        [Fact]
        public void AutoDetectWinsOverScriptUrl() {
            // Both the WPAD URL and the script URL are set. Expecting w:1 shows that when
            // WINHTTP_AUTODETECT is 1, the WPAD script is used.
            Assert.Equal(new[] { "w:1" }, Lookup("1", Script("'PROXY w:1'"), Script("'PROXY a:80'"), "http://x/", true));
        }

        [Fact]
        public void MainPrintsALineForEachUrl() {
            // This leaves the script URL set, so Main's lookups in this test both answer a:80.
            Lookup(null, null, Script("'PROXY a:80'"), "http://x/", true);
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            Assert.Equal(0, Program.Main(new[] { "http://x/", "http://y/" }));
            Assert.Equal(string.Format("http://x/ a:80{0}http://y/ a:80{0}", output.NewLine), output.ToString());
            Assert.Equal(1, Program.Main(new string[0]));
        }

        [Fact]
        public void NoSettingGivesFalseAndOneEmptyEntry() {
            // A failed lookup leaves one empty string in the list rather than null.
            Assert.Equal(new[] { "" }, Lookup(null, null, null, "http://x/", false));
        }

        [Fact]
        public void UnfetchableScriptLogsAWarning() {
            StringWriter log = new StringWriter();
            Console.SetError(log);
            Lookup(null, null, "file:///missing.pac", "http://x/", false);
            Assert.Contains("Warning: Error 12167 in WinHttpGetProxyForUrl", log.ToString());
        }
    }
}
