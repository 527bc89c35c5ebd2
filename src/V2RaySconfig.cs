using System.Linq;
using System.Xml.Linq;

namespace Renmenia
{
    /// <summary>
    /// V2RaySConfig.xml beside the exe: the local proxy port, the proxy range (PAC or ALL) and the
    /// saved servers, each a Server element with Address and UserId.
    /// </summary>
    public class V2RaySconfig
    {
        private string path;
        private XDocument document;

        public void LoadFile(string path)
        {
            this.path = path;
            document = XDocument.Load(path);
        }

        public string ReadPort() { return (string)document.Root.Element("Port"); }

        public string ReadProxyRange() { return (string)document.Root.Element("ProxyRange"); }

        public void WriteProxyRange(string range) { document.Root.SetElementValue("ProxyRange", range); }

        public void WriteFile() { document.Save(path); }

        public int ReadServerNumber() { return document.Root.Elements("Server").Count(); }

        /// <summary>
        /// The index counts from 1.
        /// </summary>
        public void ReadServer(out string address, out string userId, int index)
        {
            XElement server = document.Root.Elements("Server").ElementAt(index - 1);
            address = (string)server.Attribute("Address");
            userId = (string)server.Attribute("UserId");
        }
    }
}
