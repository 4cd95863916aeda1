/*
 * Tests how ServerSettings builds its URLs from connection type, host, port, path and SSL, and how
 * ImportFromXml rejects incomplete elements. Unset port and path default to 8080 and pinsafe.
 * Direct appends three distinct suffixes, IIS only an image page, and Proxied none. ISA has no
 * path, and every URL except the image one is just the scheme, host and port.
 */
using System;
using System.Xml;
using Xunit;

namespace CydaLix.PINsafeTools.Tests
{
    public class ServerTests
    {
        /// <summary>
        /// Each row gives the expected base URL and the suffix added for the image, index and
        /// string-request URLs; ToString is expected to be "name: url".
        /// </summary>
        [Theory]
        [InlineData(ServerType.Direct, false, "http://auth.example:8080/pinsafe", "/SCImage", "/DCIndexImage", "/DCMessage")]
        [InlineData(ServerType.Direct, true, "https://auth.example:8080/pinsafe", "/SCImage", "/DCIndexImage", "/DCMessage")]
        [InlineData(ServerType.IIS, false, "http://auth.example:8080/pinsafe", "/image.asp", "", "")]
        [InlineData(ServerType.IIS, true, "https://auth.example:8080/pinsafe", "/image.asp", "", "")]
        [InlineData(ServerType.Proxied, false, "http://auth.example:8080/pinsafe", "", "", "")]
        [InlineData(ServerType.Proxied, true, "https://auth.example:8080/pinsafe", "", "", "")]
        public void UrlsFollowTypeAndSsl(ServerType type, bool ssl, string url, string image, string index, string message)
        {
            var server = new ServerSettings("main") { ConnectionType = type, Server = "auth.example", SslEnabled = ssl };
            Assert.Equal(url, server.Url);
            Assert.Equal(url + image, server.ImageUrl);
            Assert.Equal(url + index, server.IndexUrl);
            Assert.Equal(url + message, server.StringRequestUrl);
            Assert.Equal("main: " + url, server.ToString());
        }

        [Fact]
        public void IsaUrlsHaveNoPathAndImageUrlIsAFileUnderThePort()
        {
            var server = new ServerSettings("isa")
            {
                ConnectionType = ServerType.ISA, Server = "isa.example", Port = "443", SslEnabled = true
            };
            Assert.Equal("https://isa.example:443", server.Url);
            // The pattern checks only the shape, a single .dll file directly under the port, not
            // the file name.
            Assert.Matches(@"^https://isa\.example:443/\w+\.dll$", server.ImageUrl);
            Assert.Equal("https://isa.example:443", server.IndexUrl);
            Assert.Equal("https://isa.example:443", server.StringRequestUrl);
        }

        [Fact]
        public void ImportFromXmlRequiresConnectionTypeAndOrder()
        {
            var doc = new XmlDocument();
            doc.LoadXml("<Server Name='a' Order='1'><ServerIP>h</ServerIP></Server>");
            // The first element has an Order but no ConnectionType and must throw
            // ArgumentNullException; the second has a connection type but no Order attribute and
            // must throw FormatException.
            Assert.Throws<ArgumentNullException>(() => ServerSettings.ImportFromXml(doc.DocumentElement));

            doc.LoadXml("<Server Name='a'><ConnectionType>iis</ConnectionType></Server>");
            Assert.Throws<FormatException>(() => ServerSettings.ImportFromXml(doc.DocumentElement));
        }
    }
}
