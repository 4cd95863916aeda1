using System;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Xml;

namespace CydaLix.PINsafeTools
{
    /// <summary>
    /// Describes how to run a program when the msa picture appears
    /// </summary>
    public enum RunType
    {
        /// <summary>
        /// Persisted by name in both the registry and XML, so renaming a member changes what stored
        /// values parse to.
        /// </summary>
        Never,
        OnShow,
        OnNotFound,
        Always
    }

    /// <summary>
    /// Data object to include configuration settings.  Handles reading
    /// and writing to the various targets.
    /// </summary>
    public class Settings : IEnumerable
    {
        #region Keys for xml elements

        private const string USERNAME = "Username";
        private const string PERMIT_SELF_SIGNED = "PermitSelfSigned";
        private const string USE_TLS = "UseTLS";
        private const string REMOVE_DOMAIN = "RemoveDomain";
        private const string POSITIVE_ID_ENABLED = "PidEnabled";
        private const string IMAGE_LOCATION_X = "ImageLocationX";
        private const string IMAGE_LOCATION_Y = "ImageLocationY";
        private const string HELP_URL = "HelpUrl";
        private const string RESET_PIN_URL = "ResetPinUrl";
        private const string SHOW_BORDER = "ShowBorder";
        private const string IMAGE_SCALE_PERCENT = "ImageScalePercent";
        private const string CLOSE_DELAY = "CloseDelay";
        private const string PROGRAM_TO_RUN = "ProgramToRun";
        private const string PROGRAM_RUN_TYPE = "ProgramRunType";
        private const string PROGRAM_ARGUMENTS = "ProgramArguments";
        private const string PROG_WORKING_DIR = "WorkingDirectory";

        private const string SERVERS = "Servers";

        #endregion

        /// <summary>
        /// Keyed by server name and kept in list order, so servers can be looked up by position or
        /// by name. Names must be unique.
        /// </summary>
        private readonly OrderedDictionary servers;

        /// <summary>
        /// Constructor
        /// </summary>
        public Settings()
        {
            // Create the ordered server dictionary
            servers = new OrderedDictionary(1);

        }

        public ServerSettings this[int idx]
        {
            get
            {
                return (ServerSettings)servers[idx];
            }
        }

        public ServerSettings this[string name]
        {
            get
            {
                return (ServerSettings)servers[name];
            }
        }

        #region Properties
        /// <summary>
        /// Username to remember. Left blank if not in settings.
        /// </summary>
        public string Username { get; set; }
        /// <summary>
        /// True if PINsafeTaskbar will accept self-signed certificates.
        /// </summary>
        public bool PermitSelfSigned { get; set; }
        /// <summary>
        /// True of TLS/SSL is used
        /// </summary>
        public bool UseTLS { get; set; }
        /// <summary>
        /// True if the domain part is removed from the username
        /// </summary>
        public bool RemoveDomain { get; set; }
        /// <summary>
        /// Application to launch when PIN popup is shown
        /// </summary>
        public string ProgramToRun { get; set; }
        /// <summary>
        /// Should the program be launched?
        /// </summary>
        public RunType ProgramRunType { get; set; }
        /// <summary>
        /// Args that are passed to the application on start
        /// </summary>
        public string ProgramArguments { get; set; }
        /// <summary>
        /// The working directory the application will be launched in.
        /// This requires it to be an absolute path.
        /// </summary>
        public string ProgramWorkingDirectory { get; set; }

        private int imageLocationX = 0;

        /// <summary>
        /// Remember the last place the image was dragged to.
        /// </summary>
        public int ImageLocationX
        {
            get { return imageLocationX; }
            // Also writes the value to the registry at once through a new loader, so Load and
            // Import write it back as well.
            set 
            { 
                imageLocationX = value;
                Loader.UpdateImageLocationX(value);
            }
        }

        private int imageLocationY = 0;

        /// <summary>
        /// Remember the last place the image was dragged to.
        /// </summary>
        public int ImageLocationY
        {
            get { return imageLocationY; }
            set
            {
                imageLocationY = value;
                Loader.UpdateImageLocationY(value);
            }
        }

        /// <summary>
        /// 1.0 means 100 percent.
        /// </summary>
        private double imageScale;


        /// <summary>
        /// Returns the multiplier used for scaling images. Setting this value to 
        /// something less than 1.0 = shrink, more than 1.0 = grow
        /// </summary>
        public double ImageScale
        {
            get { return imageScale; }
            set { imageScale = value; }
        }

