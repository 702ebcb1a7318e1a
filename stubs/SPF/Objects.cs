// Stand-in for the SPF (SmartPlant Foundation) client API: objects, their interfaces and properties.
// SPF and its client libraries cannot be had; these are the members that the wrapper calls, over the
// in-process server of Server.cs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using SPF.Client.Administration;
using SPF.Client.Schema.Collection;
using SPF.Client.Schema.Model;

namespace SPF.Client.Schema.Interface
{
    /// <summary>An SPF object, or a relationship (DefUID, UID1, UID2) between two objects.</summary>
    public class IObject
    {
        public string UID = Guid.NewGuid().ToString();
        public string ClassDefinitionUID;
        public string Name;
        public string Description;
        public string CreationUser;
        public DateTime CreationDate = DateTime.Now;
        public string DefUID;
        public string UID1;
        public string UID2;
        public SPFSession SPFSession;
        public readonly InterfaceDictionary Interfaces;
        internal readonly Dictionary<string, Dictionary<string, string>> values = new Dictionary<string, Dictionary<string, string>>();
        internal bool Changed = true;

        public IObject(SPFSession session, string classDefinitionUID)
        {
            SPFSession = session;
            ClassDefinitionUID = classDefinitionUID;
            Interfaces = new InterfaceDictionary(this);
        }

        public ClassDef Type { get { return SPFSession.ClientSchema.Item(ClassDefinitionUID); } }

        /// <summary>The relationships that start at this object.</summary>
        public Relationships GetEnd1Relationships()
        {
            return new Relationships(SPFSession, SPFSession.Server.Rels(r => r.UID1 == UID));
        }

        /// <summary>The relationships that end at this object.</summary>
        public Relationships GetEnd2Relationships()
        {
            return new Relationships(SPFSession, SPFSession.Server.Rels(r => r.UID2 == UID));
        }
    }

    public class InterfaceDictionary
    {
        readonly IObject owner;

        internal InterfaceDictionary(IObject owner)
        {
            this.owner = owner;
        }

        /// <summary>The interface's view; never null, even where the object does not hold the interface.</summary>
        public InterfaceBase this[string name]
        {
            get
            {
                switch (name)
                {
                    case "ISPFFile": return new SPFFile(owner, name);
                    case "ISPFFileType": return new SPFFileType(owner, name);
                    case "ISPFDocumentMaster": return new SPFDocumentMaster(owner, name);
                    case "ISPFDocumentRevision": return new SPFDocumentRevision(owner, name);
                    case "ISPFWorkflowStep": return new SPFWorkflowStep(owner, name);
                    case "ISPFObjectWorkflowStep": return new SPFObjectWorkflowStep(owner, name);
                    case "IRel": return new Rel(owner, name);
                    default: return new InterfaceBase(owner, name);
                }
            }
        }

        /// <summary>The interface's view, the interface added first where <paramref name="add"/> is set.</summary>
        public InterfaceBase this[string name, bool add]
        {
            get
            {
                if (add) Add(name);
                return this[name];
            }
        }

        public bool Contains(string name)
        {
            return owner.values.ContainsKey(name);
        }

        public void Add(string name)
        {
            if (Contains(name)) return;
            owner.values[name] = new Dictionary<string, string>();
            owner.Changed = true;
        }
    }

    public interface IInterface
    {
        IObject IObject { get; }
    }

    public interface ISPFFile : IInterface
    {
        string SPFLocalFileName { get; set; }
        string SPFLocalDirectory { get; set; }
        string SPFLocalHostName { get; set; }
        void SetFileInfo(FileInfo info);
        void UploadToLocalFileService(IObject vault);
        string Download(string folder);
    }

    public interface ISPFFileType : IInterface { }

    public interface ISPFDocumentMaster : IInterface
    {
        IObjectDictionary GetDocumentRevisions();
    }

    public interface ISPFDocumentRevision : IInterface
    {
        string SPFRevState { get; }
    }

    public interface ISPFWorkflowStep : IInterface { }

    public interface ISPFObjectWorkflowStep : IInterface
    {
        List<IObject> CheckListItems { get; }
    }

    public interface IRel : IInterface { }
}

namespace SPF.Client.Schema.Model
{
    using SPF.Client.Schema.Interface;

    /// <summary>An interface of an object: its properties.</summary>
    public class InterfaceBase : IInterface
    {
        public IObject IObject { get; private set; }
        public readonly string InterfaceName;

        public InterfaceBase(IObject obj, string name)
        {
            IObject = obj;
            InterfaceName = name;
        }

        public PropertyDictionary Properties { get { return new PropertyDictionary(this); } }

        internal string Get(string property)
        {
            Dictionary<string, string> props;
            string value;
            return IObject.values.TryGetValue(InterfaceName, out props) && props.TryGetValue(property, out value) ? value : null;
        }

