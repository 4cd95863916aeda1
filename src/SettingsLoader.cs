using System;
using Microsoft.Win32;

namespace CydaLix.PINsafeTools
{
    /// <summary>
    /// Implementers should update the settings storage.  This can be
    /// a file, registry, or XML (for web).
    /// Use the SettingsLoaderFactory to obtain the appropriate instance
    /// </summary>
    interface SettingsLoader
    {
        /// <summary>
        /// Loads the settings from storage into the memory model.
        /// </summary>
        void LoadSettings(Settings settings);
        /// <summary>
        /// Persists the memory model back to storage.
        /// </summary>
        void SaveSettings(Settings settings);
        /// <summary>
        /// Performs partial load of only one server
        /// </summary>
        void LoadServerSettings(ServerSettings serverSet);
        /// <summary>
        /// Performs partial save for just one server
        /// </summary>
        void SaveServerSettings(ServerSettings serverSet);
        /// <summary>
        /// Deletes specific settings from storage.
        /// </summary>
        void DeleteSettings(Settings settings);
        /// <summary>
        /// Update only the image location so you don't have to save everything just for one value.
        /// </summary>
        void UpdateImageLocationX(int value);
        /// <summary>
        /// Update only the image location so you don't have to save everything just for one value.
        /// </summary>
        void UpdateImageLocationY(int value);

        void UpdatePIDEnabled(bool value);

        void Clear();
    }

    /// <summary>
    /// Implementation of a registry based settings loader.
    /// </summary>
    class RegistrySettingsLoader : SettingsLoader
    {
        
        #region Keys for registry values
        const string ISA_PORT = "ISAPort";
        const string PROXIED_PATH = "ProxiedPath";

        const string POSITIVE_ID_ENABLED = "PositiveIDEnabled";
        const string USERNAME = "Username";
        const string PERMIT_SELF_SIGNED = "PermitSelfSigned";
        const string USE_TLS = "UseTLS";
        const string REMOVE_DOMAIN = "RemoveDomain";
        const string IMAGE_LOCATION_X = "ImageLocationX";
        const string IMAGE_LOCATION_Y = "ImageLocationY";
        const string CLOSE_DELAY = "CloseDelay";
        const string HELP_URL = "HelpUrl";
        const string RESET_PIN_URL = "ResetPinUrl";
        const string SHOW_BORDER = "ShowBorder";
        const string IMAGE_SCALE_PERCENT = "ImageScalePercent";

        const string SERVERS = "Servers";
        // old server values

        const string CONNECTION_TYPE = "ConnectionType";
        const string SERVER = "Server";
        const string PORT = "Port";
        const string PATH = "Path";
        const string SSL_ENABLED = "SSLEnabled";
        const string USE_AUTOMATIC_PROXY = "UseAutomaticProxy";
        const string PROXY_SERVER = "ProxyServer";

        const string DIRECT_PORT = "DirectPort";
        const string DIRECT_PATH = "DirectPath";
        const string IIS_PORT = "IISPort";
        const string IIS_PATH = "IISPath";
        const string PROXIED_PORT = "ProxiedPort";
        const string CYDALIX = "CydaLix";
        const string SOFTWARE = "Software";
        const string PINSAFE_TASKBAR = "PINsafeTaskbar";

        const string PROGRAM_TO_RUN = "ProgramToRun";
        const string PROGRAM_RUN_TYPE = "ProgramRunType";
        const string PROGRAM_ARGUMENTS = "ProgramArguments";
        const string PROG_WORKING_DIR = "WorkingDirectory";

        #endregion
        /// <summary>
        /// Opens HKCU\Software\CydaLix\PINsafeTaskbar for writing and creates any missing level.
        /// Returns null if a level cannot be opened. The intermediate keys are disposed here, but
        /// the caller owns the returned key and must dispose it.
        /// </summary>
        private static RegistryKey OpenKey()
        {
            using (RegistryKey softKey = GetSoftwareKey())
            {
                if (softKey == null) return null;
                using (RegistryKey cydalixKey = softKey.CreateSubKey(CYDALIX))
                {
                    return cydalixKey == null ? null : cydalixKey.CreateSubKey(PINSAFE_TASKBAR);
                }
            }
        }

        /// <summary>
        /// Opened writable so that CreateSubKey and DeleteSubKey work on it. Returns null if the
        /// Software key is missing.
        /// </summary>
        private static RegistryKey GetSoftwareKey()
        {
            return Registry.CurrentUser.OpenSubKey(SOFTWARE, true);
        }