        /// <summary>
        /// Remember how long to keep the image window open.
        /// </summary>
        public int CloseDelay { get; set; }

        private bool pidEnabled;

        /// <summary>
        /// Is Positive ID enabled?
        /// </summary>
        public bool PositiveIDEnabled
        {
            get { return pidEnabled; }
            set
            {
                pidEnabled = value;
                // Writes to the registry at once. ImportFromXml sets the field instead, so
                // importing does not write this flag.
                Loader.UpdatePIDEnabled(value);
            }
        }

        public int ServerCount
        {
            get { return servers.Count; }
        }

        /// <summary>
        /// Returned in list order; SaveSettings stores this array as the Servers list.
        /// </summary>
        public string[] ServerNames
        {
            get
            {
                string[] serverNames = new string[ServerCount];
                for (int i = 0; i < ServerCount; ++i)
                {
                    serverNames[i] = ((ServerSettings)servers[i]).Name;
                }
                return serverNames;
            }
        }

        public string HelpUrl { get; set; }

        public string ResetPinUrl { get; set; }

        public bool ShowBorder { get; set; }

        public bool Configured
        {
            get
            {
                // Configured means at least one server exists and the first has a non-empty host.
                return (ServerCount > 0) && (this[0].Server != "");
            }
        }


        #endregion
        /// <summary>
        /// Creates a new server and adds it to the list
        /// </summary>
        /// <returns>The newly added and empty server</returns>
        public ServerSettings AddServer(string name)
        {
            // Returns null for an empty or duplicate name instead of throwing.
            if (string.IsNullOrEmpty(name) || servers.Contains(name)) return null;
            ServerSettings newServer = new ServerSettings(name);
            AddServer(newServer);
            return newServer;
        }

        /// <summary>
        /// Index is set to the count before adding, so it equals the new position. Adding a
        /// duplicate name throws ArgumentException.
        /// </summary>
        public void AddServer(ServerSettings newServer)
        {
            // Set it's index
            newServer.Index = ServerCount;
            // Add it to the servers dictionary
            servers.Add(newServer.Name, newServer);
            
        }

        /// <summary>
        /// Lets collection initializer syntax fill the list; objects that are not ServerSettings
        /// are ignored.
        /// </summary>
        public void Add(object o)
        {
            ServerSettings svr = o as ServerSettings;
            if (svr != null) AddServer(svr);
        }

        /// <summary>
        /// Clears the data set
        /// </summary>
        public void Clear()
        {
            servers.Clear();
        }

        public void Delete()
        {
            Loader.DeleteSettings(this);
        }

        /// <summary>
        /// Loads the data set from the default file
        /// </summary>
        public void Load()
        {
            Loader.LoadSettings(this);
        }
        /// <summary>
        /// Gets the settings loader instance used by the rest of the class
        /// </summary>
        private static SettingsLoader Loader
        {
            // Every access creates a fresh loader from the factory.
            get { return SettingsLoaderFactory.Instance.GetLoader(); }
        }

        /// <summary>
        /// Saves the data set back to the default file.
        /// </summary>
        public void Save()
        {
            Loader.SaveSettings(this);
        }

        /// <summary>
        /// Implement IEnumerable.GetEnumerator to be able to enumerate the servers
        /// using foreach
        /// </summary>
        /// <returns>IEnumerator of the servers</returns>
        IEnumerator IEnumerable.GetEnumerator()
        {
            // Yields servers in list order.
            return servers.Values.GetEnumerator();
        }

        /// <summary>
        /// Removes a server at a specified location in the servers list
        /// </summary>
        /// <param name="idx">Int specifiying the location of the server to 
        /// remove</param>
        public void RemoveServer(int idx)
        {
            // Later servers shift down one place, so they are renumbered from idx onward.
            servers.RemoveAt(idx);

            for (; idx < ServerCount; idx++)
            {
                this[idx].Index = idx;
            }
        }

        /// <summary>
        /// Moves the specified array index up in the order and doesn't save
        /// </summary>
        public void MoveServerUp(int idx)
        {
            // idx must be at least 1. For example, moving idx 2 in [A,B,C] gives [A,C,B], and the
            // displaced server takes index idx.
            ServerSettings tmp = this[idx];
            servers.RemoveAt(idx);
            servers.Insert(idx - 1, tmp.Name, tmp);
            this[idx].Index = idx;
            tmp.Index = idx - 1;
        }

