/*
 * Holds one server's connection settings, builds its request URLs and round-trips them through an
 * XML Server element. Url joins scheme, host, port and, except for ISA, the path; ImageUrl,
 * IndexUrl and StringRequestUrl each add an endpoint chosen by connection type. ExportToXml writes
 * child elements plus Name and Order attributes through the Settings helpers, and ImportFromXml
 * reads them back with defaults for missing children. A null Proxy means no explicit proxy, and
 * one is only written or kept while automatic proxy is off.
 */
using System;
using System.Globalization;
using System.Xml;

namespace CydaLix.PINsafeTools
{
    public class ServerSettings
    {
        /// <summary>
        /// Constructor.  Sets some default values.
        /// </summary>
        public ServerSettings(string name)
        {
            Name = name;
            ConnectionType = ServerType.Direct;
            Server = "localhost";
            Port = "8080";
            Path = "pinsafe";
            SslEnabled = false;
            UseAutomaticProxy = true;
            // Null makes NoProxy true.
            Proxy = null;
        }

        public ServerType ConnectionType { get; set; }

        public string Server { get; set; }

        public string Port { get; set; }

        public string Path { get; set; }

        public bool SslEnabled { get; set; }

        public string Name { get; set; }

        public int Index { get; set; }

        public override string ToString()
        {
            return Name + ": " + Url;
        }

        /// <summary>
        /// Build a url based on the settings
        /// </summary>
        public string Url
        {
            get
            {
                string url = SslEnabled ? "https://" : "http://";
                url += Server + ":" + Port;
                if (ConnectionType != ServerType.ISA)
                {
                    url += "/" + Path;
                }

                return url;
            }
        }

        /// <summary>
        /// Build a url to get the login image
        /// </summary>
        public string ImageUrl
        {
            get
            {
                string url = Url;
                // Proxied matches no case, so its ImageUrl is just Url.
                switch (ConnectionType)
                {
                    case ServerType.Direct:
                        url += "/SCImage";
                        break;
                    case ServerType.IIS:
                        url += "/image.asp";
                        break;
                    case ServerType.ISA:
                        url += "/PINsafeISAFilter.dll";
                        break;
                }
                return url;
            }
        }

        /// <summary>
        /// Build a url to get the index number on direct connect only
        /// </summary>
        public string IndexUrl
        {
            get
            {
                string url = Url;

                // For any other type the result is plain Url with no endpoint.
                if (ConnectionType == ServerType.Direct)
                {
                    url += "/DCIndexImage";
                }
                return url;
            }
        }

        /// <summary>
        /// Build the url to register with a direct connect
        /// </summary>
        public string StringRequestUrl
        {
            get
            {
                string url = Url;

                if (ConnectionType == ServerType.Direct)
                {
                    url += "/DCMessage";
                }
                return url;
            }
        }

        /// <summary>
        /// Boolean value stating whether the connection will use a proxy 
        /// and whether it will be configured automatically.
        /// </summary>
        public bool UseAutomaticProxy { get; set; }

        public bool NoProxy
        {
            // An empty string still counts as a proxy here; ImportFromXml turns "" into null so it
            // does not.
            get { return Proxy == null; }
        }

        public string Proxy { get; set; }

        public void ExportToXml(XmlElement root)
        {
            // An element with no owning document cannot create children, so nothing is written.
            if (root.OwnerDocument == null) return;
            XmlElement elem = root.OwnerDocument.CreateElement("Server");
            Settings.SerializeElement(elem, "ConnectionType", ConnectionType);
            Settings.SerializeElement(elem, "ServerIP", Server);
            Settings.SerializeElement(elem, "Port", Port);
            Settings.SerializeElement(elem, "Path", Path);
            Settings.SerializeElement(elem, "SslEnabled", SslEnabled);
            Settings.SerializeElement(elem, "UseAutomaticProxy", UseAutomaticProxy);
            // The proxy is stored only when automatic proxy is off and one is set, matching what
            // ImportFromXml keeps.
            if (!UseAutomaticProxy && !NoProxy)
            {
                Settings.SerializeElement(elem, "ProxyServer", Proxy);
            }
            elem.SetAttribute("Name", Name);
            // Invariant culture keeps the digits readable by the int.Parse in ImportFromXml.
            elem.SetAttribute("Order", Index.ToString(CultureInfo.InvariantCulture));
            root.AppendChild(elem);
        }

        public static ServerSettings ImportFromXml(XmlElement serverElem)
        {
            string name = serverElem.GetAttribute("Name");

            ServerSettings svr = new ServerSettings(name);
            // Case is ignored, so "direct" parses; a name that is not a ServerType throws
            // ArgumentException.
            svr.ConnectionType = (ServerType)
                Enum.Parse(typeof(ServerType), Settings.DeserializeElement(serverElem, "ConnectionType"), true);
            svr.Server = Settings.DeserializeElement(serverElem, "ServerIP", "");
            // These defaults differ from the constructor's: a missing Path becomes "" rather than
            // "pinsafe".
            svr.Port = Settings.DeserializeElement(serverElem, "Port", "8080");
            svr.Path = Settings.DeserializeElement(serverElem, "Path", "");
            svr.SslEnabled = Settings.DeserializeBoolElement(serverElem, "SslEnabled", false);
            svr.UseAutomaticProxy = Settings.DeserializeBoolElement(serverElem, "UseAutomaticProxy", true);
            svr.Proxy = Settings.DeserializeElement(serverElem, "ProxyServer");
            // Automatic proxy wins over any stored ProxyServer value.
            if ("".Equals(svr.Proxy) || svr.UseAutomaticProxy) svr.Proxy = null;
            
            // Order must be present and numeric, yet Settings.AddServer then overwrites Index with
            // the list position.
            svr.Index = int.Parse(serverElem.GetAttribute("Order"));

            return svr;
        }
    }
}