        /// <summary>
        /// Creates any missing level through OpenKey, then opens the same key read-only. Under
        /// Mono, two writable keys to one path share a handle, so a setter that writes through its
        /// own loader would close a writable key held here; a read-only key stays open.
        /// </summary>
        private static RegistryKey OpenReadOnlyKey()
        {
            using (RegistryKey key = OpenKey())
            {
                if (key == null) return null;
            }
            return Registry.CurrentUser.OpenSubKey(SOFTWARE + "\\" + CYDALIX + "\\" + PINSAFE_TASKBAR, false);
        }

        /// <summary>
        /// Writes the top-level values first, then the ordered server name list, then one subkey
        /// per server. LoadSettings reads back only the subkeys whose names appear in the Servers
        /// list.
        /// </summary>
        public void SaveSettings(Settings settings)
        {
            // create a subkey for each server
            using (RegistryKey key = OpenKey())
            {
                if (key == null) return;
                SetValue(key, USERNAME, settings.Username);
                SetValue(key, PERMIT_SELF_SIGNED, settings.PermitSelfSigned);
                SetValue(key, USE_TLS, settings.UseTLS);
                SetValue(key, REMOVE_DOMAIN, settings.RemoveDomain);
                SetValue(key, POSITIVE_ID_ENABLED, settings.PositiveIDEnabled);
                SetValue(key, IMAGE_LOCATION_X, settings.ImageLocationX);
                SetValue(key, IMAGE_LOCATION_Y, settings.ImageLocationY);
                SetValue(key, CLOSE_DELAY, settings.CloseDelay);
                SetValue(key, HELP_URL, settings.HelpUrl);
                SetValue(key, RESET_PIN_URL, settings.ResetPinUrl);
                SetValue(key, SHOW_BORDER, settings.ShowBorder);
                SetValue(key, PROGRAM_TO_RUN, settings.ProgramToRun);
                // Stored as the enum name so that LoadSettings can Enum.Parse it back; renaming a
                // RunType member makes older stored values fall back to Never.
                SetValue(key, PROGRAM_RUN_TYPE, settings.ProgramRunType.ToString());
                SetValue(key, PROGRAM_ARGUMENTS, settings.ProgramArguments);
                SetValue(key, PROG_WORKING_DIR, settings.ProgramWorkingDirectory);
                // Stored as a percentage string rather than through SetValue, so it is always
                // written. For example, a scale of 1.25 gives "125" and 0.3333 gives "33.33".
                key.SetValue(IMAGE_SCALE_PERCENT, (settings.ImageScale * 100.0).ToString("##0.##"));
                // Goes through SetValue as a multi-string; the array order becomes the server
                // order on load.
                SetValue(key, SERVERS, settings.ServerNames);
                foreach (ServerSettings svr in settings)
                {
                    SaveServerSettings(key, svr);
                }
            }
        }

        /// <summary>
        /// Sets the value of a registry key.  Handles strings, bools and arrays
        /// </summary>
        /// <param name="key">Key to set value in</param>
        /// <param name="name">Name of value to set</param>
        /// <param name="value">The object to set</param>
        private static void SetValue(RegistryKey key, string name, object value)
        {
            // Null values are skipped, so any value already in the registry under that name stays
            // unchanged.
            if (value == null) return;
            // Arrays are stored as REG_MULTI_SZ. Other values use the kind the registry infers:
            // ints become DWORDs, and bools and enums are stored as their ToString text, which the
            // readers accept.
            if (value is Array)
            {
                key.SetValue(name, value, RegistryValueKind.MultiString);
            }
            else
            {
                key.SetValue(name, value);
            }
        }

        /// <summary>
        /// Reads one server's subkey into serverSet. If the subkey is absent, the constructor
        /// defaults are kept.
        /// </summary>
        public void LoadServerSettings(ServerSettings serverSet)
        {
            using (RegistryKey key = OpenKey())
            {
                LoadServerSettings(key, serverSet);
            }
        }

        public void SaveServerSettings(ServerSettings serverSet)
        {
            using (RegistryKey key = OpenKey())
            {
                SaveServerSettings(key, serverSet);
            }
        }

        /// <summary>
        /// Called by the Settings.ImageLocationX setter, so every assignment, including those made
        /// while loading or importing, is written here at once.
        /// </summary>
        public void UpdateImageLocationX(int value)
        {
            using (RegistryKey key = OpenKey())
            {
                if (key == null) return;
                key.SetValue(IMAGE_LOCATION_X, value);
            }
        }