        /// <summary>
        /// Moves the specified array index down in the order and doesn't save
        /// </summary>
        public void MoveServerDown(int idx)
        {
            // idx must be at most ServerCount - 2; the displaced server moves back to idx.
            ServerSettings tmp = this[idx]; // keep tmp reference to this
            servers.RemoveAt(idx);
            servers.Insert(idx + 1, tmp.Name, tmp); // put tmp back in at idx+1
            this[idx].Index = idx;
            tmp.Index = idx + 1; // set tmp's index to idx+1
        }

        /// <summary>
        /// Changes the key name to a different value.
        /// </summary>
        public bool UpdateServerName(ServerSettings server, string name)
        {
            // Only the instance actually stored under its name can be renamed.
            if (!servers.Contains(server.Name) || this[server.Name] != server) return false;
            if (server.Name.Equals(name)) return true;
            if (string.IsNullOrEmpty(name)) return false;
            if (servers.Contains(name)) return false;

            // Relies on Index matching the position, so the server keeps its place in the order.
            int idx = server.Index;
            servers.RemoveAt(idx);
            server.Name = name;
            servers.Insert(idx, name, server);

            return true;
        }

        /// <summary>
        /// Determines if a server by the specified name exists
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public bool Contains(string name)
        {
            return servers.Contains(name);
        }

        public static Settings ImportSettings(string fileName)
        {
            XmlDocument doc = new XmlDocument();
            // With no resolver, external DTDs and entities are not fetched while loading.
            doc.XmlResolver = null;
            doc.Load(fileName);
            XmlElement root = doc.DocumentElement;
            Settings settings = new Settings();
            // Setting the image position through its properties during import also writes it to
            // the registry.
            settings.ImportFromXml(root);
            return settings;
        }

        public void ExportSettings(string fileName)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("PINsafeSettings");
            doc.AppendChild(root);
            SerializeElement(root, USERNAME, Username);
            SerializeElement(root, PERMIT_SELF_SIGNED, PermitSelfSigned);
            SerializeElement(root, USE_TLS, UseTLS);
            SerializeElement(root, REMOVE_DOMAIN, RemoveDomain);
            SerializeElement(root, IMAGE_LOCATION_X, ImageLocationX);
            SerializeElement(root, IMAGE_LOCATION_Y, ImageLocationY);
            SerializeElement(root, POSITIVE_ID_ENABLED, pidEnabled);
            SerializeElement(root, CLOSE_DELAY, CloseDelay);
            SerializeElement(root, HELP_URL, HelpUrl);
            SerializeElement(root, RESET_PIN_URL, ResetPinUrl);
            SerializeElement(root, SHOW_BORDER, ShowBorder);
            // Uses the same percentage string format as the registry, for example 1.25 gives
            // "125".
            SerializeElement(root, IMAGE_SCALE_PERCENT, (imageScale * 100.0).ToString("##0.##"));
            SerializeElement(root, PROGRAM_TO_RUN, ProgramToRun);
            SerializeElement(root, PROGRAM_RUN_TYPE, ProgramRunType);
            SerializeElement(root, PROGRAM_ARGUMENTS, ProgramArguments);
            SerializeElement(root, PROG_WORKING_DIR, ProgramWorkingDirectory);
            
            XmlElement serversElem = doc.CreateElement(SERVERS);
            root.AppendChild(serversElem);
            // Servers are exported in list order, each carrying its Index as Order.
            foreach (ServerSettings svr in this)
            {
                svr.ExportToXml(serversElem);
            }

            using (var outFile = new StreamWriter(fileName))
            {
                using (XmlWriter w = new XmlTextWriter(outFile))
                {
                    doc.WriteTo(w);
                }
            }
        }

        /// <summary>
        /// A null value produces no element, so import falls back to that field's default.
        /// </summary>
        internal static void SerializeElement(XmlElement root, string name, object value)
        {
            if (value == null) return;
            if (root.OwnerDocument == null) return;
            XmlElement elem = root.OwnerDocument.CreateElement(name);
            elem.InnerText = value.ToString();
            root.AppendChild(elem);
        }

