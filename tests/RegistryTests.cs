/*
 * Tests registry persistence of Settings and ServerSettings, plus XML export and import. The
 * constructor and Dispose both delete the settings tree, so each test starts from nothing. The
 * registry paths come from private constants of RegistrySettingsLoader, read by reflection, so the
 * tests look exactly where the loader writes. Sample builds a fully populated Settings, and
 * AssertSameAsSample checks it after a round trip, including defaults the sample never set.
 * Several tests write raw registry values to check how Load treats an older single-server layout
 * and out-of-range input.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

namespace CydaLix.PINsafeTools.Tests
{
    /// <summary>
    /// Every test that touches the registry stands here, so that xunit runs them one at a time.
    /// Each starts from a cleared tree and clears it when done.
    /// </summary>
    public class RegistryTests : IDisposable
    {
        /// <summary>
        /// Both paths are relative to HKEY_CURRENT_USER; KeyPath is the child key that holds the
        /// settings.
        /// </summary>
        private static readonly string ParentPath = @"Software\" + LoaderConstant("CYDALIX");
        private static readonly string KeyPath = ParentPath + @"\" + LoaderConstant("PINSAFE_TASKBAR");

        public RegistryTests()
        {
            new Settings().DeleteSettings();
        }

        public void Dispose()
        {
            new Settings().DeleteSettings();
        }

        /// <summary>
        /// If the named field is missing, GetField returns null and the call throws while the
        /// static paths are being initialised.
        /// </summary>
        private static string LoaderConstant(string name)
        {
            return (string)typeof(RegistrySettingsLoader)
                .GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        /// <summary>
        /// CreateSubKey opens the key writable and creates it if absent, so reading after a delete
        /// gives an empty key rather than null.
        /// </summary>
        private static RegistryKey OpenKey(string subKey = null)
        {
            return Registry.CurrentUser.CreateSubKey(subKey == null ? KeyPath : KeyPath + @"\" + subKey);
        }

        private static Settings Sample()
        {
            var settings = new Settings
            {
                new ServerSettings("gamma")
                {
                    ConnectionType = ServerType.IIS, Server = "iis.example", UseAutomaticProxy = false, Proxy = "proxy:3128"
                },
                new ServerSettings("beta") { ConnectionType = ServerType.ISA, Server = "isa.example", Port = "443", SslEnabled = true }
            };
            settings.Username = "bob";
            settings.PermitSelfSigned = true;
            settings.RemoveDomain = true;
            settings.CloseDelay = 30;
            settings.HelpUrl = "http://help.example/";
            settings.ResetPinUrl = "";
            settings.ShowBorder = true;
            settings.ImageScale = 1.25;
            settings.ProgramRunType = RunType.OnShow;
            settings.ProgramToRun = "/bin/true";
            settings.ProgramArguments = "-x";
            settings.ProgramWorkingDirectory = "/tmp";
            settings.ImageLocationX = 10;
            settings.ImageLocationY = 20;
            settings.PositiveIDEnabled = true;
            return settings;
        }

        private static void AssertSameAsSample(Settings loaded)
        {
            Assert.Equal("bob", loaded.Username);
            Assert.True(loaded.PermitSelfSigned);
            Assert.False(loaded.UseTLS);
            Assert.True(loaded.RemoveDomain);
            Assert.Equal(30, loaded.CloseDelay);
            Assert.Equal("http://help.example/", loaded.HelpUrl);
            Assert.Equal("", loaded.ResetPinUrl);
            Assert.True(loaded.ShowBorder);
            Assert.Equal(1.25, loaded.ImageScale);
            Assert.Equal(RunType.OnShow, loaded.ProgramRunType);
            Assert.Equal("/bin/true", loaded.ProgramToRun);
            Assert.Equal("-x", loaded.ProgramArguments);
            Assert.Equal("/tmp", loaded.ProgramWorkingDirectory);
            Assert.Equal(10, loaded.ImageLocationX);
            Assert.Equal(20, loaded.ImageLocationY);
            Assert.True(loaded.PositiveIDEnabled);

            // The servers keep insertion order, gamma before beta, not alphabetical order.
            Assert.Equal(new[] { "gamma", "beta" }, loaded.ServerNames);
            ServerSettings gamma = loaded[0], beta = loaded[1];
            Assert.Equal(1, beta.Index);
            Assert.Equal(ServerType.IIS, gamma.ConnectionType);
            Assert.Equal("http://iis.example:8080/pinsafe", gamma.Url);
            Assert.False(gamma.UseAutomaticProxy);
            Assert.Equal("proxy:3128", gamma.Proxy);
            Assert.Equal(ServerType.ISA, beta.ConnectionType);
            Assert.Equal("https://isa.example:443", beta.Url);
            Assert.True(beta.UseAutomaticProxy);
            Assert.True(beta.NoProxy);
        }

        /// <summary>
        /// Shows the value kinds written: booleans as "True" strings, CloseDelay as an integer, the
        /// scale as a percent string (1.25 gives "125"), and Servers as a string array. Each server
        /// gets its own subkey, where flags are stored as 0 or 1.
        /// </summary>
        [Fact]
        public void SaveWritesValuesServerListAndOneSubkeyPerServer()
        {
            Sample().Save();
            using (RegistryKey key = OpenKey())
            {
                Assert.Equal("bob", key.GetValue("Username"));
                Assert.Equal("True", key.GetValue("PermitSelfSigned"));
                Assert.Equal(30, key.GetValue("CloseDelay"));
                Assert.Equal("125", key.GetValue("ImageScalePercent"));
                Assert.Equal("OnShow", key.GetValue("ProgramRunType"));
                Assert.Equal(new[] { "gamma", "beta" }, key.GetValue("Servers"));
            }
            using (RegistryKey gamma = OpenKey("gamma"))
            {
                Assert.Equal("IIS", gamma.GetValue("ConnectionType"));
                Assert.Equal("iis.example", gamma.GetValue("Server"));
                Assert.Equal("8080", gamma.GetValue("Port"));
                Assert.Equal(0, gamma.GetValue("UseAutomaticProxy"));
                Assert.Equal("proxy:3128", gamma.GetValue("ProxyServer"));
            }
            using (RegistryKey beta = OpenKey("beta"))
            {
                Assert.Equal(1, beta.GetValue("SSLEnabled"));
                // beta has no manual proxy, so no ProxyServer value is written at all.
                Assert.Null(beta.GetValue("ProxyServer"));
            }
        }

        [Fact]
        public void SaveThenLoadGivesBackEverything()
        {
            Sample().Save();
            var loaded = new Settings();
            loaded.Load();
            AssertSameAsSample(loaded);
        }

        /// <summary>
        /// No Save call is made; setting these three properties must write to the registry at once,
        /// with the boolean stored as 1.
        /// </summary>
        [Fact]
        public void SettersWriteAtOnce()
        {
            var settings = new Settings();
            settings.ImageLocationX = 42;
            settings.ImageLocationY = 43;
            settings.PositiveIDEnabled = true;
            using (RegistryKey key = OpenKey())
            {
                Assert.Equal(42, key.GetValue("ImageLocationX"));
                Assert.Equal(43, key.GetValue("ImageLocationY"));
                Assert.Equal(1, key.GetValue("PositiveIDEnabled"));
            }
        }

        /// <summary>
        /// Older layout: one server's values sit directly in the main key, with a port and path
        /// value for each connection type. The test below expects ConnectionType 1 to load as IIS.
        /// </summary>
        private static void WriteOlderLayout()
        {
            using (RegistryKey key = OpenKey())
            {
                key.SetValue("ConnectionType", 1);
                key.SetValue("Server", "old.example");
                foreach (string type in new[] { "Direct", "IIS", "ISA", "Proxied" })
                {
                    key.SetValue(type + "Port", type + "-port");
                    key.SetValue(type + "Path", type + "-path");
                }
                key.SetValue("SSLEnabled", 0);
            }
        }

        [Fact]
        public void OlderLayoutLoadsAsOneDefaultServerAndSavesWithoutItsPortAndPath()
        {
            WriteOlderLayout();
            var settings = new Settings();
            settings.Load();
            Assert.Equal(new[] { "default" }, settings.ServerNames);
            Assert.Equal(ServerType.IIS, settings[0].ConnectionType);
            Assert.Equal("http://old.example:IIS-port/IIS-path", settings[0].Url);

            using (RegistryKey key = OpenKey())
            {
                key.DeleteValue("IISPort");
                key.DeleteValue("IISPath");
            }
            settings.Load();
            settings.Save();
            var loaded = new Settings();
            loaded.Load();
            Assert.Equal(new[] { "default" }, loaded.ServerNames);
            Assert.Equal("http://old.example:/", loaded[0].Url);
        }

        [Fact]
        public void LoadChecksScaleRangeAndEmptiesProgramForNever()
        {
            // "125" loads as 1.25, while the out-of-range "600" and the non-number "big" both fall
            // back to 1.0.
            foreach (var scale in new[] { Tuple.Create("125", 1.25), Tuple.Create("600", 1.0), Tuple.Create("big", 1.0) })
            {
                using (RegistryKey key = OpenKey()) key.SetValue("ImageScalePercent", scale.Item1);
                var settings = new Settings();
                settings.Load();
                Assert.Equal(scale.Item2, settings.ImageScale);
            }
            // "Sometimes" is not a RunType name and loads as Never. With Never, Load empties the
            // program, arguments and directory even though values are stored. The directory is
            // stored under "WorkingDirectory".
            foreach (string runType in new[] { "Never", "Sometimes" })
            {
                using (RegistryKey key = OpenKey())
                {
                    key.SetValue("ProgramRunType", runType);
                    key.SetValue("ProgramToRun", "/bin/true");
                    key.SetValue("ProgramArguments", "-x");
                    key.SetValue("WorkingDirectory", "/tmp");
                }
                var settings = new Settings();
                settings.Load();
                Assert.Equal(RunType.Never, settings.ProgramRunType);
                Assert.Equal("", settings.ProgramToRun);
                Assert.Equal("", settings.ProgramArguments);
                Assert.Equal("", settings.ProgramWorkingDirectory);
            }
        }

        /// <summary>
        /// Delete removes the named values and every server subkey, and empties the in-memory
        /// server list. The second half checks that the older single-server values are removed too.
        /// </summary>
        [Fact]
        public void DeleteRemovesNamedValuesAndServerKeysOfEitherLayout()
        {
            Settings settings = Sample();
            settings.Save();
            settings.Delete();
            Assert.Equal(0, settings.ServerCount);
            using (RegistryKey key = OpenKey())
            {
                Assert.Null(key.GetValue("Username"));
                Assert.Null(key.GetValue("Servers"));
                Assert.Equal(0, key.SubKeyCount);
            }

            WriteOlderLayout();
            settings.Delete();
            using (RegistryKey key = OpenKey())
            {
                Assert.Null(key.GetValue("Server"));
                Assert.Null(key.GetValue("IISPort"));
                Assert.Null(key.GetValue("SSLEnabled"));
            }
        }

        /// <summary>
        /// The parent key is removed only when nothing else is left in it; the extra "Other" value
        /// keeps it alive.
        /// </summary>
        [Fact]
        public void DeleteSettingsRemovesTreeAndParentOnlyWhenEmpty()
        {
            Sample().Save();
            new Settings().DeleteSettings();
            Assert.Null(Registry.CurrentUser.OpenSubKey(ParentPath));

            Sample().Save();
            using (RegistryKey parent = Registry.CurrentUser.OpenSubKey(ParentPath, true)) parent.SetValue("Other", 1);
            try
            {
                new Settings().DeleteSettings();
                Assert.Null(Registry.CurrentUser.OpenSubKey(KeyPath));
                Assert.NotNull(Registry.CurrentUser.OpenSubKey(ParentPath));
            }
            finally
            {
                // Removes the parent left behind by this test so later tests start clean; false
                // means a missing key does not throw.
                Registry.CurrentUser.DeleteSubKeyTree(ParentPath, false);
            }
        }

        [Fact]
        public void ExportThenImportGivesBackValuesAndServersInOrder()
        {
            // GetTempFileName creates an empty file, which ExportSettings then writes over.
            string file = Path.GetTempFileName();
            try
            {
                Sample().ExportSettings(file);
                AssertSameAsSample(Settings.ImportSettings(file));

                // A minimal document with only two elements: the invalid run type becomes Never,
                // and the program is emptied, as when loading from the registry.
                File.WriteAllText(file, "<Root><ProgramRunType>Sometimes</ProgramRunType><ProgramToRun>/bin/true</ProgramToRun></Root>");
                Settings imported = Settings.ImportSettings(file);
                Assert.Equal(RunType.Never, imported.ProgramRunType);
                Assert.Equal("", imported.ProgramToRun);
            }
            finally
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// Uses the loader directly to save and load a single server's subkey; ToString compares
        /// name and URL together.
        /// </summary>
        [Fact]
        public void LoaderRoundTripsOneServerAndDropsAutomaticOrEmptyProxy()
        {
            SettingsLoader loader = SettingsLoaderFactory.Instance.GetLoader();
            var saved = new ServerSettings("one")
            {
                ConnectionType = ServerType.Proxied, Server = "p.example", Port = "81", Path = "auth",
                SslEnabled = true, UseAutomaticProxy = false, Proxy = "proxy:3128"
            };
            loader.SaveServerSettings(saved);
            var loaded = new ServerSettings("one");
            loader.LoadServerSettings(loaded);
            Assert.Equal(saved.ToString(), loaded.ToString());
            Assert.Equal(ServerType.Proxied, loaded.ConnectionType);
            Assert.Equal("proxy:3128", loaded.Proxy);

            // An automatic proxy with text and a manual proxy that is empty both load with Proxy
            // null, so in neither case is the proxy text kept.
            foreach (bool automatic in new[] { true, false })
            {
                saved.UseAutomaticProxy = automatic;
                saved.Proxy = automatic ? "proxy:3128" : "";
                loader.SaveServerSettings(saved);
                loader.LoadServerSettings(loaded);
                Assert.Equal(automatic, loaded.UseAutomaticProxy);
                Assert.Null(loaded.Proxy);
            }
        }
    }
}
