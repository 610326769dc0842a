/*
 * Checks pieces used at start-up: the proxy.pac answer from the listener, and saving and loading
 * settings. The settings tests use their own XDMConfig on files under App.Root, not the shared
 * config.
 */
using System;
using System.IO;
using XDM.Net;
using Xunit;

namespace XDM.Tests
{
    [Collection("App")]
    public class StartTests
    {
        App app;

        public StartTests(App app)
        {
            this.app = app;
        }

        [Fact]
        public void TheWindowsListenerAnswersProxyPac()
        {
            // The PAC file is answered with HTTP/1.0, the proxy-autoconfig content type and a
            // FindProxyForURL function.
            string answer = App.Send("GET /proxy.pac HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n");
            Assert.StartsWith("HTTP/1.0 200 OK", answer);
            Assert.Contains("application/x-ns-proxy-autoconfig", answer);
            Assert.Contains("function FindProxyForURL(url, host)", answer);
        }

        [Fact]
        public void SettingsSavedAreLoadedBack()
        {
            string file = Path.Combine(App.Root, "round.cfg");
            var saved = new XDMConfig(file);
            saved.Dest_dir = "/d";
            saved.Temp_dir = "/t";
            saved.FileTypes = new[] { "ZIP", "ISO" };
            saved.maxConn = 3;
            saved.ScanPath = "/bin/scan";
            saved.showHidden = true;
            saved.dupAction = XDMConfig.OVERWRITE;
            saved.msedge = true;
            saved.operaActive = false;
            saved.Save();

            // A second instance reads the file back, so the values can only come from what was
            // saved.
            var loaded = new XDMConfig(file);
            loaded.Load();
            Assert.Equal("/d", loaded.Dest_dir);
            Assert.Equal(new[] { "ZIP", "ISO" }, loaded.FileTypes);
            Assert.Equal(3, loaded.maxConn);
            Assert.Equal("/bin/scan", loaded.ScanPath);
            // ScanArg was never set, so it comes back null.
            Assert.Null(loaded.ScanArg);
            Assert.True(loaded.showHidden);
            Assert.Equal(XDMConfig.OVERWRITE, loaded.dupAction);
            Assert.False(loaded.operaActive);
        }

        [Fact]
        public void SettingsWithAnotherIdentifierKeepTheDefaults()
        {
            string file = Path.Combine(App.Root, "old.cfg");
            // The file starts with XDM_ID_OLD followed by two strings; Load keeps the defaults:
            // Dest_dir stays null, maxConn stays 8 and FileTypes stays the default list.
            using (var w = new BinaryWriter(File.Create(file)))
            {
                w.Write(XDMConfig.XDM_ID_OLD);
                w.Write("/d");
                w.Write("/t");
            }
            var loaded = new XDMConfig(file);
            loaded.Load();
            Assert.Null(loaded.Dest_dir);
            Assert.Equal(8, loaded.maxConn);
            Assert.Equal(loaded.DefFileTypes, loaded.FileTypes);
        }
    }
}