        private void ImportFromXml(XmlElement root)
        {
            Username = DeserializeElement(root, USERNAME);
            PermitSelfSigned = DeserializeBoolElement(root, PERMIT_SELF_SIGNED, true);
            UseTLS = DeserializeBoolElement(root, USE_TLS, true);
            RemoveDomain = DeserializeBoolElement(root, REMOVE_DOMAIN, true);
            pidEnabled = DeserializeBoolElement(root, POSITIVE_ID_ENABLED, false);
            ImageLocationX = DeserializeIntElement(root, IMAGE_LOCATION_X);
            ImageLocationY = DeserializeIntElement(root, IMAGE_LOCATION_Y);
            CloseDelay = DeserializeIntElement(root, CLOSE_DELAY);
            HelpUrl = DeserializeElement(root, HELP_URL);
            ResetPinUrl = DeserializeElement(root, RESET_PIN_URL);
            ShowBorder = DeserializeBoolElement(root, SHOW_BORDER, true);
            double pctScale = DeserializeFloatElement(root, IMAGE_SCALE_PERCENT, 100.0);
            // For example, 250 gives 2.5, while 600 or a missing value gives 1.0.
            ImageScale = (pctScale >= 10 && pctScale <= 500) ? pctScale / 100.0 : 1.0;
            ProgramToRun = DeserializeElement(root, PROGRAM_TO_RUN);
            ProgramArguments = DeserializeElement(root, PROGRAM_ARGUMENTS);
            ProgramWorkingDirectory = DeserializeElement(root, PROG_WORKING_DIR);

            RunType runType;
            try
            {
                // A missing element parses as "Never", and an unknown name also falls back to
                // Never.
                runType = (RunType)Enum.Parse(typeof(RunType), DeserializeElement(root, PROGRAM_RUN_TYPE, "Never"));
            }
            catch (ArgumentException)
            {
                runType = RunType.Never;
            }
            ProgramRunType = runType;
            if (runType == RunType.Never)
            {
                ProgramToRun = "";
                ProgramWorkingDirectory = "";
                ProgramArguments = "";
            }

            // find the servers elements
            XmlElement serversElem = root[SERVERS];
            if (serversElem == null) return;
            // Matches Server elements at any depth below Servers.
            XmlNodeList serverElems = serversElem.GetElementsByTagName("Server");

            foreach (XmlElement svrElem in serverElems)
            {
                ServerSettings svr = ServerSettings.ImportFromXml(svrElem);
                if (svr == null) continue;
                // Servers are added in document order; AddServer overwrites the imported Order
                // with the actual position.
                AddServer(svr);
            }
        }

        internal static bool DeserializeBoolElement(XmlElement root, string elemName, bool defVal)
        {
            string val = DeserializeElement(root, elemName);
            bool bVal = defVal;
            // TryParse sets the out value to false on failure, so the default is restored.
            if (val != null && !bool.TryParse(val, out bVal))
            {
                bVal = defVal;
            }
            return bVal;
        }

        internal static int DeserializeIntElement(XmlElement root, string elemName)
        {
            return DeserializeIntElement(root, elemName, 0);
        }

        internal static int DeserializeIntElement(XmlElement root, string elemName, int defVal)
        {
            string val = DeserializeElement(root, elemName);
            int intVal = defVal;
            if (val != null && !int.TryParse(val, out intVal))
            {
                intVal = defVal;
            }
            return intVal;
        }

        internal static double DeserializeFloatElement(XmlElement root, string elemName)
        {
            return DeserializeFloatElement(root, elemName, 0.0);
        }

        internal static double DeserializeFloatElement(XmlElement root, string elemName, double defVal)
        {
            string val = DeserializeElement(root, elemName);
            double dVal = defVal;
            if (val != null && !double.TryParse(val, out dVal))
            {
                dVal = defVal;
            }
            return dVal;
        }

        internal static string DeserializeElement(XmlElement root, string elemName)
        {
            return DeserializeElement(root, elemName, null);
        }

        internal static string DeserializeElement(XmlElement root, string elemName, string defVal)
        {
            XmlElement elem = root[elemName];
            // A missing element gives defVal; an element that is present but empty gives "".
            if (elem == null) return defVal;
            return elem.InnerText;
        }

        /// <summary>
        /// Removes the whole registry tree, unlike Delete, which removes only named values and
        /// server keys.
        /// </summary>
        public void DeleteSettings()
        {
            Loader.Clear();
        }
    }
}