        internal void Set(string property, string value)
        {
            IObject.Interfaces.Add(InterfaceName);
            IObject.values[InterfaceName][property] = value;
            IObject.Changed = true;
        }
    }

    public class PropertyDictionary
    {
        readonly InterfaceBase owner;

        internal PropertyDictionary(InterfaceBase owner)
        {
            this.owner = owner;
        }

        /// <summary>The property, or null where the object does not hold the interface.</summary>
        public Property this[string name]
        {
            get { return owner.IObject.Interfaces.Contains(owner.InterfaceName) ? new Property(owner, name) : null; }
        }
    }

    /// <summary>A property of an object's interface; one without a value compares equal to null.</summary>
    public class Property
    {
        readonly InterfaceBase owner;
        readonly string name;

        internal Property(InterfaceBase owner, string name)
        {
            this.owner = owner;
            this.name = name;
        }

        public string DisplayValue { get { return owner.Get(name); } }

        public string ToDisplayString() { return DisplayValue; }

        public bool ToBoolean() { return bool.Parse(DisplayValue); }

        public int ToInteger() { return int.Parse(DisplayValue, CultureInfo.InvariantCulture); }

        public void SetValue(object value)
        {
            owner.Set(name, Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        public static bool operator ==(Property property, object other)
        {
            if (other == null) return (object)property == null || property.DisplayValue == null;
            return ReferenceEquals(property, other);
        }

        public static bool operator !=(Property property, object other)
        {
            return !(property == other);
        }

        public override bool Equals(object other) { return this == other; }

        public override int GetHashCode() { return name.GetHashCode(); }
    }

    class SPFFile : InterfaceBase, ISPFFile
    {
        public SPFFile(IObject obj, string name) : base(obj, name) { }

        public string SPFLocalFileName { get { return Get("SPFLocalFileName"); } set { Set("SPFLocalFileName", value); } }
        public string SPFLocalDirectory { get { return Get("SPFLocalDirectory"); } set { Set("SPFLocalDirectory", value); } }
        public string SPFLocalHostName { get { return Get("SPFLocalHostName"); } set { Set("SPFLocalHostName", value); } }

        public void SetFileInfo(FileInfo info)
        {
            SPFLocalDirectory = info.Directory.FullName;
            SPFLocalFileName = info.Name;
            Set("SPFFileSize", info.Length.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>Copies the local file into the vault's folder, beside the server's data file.</summary>
        public void UploadToLocalFileService(IObject vault)
        {
            string folder = IObject.SPFSession.Server.VaultFolder(vault);
            Directory.CreateDirectory(folder);
            File.Copy(Path.Combine(SPFLocalDirectory, SPFLocalFileName), Path.Combine(folder, IObject.UID), true);
        }

        /// <summary>Copies the file's contents from its vault into the folder; returns the local path.</summary>
        public string Download(string folder)
        {
            IObjectEnumerator vaults = IObject.GetEnd1Relationships().GetRels("SPFFileVault").GetEnd2s().GetEnumerator();
            if (!vaults.MoveNext()) throw new FileNotFoundException("The file is in no vault", SPFLocalFileName);
            string target = Path.Combine(folder, SPFLocalFileName);
            File.Copy(Path.Combine(IObject.SPFSession.Server.VaultFolder(vaults.Value), IObject.UID), target, true);
            return target;
        }
    }

    class SPFFileType : InterfaceBase, ISPFFileType
    {
        public SPFFileType(IObject obj, string name) : base(obj, name) { }
    }

    class SPFDocumentMaster : InterfaceBase, ISPFDocumentMaster
    {
        public SPFDocumentMaster(IObject obj, string name) : base(obj, name) { }

        public IObjectDictionary GetDocumentRevisions()
        {
            return IObject.GetEnd1Relationships().GetRels("SPFDocumentRevisions").GetEnd2s();
        }
    }

    class SPFDocumentRevision : InterfaceBase, ISPFDocumentRevision
    {
        public SPFDocumentRevision(IObject obj, string name) : base(obj, name) { }

        public string SPFRevState { get { return Get("SPFRevState"); } }
    }

    class SPFWorkflowStep : InterfaceBase, ISPFWorkflowStep
    {
        public SPFWorkflowStep(IObject obj, string name) : base(obj, name) { }
    }

    class SPFObjectWorkflowStep : InterfaceBase, ISPFObjectWorkflowStep
    {
        public SPFObjectWorkflowStep(IObject obj, string name) : base(obj, name) { }

        public List<IObject> CheckListItems
        {
            get { return IObject.GetEnd1Relationships().GetRels("SPFWorkflowStepChkLstItem").GetEnd2s().Items; }
        }
    }

    class Rel : InterfaceBase, IRel
    {
        public Rel(IObject obj, string name) : base(obj, name) { }
    }

    /// <summary>An object with the objects nested in it.</summary>
    public class StructuredObject
    {
        public IObject IObject;
        public readonly StructuredObjectCollection Children = new StructuredObjectCollection();
    }
}
