// Stand-in for the SPF (SmartPlant Foundation) server and the client's session on it. SPF cannot be had:
// the server runs in-process over an XML data file (the server address), writes changes back to it,
// and keeps uploaded file contents in a vault folder beside it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;
using SPF.Client.Administration;
using SPF.Client.Schema;
using SPF.Client.Schema.Collection;
using SPF.Client.Schema.Interface;
using SPF.Client.Schema.Model;
using SPF.Server.Common;

namespace SPF
{
    public class SPFException : Exception
    {
        public SPFException(string message) : base(message) { }
    }
}

namespace SPF.Client.Administration
{
    public class ConfigurationLevel
    {
        public IObject ConfigItem;
    }

    public class ConfigurationLevels
    {
        public ConfigurationLevel Plant;
    }

    public class Configuration
    {
        public ConfigurationLevels Levels = new ConfigurationLevels();
    }

    /// <summary>A user's session on a server.</summary>
    public class SPFSession
    {
        internal readonly SPFServer Server;
        public readonly IObject User;
        public readonly ClientSchema ClientSchema;
        public readonly Configuration ConfigurationCreate = new Configuration();
        public bool IgnoreConfig;

        /// <summary>Logs the user in on the server: the path of its data file. The user's first plant is the create configuration.</summary>
        public SPFSession(string serverAddress, string userName)
        {
            ClientSchema = new ClientSchema(this);
            Server = new SPFServer(serverAddress, this);
            User = Server.Objects.FirstOrDefault(o => o.ClassDefinitionUID == "SPFPerson" && o.Name == userName);
            if (User == null) throw new SPFException("Unknown user: " + userName);
            IObject plant = User.GetEnd1Relationships().GetRels("SPFUserPlant").GetEnd2s().Items.FirstOrDefault();
            if (plant != null) ConfigurationCreate.Levels.Plant = new ConfigurationLevel { ConfigItem = plant };
        }

        public ServerRequest CreateRequest(string name)
        {
            return new ServerRequest(this, name);
        }

        public IObject GetObjectByUIDAndDomain(string uid, string domain)
        {
            // This stub ignores the domain argument and finds the object by its UID alone,
            // whatever domain is passed, whereas SPF looks the UID up within the named domain.
            return Server.Find(uid);
        }

        /// <summary>The objects of a Container node, nested as in the node.</summary>
        public IObjectDictionary InstantiateContainer(XmlNode container)
        {
            var items = new List<IObject>();
            return new ObjectDictionary(this, items) { structure = Server.Read(container, items) };
        }
    }

    /// <summary>A request to the server; a failure is kept for HasFailures and GetFailureException.</summary>
    public class ServerRequest
    {
        readonly SPFSession session;
        readonly string name;
        readonly List<KeyValuePair<string, string>> query = new List<KeyValuePair<string, string>>();
        readonly List<XmlNode> nodes = new List<XmlNode>();
        Exception failure;

        public XmlDocument Response { get; private set; }

        public ServerRequest(SPFSession session, string name)
        {
            this.session = session;
            this.name = name;
        }

        public void AddQueryElement(string name, string value)
        {
            query.Add(new KeyValuePair<string, string>(name, value));
        }

        public void AddQueryElement(XmlNode node)
        {
            nodes.Add(node);
        }

        public void Execute()
        {
            failure = null;
            try
            {
                Response = session.Server.Answer(name, query, nodes);
            }
            catch (Exception e)
            {
                failure = e;
                Response = new XmlDocument();
            }
        }

        public bool HasFailures()
        {
            return failure != null;
        }

        public Exception GetFailureException()
        {
            return failure;
        }
    }
}

namespace SPF.Utilities
{
    public static class FileUtilities
    {
        public static string DownloadFileToTempDir(string url)
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(url).LocalPath));
            DownloadFile(url, path, false);
            return path;
        }

        public static void DownloadFile(string url, string path, bool showProgress)
        {
            using (var client = new WebClient())
                client.DownloadFile(url, path);
        }
    }
}

namespace SPF.Server.Common
{
    /// <summary>The in-process server over its XML data file.</summary>
    public class SPFServer
    {
        readonly string path;
        readonly SPFSession session;
        readonly Dictionary<string, IObject> objects = new Dictionary<string, IObject>();

        public SPFServer(string path, SPFSession session)
        {
            this.path = path;
            this.session = session;
            var doc = new XmlDocument();
            doc.Load(path);
            Read(doc.DocumentElement, null);
        }

        internal IEnumerable<IObject> Objects { get { return objects.Values; } }

        internal IObject Find(string uid)
        {
            IObject obj;
            return uid != null && objects.TryGetValue(uid, out obj) ? obj : null;
        }

        internal List<IObject> Rels(Func<IObject, bool> match)
        {
            return objects.Values.Where(o => o.DefUID != null && match(o)).ToList();
        }