        public void UpdateImageLocationY(int value)
        {
            using (RegistryKey key = OpenKey())
            {
                key.SetValue(IMAGE_LOCATION_Y, value);
            }
        }

        public void UpdatePIDEnabled(bool value)
        {
            using (RegistryKey key = OpenKey())
            {
                // Stored as 1 or 0; GetBoolRegistryValue reads any non-zero DWORD as true.
                key.SetValue(POSITIVE_ID_ENABLED, value ? 1 : 0);
            }
        }

        /// <summary>
        /// Removes the whole PINsafeTaskbar tree, and then the CydaLix key if nothing else is left
        /// under it.
        /// </summary>
        public void Clear()
        {
            using (RegistryKey software = GetSoftwareKey())
            {
                if (software == null) return;
                using (RegistryKey key = software.OpenSubKey(CYDALIX, true))
                {
                    if (key == null) return;
                    // A missing tree is not an error, so Clear can run on a first start or twice.
                    key.DeleteSubKeyTree(PINSAFE_TASKBAR, false);
                    // Checked after the tree is removed, so the CydaLix key is deleted only when it
                    // holds no other subkeys or values.
                    bool cydalixKeyEmpty = (key.SubKeyCount == 0 && key.ValueCount == 0);
                    // Closed before the parent deletes it.
                    key.Close();
                    if (cydalixKeyEmpty)
                    {
                        software.DeleteSubKey(CYDALIX);
                    }
                }
            }
        }

        /// <summary>
        /// Each server gets a subkey named after the server, so Name must be usable as a registry
        /// key name.
        /// </summary>
        private static void SaveServerSettings(RegistryKey key, ServerSettings serverSet)
        {
            using (RegistryKey serverKey = key.CreateSubKey(serverSet.Name))
            {
                if (serverKey == null) return;
                // ConnectionType is an enum, so it is stored as its name string; both loaders
                // accept either a name or a DWORD.
                serverKey.SetValue(CONNECTION_TYPE, serverSet.ConnectionType);
                serverKey.SetValue(SERVER, serverSet.Server);
                // Port and Path are strings and are read back with string casts. The older layout
                // can load them as null, which SetValue refuses, so null is stored as "".
                serverKey.SetValue(PORT, serverSet.Port ?? "");
                serverKey.SetValue(PATH, serverSet.Path ?? "");
                serverKey.SetValue(SSL_ENABLED, serverSet.SslEnabled ? 1 : 0);
                serverKey.SetValue(USE_AUTOMATIC_PROXY, serverSet.UseAutomaticProxy ? 1 : 0);
                // A proxy is kept only when it is configured manually. In every other case the
                // value is removed so that no earlier proxy is read back; passing false means a
                // missing value does not throw.
                if (!serverSet.UseAutomaticProxy && !serverSet.NoProxy)
                {
                    serverKey.SetValue(PROXY_SERVER, serverSet.Proxy);
                }
                else
                {
                    serverKey.DeleteValue(PROXY_SERVER, false);
                }
            }
        }

        public void LoadSettings(Settings settings)
        {
            using (RegistryKey key = OpenReadOnlyKey())
            {
                if (key == null) return;
                // Read before Clear, because Clear empties only the server list.
                settings.Username = (string) key.GetValue(USERNAME, "");
                settings.Clear();

                settings.PermitSelfSigned = GetBoolRegistryValue(key, PERMIT_SELF_SIGNED, true);
                settings.UseTLS = GetBoolRegistryValue(key, USE_TLS, true);
                settings.RemoveDomain = GetBoolRegistryValue(key, REMOVE_DOMAIN, true);
                // -1 means no position has been saved. Through the property setter, this value is
                // also written straight back to the registry.
                settings.ImageLocationX = (int) key.GetValue(IMAGE_LOCATION_X, -1);
                settings.ImageLocationY = (int) key.GetValue(IMAGE_LOCATION_Y, -1);
                // The default keeps the image window open for 120 when nothing is stored.
                settings.CloseDelay = (int) key.GetValue(CLOSE_DELAY, 120);
                settings.PositiveIDEnabled = GetBoolRegistryValue(key, POSITIVE_ID_ENABLED, false);
                settings.HelpUrl = (string) key.GetValue(HELP_URL, "");
                settings.ResetPinUrl = (string)key.GetValue(RESET_PIN_URL, "");
                settings.ShowBorder = GetBoolRegistryValue(key, SHOW_BORDER, true);
                settings.ProgramToRun = (string) key.GetValue(PROGRAM_TO_RUN, "");
                settings.ProgramArguments = (string) key.GetValue(PROGRAM_ARGUMENTS, "");
                settings.ProgramWorkingDirectory = (string) key.GetValue(PROG_WORKING_DIR, "");

                RunType runType;
                try
                {
                    // The parse is case-sensitive; an unknown name falls back to Never.
                    runType = (RunType)Enum.Parse(typeof(RunType), (string)key.GetValue(PROGRAM_RUN_TYPE, "Never"));
                }
                catch (ArgumentException)
                {
                    runType = RunType.Never;
                }
                settings.ProgramRunType = runType;
                // Never discards any stored program details, so the in-memory settings hold no
                // launch data.
                if (runType == RunType.Never)
                {
                    settings.ProgramToRun = "";
                    settings.ProgramWorkingDirectory = "";
                    settings.ProgramArguments = "";
                }

                // The 100.0 default is a double and maps to a scale of 1.0. Values saved by
                // SaveSettings come back as strings and take the parse branch.
                object scaleObj = key.GetValue(IMAGE_SCALE_PERCENT, 100.0);
                double scale;
                if (scaleObj == null)
                {
                    settings.ImageScale = 1.0;
                }
                else if (scaleObj is double)
                {
                    settings.ImageScale = (double)scaleObj / 100.0;
                }
                else if (double.TryParse(scaleObj.ToString(), out scale))
                {
                    // ensure in an okay range
                    if (scale > 10 && scale <= 500)
                    {
                        // The percentage must be above 10 and at most 500. For example, "125"
                        // gives 1.25, while "5" or "600" falls back to 1.0.
                        settings.ImageScale = scale / 100.0;
                    }
                    else
                    {
                        settings.ImageScale = 1.0;
                    }
                }
                else
                {
                    settings.ImageScale = 1.0;
                }

                // find the server keys
                string[] serverNames = (string[])key.GetValue(SERVERS, null);

                object typeObj;
                ServerSettings svr;
                // Without a Servers list, the older single-server values stored directly on the
                // main key are read into one server named "default".
                if (serverNames == null || serverNames.Length == 0)
                {
                    // No new values.  Look for old ones.
                    svr = new ServerSettings("default");

                    // Accepts a DWORD or a name. Enum.Parse ignores case here and throws on an
                    // unknown name.
                    typeObj = key.GetValue(CONNECTION_TYPE, ServerType.Direct);
                    if (typeObj == null)
                    {
                        svr.ConnectionType = ServerType.Direct;
                    }
                    else if (typeObj is int)
                    {
                        svr.ConnectionType = (ServerType)(int)typeObj;
                    }
                    else
                    {
                        svr.ConnectionType = (ServerType)Enum.Parse(typeof(ServerType), typeObj.ToString(), true);
                    }

                    svr.Server = (string)key.GetValue(SERVER, "");
                    switch (svr.ConnectionType)
                    {
                        case ServerType.Direct:
                            // Each connection type kept its own port and path; only the pair
                            // matching ConnectionType is read. Missing values become null.
                            svr.Port = (string)key.GetValue(DIRECT_PORT);
                            svr.Path = (string)key.GetValue(DIRECT_PATH);
                            break;
                        case ServerType.IIS:
                            svr.Port = (string)key.GetValue(IIS_PORT);
                            svr.Path = (string)key.GetValue(IIS_PATH);
                            break;
                        // ISA has no path, so the constructor default path is kept.
                        case ServerType.ISA:
                            svr.Port = (string)key.GetValue(ISA_PORT);
                            break;
                        case ServerType.Proxied:
                            svr.Port = (string)key.GetValue(PROXIED_PORT);
                            svr.Path = (string)key.GetValue(PROXIED_PATH);
                            break;
                    }
                    // The value must be a DWORD if present; SSL defaults to on when it is missing.
                    svr.SslEnabled = ((int)key.GetValue(SSL_ENABLED, 1)) == 1;
                    settings.AddServer(svr);
                }
                else
                {
                    // New Code
                    foreach (string serverKeyName in serverNames)
                    {
                        // Servers are added in list order, which fixes each one's Index.
                        svr = new ServerSettings(serverKeyName);
                        LoadServerSettings(key, svr);
                        settings.AddServer(svr);
                    }
                }
            }
        }