        internal string VaultFolder(IObject vault)
        {
            return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), vault.Name);
        }

        internal void Commit(IEnumerable<IObject> changed)
        {
            foreach (IObject obj in changed)
            {
                obj.Changed = false;
                objects[obj.UID] = obj;
            }
            var doc = new XmlDocument();
            doc.AppendChild(ToContainer(doc, objects.Values));
            doc.Save(path);
        }

        public static XmlElement ToContainer(XmlDocument doc, IEnumerable<IObject> objs)
        {
            XmlElement container = doc.CreateElement("Container");
            foreach (IObject obj in objs)
                container.AppendChild(ToXml(doc, obj));
            return container;
        }

        static XmlElement ToXml(XmlDocument doc, IObject obj)
        {
            if (obj.DefUID != null)
                return Element(doc, "Rel", "UID", obj.UID, "DefUID", obj.DefUID, "UID1", obj.UID1, "UID2", obj.UID2);
            XmlElement element = Element(doc, "Object", "UID", obj.UID, "ClassDefinitionUID", obj.ClassDefinitionUID, "Name", obj.Name,
                "Description", obj.Description, "CreationUser", obj.CreationUser, "CreationDate", obj.CreationDate.ToString("s"));
            foreach (var iface in obj.values)
            {
                XmlElement interfaceElement = (XmlElement)element.AppendChild(Element(doc, "Interface", "Name", iface.Key));
                foreach (var property in iface.Value)
                    interfaceElement.AppendChild(Element(doc, "Property", "Name", property.Key, "Value", property.Value));
            }
            return element;
        }

        static XmlElement Element(XmlDocument doc, string name, params string[] attributes)
        {
            XmlElement element = doc.CreateElement(name);
            for (int i = 0; i < attributes.Length; i += 2)
                if (attributes[i + 1] != null) element.SetAttribute(attributes[i], attributes[i + 1]);
            return element;
        }

        /// <summary>Reads the objects of a container, into the list given, or into the server's store where none is.</summary>
        internal StructuredObjectCollection Read(XmlNode container, List<IObject> into)
        {
            var structure = new StructuredObjectCollection();
            foreach (XmlElement element in container.ChildNodes.OfType<XmlElement>())
            {
                if (element.Name != "Object" && element.Name != "Rel") continue;
                var obj = new IObject(session, element.Name == "Rel" ? "Rel" : element.GetAttribute("ClassDefinitionUID"))
                {
                    UID = element.GetAttribute("UID"),
                    Name = Attribute(element, "Name"),
                    Description = Attribute(element, "Description"),
                    CreationUser = Attribute(element, "CreationUser"),
                    DefUID = Attribute(element, "DefUID"),
                    UID1 = Attribute(element, "UID1"),
                    UID2 = Attribute(element, "UID2"),
                    Changed = false
                };
                if (element.HasAttribute("CreationDate"))
                    obj.CreationDate = DateTime.Parse(element.GetAttribute("CreationDate"), CultureInfo.InvariantCulture);
                foreach (XmlElement iface in element.SelectNodes("Interface"))
                {
                    obj.values[iface.GetAttribute("Name")] = iface.SelectNodes("Property").OfType<XmlElement>()
                        .ToDictionary(p => p.GetAttribute("Name"), p => p.GetAttribute("Value"));
                }
                if (into == null) objects[obj.UID] = obj; else into.Add(obj);
                var structured = new StructuredObject { IObject = obj };
                structured.Children.AddRange(Read(element, into));
                structure.Add(structured);
            }
            return structure;
        }

        static string Attribute(XmlElement element, string name)
        {
            return element.HasAttribute(name) ? element.GetAttribute(name) : null;
        }

        internal XmlDocument Answer(string request, List<KeyValuePair<string, string>> query, List<XmlNode> nodes)
        {
            var doc = new XmlDocument();
            Func<string, string[]> values = name => query.Where(q => q.Key == name).Select(q => q.Value).ToArray();
            string productID = values("ProductID").Concat(values("ProductId")).FirstOrDefault();
            switch (request)
            {
                case "MMSGetProductsFiltered":
                    XmlElement products = doc.CreateElement("Products");
                    string[] plants = values("PlantUID"), names = values("ProductName"), ids = values("ProductID");
                    foreach (IObject master in plants.Select(Find).Where(p => p != null).SelectMany(p => End2s(p, "MMSPlantProduct"))
                        .Distinct().OrderBy(m => m.Name, StringComparer.Ordinal))
                    {
                        XmlElement product = ProductElement(doc, master);
                        if ((names.Length == 0 || names.Contains(master.Name)) && (ids.Length == 0 || ids.Contains(product.GetAttribute("ID"), StringComparer.OrdinalIgnoreCase)))
                            products.AppendChild(product);
                    }
                    doc.AppendChild(products);
                    break;
                case "MMSGetAssemblyLines":
                    XmlElement lines = doc.CreateElement("AssemblyLines");
                    IObject top = Master(productID);
                    if (top != null) lines.AppendChild(AssemblyLine(doc, top));
                    doc.AppendChild(lines);
                    break;
                case "MMSGetPartDetailsInfo":
                    XmlElement details = doc.CreateElement("Container");
                    IObject part = Master(productID);
                    if (part != null)
                    {
                        foreach (IObject revision in Sorted(End2s(part, "SPFDocumentRevisions")))
                        {
                            XmlElement revisionElement = (XmlElement)details.AppendChild(ToXml(doc, revision));
                            foreach (IObject attached in Sorted(End2s(revision, "MMSProductRevisionInspectionPlan").Concat(End2s(revision, "MMSProductRevisionPartProgram")))
                                .Concat(Sorted(End2s(revision, "SPFRevisionVersions"))))
                                revisionElement.AppendChild(WithFiles(doc, attached));
                        }
                    }
                    doc.AppendChild(details);
                    break;
                case "MMSGetAssemblyLine":
                    XmlElement assembly = doc.CreateElement("Container");
                    IObject topPart = Master(productID);
                    if (topPart != null) assembly.AppendChild(CADAssembly(doc, topPart, values("IncludeFiles").Contains("True")));
                    doc.AppendChild(assembly);
                    break;
                case "WizardProcessor":
                    var changed = new List<IObject>();
                    foreach (XmlNode node in nodes)
                        Read(node, changed);
                    Commit(changed);
                    doc.AppendChild(doc.CreateElement("Result"));
                    break;
                default:
                    throw new SPFException("The server cannot answer the request " + request);
            }
            return doc;
        }

        static IEnumerable<IObject> End2s(IObject obj, string relDefUID)
        {
            return obj.GetEnd1Relationships().GetRels(relDefUID).GetEnd2s().Items;
        }

        static IEnumerable<IObject> End1s(IObject obj, string relDefUID)
        {
            return obj.GetEnd2Relationships().GetRels(relDefUID).GetEnd1s().Items;
        }

        static IEnumerable<IObject> Sorted(IEnumerable<IObject> objs)
        {
            return objs.OrderBy(o => o.Name, StringComparer.Ordinal);
        }

        static string Value(IObject obj, string iface, string property)
        {
            return obj.Interfaces[iface].Properties[property] == null ? null : obj.Interfaces[iface].Properties[property].DisplayValue;
        }

        /// <summary>The product's current revision: its last one by name that is not superseded.</summary>
        IObject CurrentRevision(IObject master)
        {
            return Sorted(End2s(master, "SPFDocumentRevisions")).LastOrDefault(r => Value(r, "ISPFDocumentRevision", "SPFRevState") != "e1SUPERSEDED");
        }

        /// <summary>The product's id or revision, from its current revision; "" where it has none.</summary>
        string Product(IObject master, string property)
        {
            IObject revision = CurrentRevision(master);
            return revision == null ? "" : Value(revision, "IMMSExternalProductRevision", property);
        }

        IObject Master(string productID)
        {
            return objects.Values.Where(o => o.ClassDefinitionUID == "SPFDesignDocMaster")
                .FirstOrDefault(m => string.Equals(Product(m, "MMSProductID"), productID, StringComparison.OrdinalIgnoreCase));
        }

        XmlElement ProductElement(XmlDocument doc, IObject master)
        {
            return Element(doc, "Product", "ID", Product(master, "MMSProductID"), "Name", master.Name, "Revision", Product(master, "MMSProductRevision"),
                "UID", master.UID, "CreatedBy", master.CreationUser, "CreatedDate", master.CreationDate.ToString("s"));
        }

        XmlElement AssemblyLine(XmlDocument doc, IObject master)
        {
            XmlElement product = ProductElement(doc, master);
            foreach (IObject component in Sorted(End2s(master, "MMSAssemblyComponent")))
                product.AppendChild(AssemblyLine(doc, component));
            return product;
        }

        XmlElement WithFiles(XmlDocument doc, IObject owner)
        {
            XmlElement element = ToXml(doc, owner);
            foreach (IObject file in Sorted(End1s(owner, "SPFFileComposition")))
                element.AppendChild(ToXml(doc, file));
            return element;
        }

        /// <summary>The product's master holding its current version's files and its components, nested.</summary>
        XmlElement CADAssembly(XmlDocument doc, IObject master, bool includeFiles)
        {
            XmlElement element = ToXml(doc, master);
            IObject revision = CurrentRevision(master);
            IObject version = revision == null ? null : Sorted(End2s(revision, "SPFRevisionVersions")).LastOrDefault();
            if (includeFiles && version != null)
            {
                foreach (IObject file in Sorted(End1s(version, "SPFFileComposition")))
                    element.AppendChild(ToXml(doc, file));
            }
            foreach (IObject component in Sorted(End2s(master, "MMSAssemblyComponent")))
                element.AppendChild(CADAssembly(doc, component, includeFiles));
            return element;
        }
    }
}