        /// <summary>
        /// Accepts a DWORD (non-zero is true) or text that bool.TryParse understands, such as
        /// "True" or "false". Anything else, or a missing value, gives defVal.
        /// </summary>
        private static bool GetBoolRegistryValue(RegistryKey key, string keyName, bool defVal)
        {
            bool val;
            object obj = key.GetValue(keyName);
            if (obj == null)
            {
                val = defVal;
            }
            else if (obj is int)
            {
                val = ((int)obj) != 0;
            }
            else
            {
                if (!bool.TryParse(obj.ToString(), out val))
                {
                    val = defVal;
                }
            }
            return val;
        }

        private static void LoadServerSettings(RegistryKey key, ServerSettings serverSet)
        {
            using (RegistryKey serverKey = key.OpenSubKey(serverSet.Name))
            {
                if (serverKey == null) return;
                object typeObj = serverKey.GetValue(CONNECTION_TYPE, ServerType.Direct);
                if (typeObj == null)
                {
                    serverSet.ConnectionType = ServerType.Direct;
                }
                else if (typeObj is int)
                {
                    serverSet.ConnectionType = (ServerType)(int)typeObj;
                }
                else
                {
                    serverSet.ConnectionType = (ServerType)Enum.Parse(typeof(ServerType), typeObj.ToString(), true);
                }

                serverSet.Server = (string)serverKey.GetValue(SERVER, "");
                // Missing port and path become empty strings here, unlike the older layout, where
                // they become null.
                serverSet.Port = (string)serverKey.GetValue(PORT, "");
                serverSet.Path = (string)serverKey.GetValue(PATH, "");
                serverSet.SslEnabled = ((int)serverKey.GetValue(SSL_ENABLED, 1)) == 1;
                // Defaults to automatic proxy when the value is missing; with automatic proxy, any
                // stored proxy is ignored.
                serverSet.UseAutomaticProxy = ((int)serverKey.GetValue(USE_AUTOMATIC_PROXY, 1)) == 1;
                if (serverSet.UseAutomaticProxy)
                {
                    serverSet.Proxy = null;
                }
                else
                {
                    serverSet.Proxy = (string)serverKey.GetValue(PROXY_SERVER, null);
                    // An empty proxy string is treated as no proxy, so NoProxy reports true.
                    if ("".Equals(serverSet.Proxy)) serverSet.Proxy = null;
                }
            }
        }

        /// <summary>
        /// Clears the in-memory servers before touching the registry. A named value that is
        /// missing is skipped, as either layout may lack some of them.
        /// </summary>
        public void DeleteSettings(Settings settings)
        {
            using (RegistryKey key = OpenKey())
            {
                settings.Clear();
                key.DeleteValue(USERNAME, false);
                key.DeleteValue(PERMIT_SELF_SIGNED, false);
                key.DeleteValue(POSITIVE_ID_ENABLED, false);
                // Read before the list value itself is deleted, to decide which layout to remove.
                string[] keys = (string[]) key.GetValue(SERVERS, null);
                key.DeleteValue(SERVERS, false);
                if (keys == null || keys.Length == 0)
                {
                    key.DeleteValue(CONNECTION_TYPE, false);
                    key.DeleteValue(SERVER, false);
                    key.DeleteValue(DIRECT_PORT, false);
                    key.DeleteValue(DIRECT_PATH, false);
                    key.DeleteValue(IIS_PORT, false);
                    key.DeleteValue(IIS_PATH, false);
                    key.DeleteValue(ISA_PORT, false);
                    key.DeleteValue(PROXIED_PORT, false);
                    key.DeleteValue(PROXIED_PATH, false);
                    key.DeleteValue(SSL_ENABLED, false);
                }
                else
                {
                    foreach (string svrKeyName in keys)
                    {
                        // DeleteSubKey throws if a server key has subkeys of its own; server keys
                        // hold only values.
                        key.DeleteSubKey(svrKeyName);
                    }
                }
            }
        }
    }

    /// <summary>
    /// GetLoader returns a new registry loader on every call; the loader keeps no state between
    /// calls.
    /// </summary>
    class SettingsLoaderFactory
    {
        private SettingsLoaderFactory()
        {
            // Do nothing
        }

        private static SettingsLoaderFactory instance;

        public static SettingsLoaderFactory Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new SettingsLoaderFactory();
                }
                return instance;
            }
        }

        public SettingsLoader GetLoader()
        {
            return new RegistrySettingsLoader();
        }
    }
}
