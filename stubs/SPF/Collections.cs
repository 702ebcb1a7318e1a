// Stand-in for the SPF (SmartPlant Foundation) client API: collections of objects, containers and structures.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using SPF.Client.Administration;
using SPF.Client.Schema.Interface;
using SPF.Client.Schema.Model;
using SPF.Server.Common;
using SPF.Utilities.Types;

namespace SPF.Client.Schema.Collection
{
    public interface IObjectEnumerator : IEnumerator
    {
        IObject Value { get; }
    }

    public interface IObjectDictionary
    {
        IObjectEnumerator GetEnumerator();
        void Sort();
        StructuredObjectCollection GetStructure();
    }

    public class StructuredObjectCollection : List<StructuredObject> { }

    public class ObjectDictionary : IObjectDictionary
    {
        class Enumerator : IObjectEnumerator
        {
            readonly List<IObject> items;
            int index = -1;

            public Enumerator(List<IObject> items) { this.items = items; }
            public IObject Value { get { return items[index]; } }
            public object Current { get { return Value; } }
            public bool MoveNext() { return ++index < items.Count; }
            public void Reset() { index = -1; }
        }

        protected readonly SPFSession session;
        internal readonly List<IObject> Items;
        internal StructuredObjectCollection structure;

        public ObjectDictionary(ref SPFSession session) : this(session, new List<IObject>()) { }

        internal ObjectDictionary(SPFSession session, List<IObject> items)
        {
            this.session = session;
            Items = items;
        }

        public int Count { get { return Items.Count; } }

        public void Add(IObject obj)
        {
            if (!Items.Contains(obj)) Items.Add(obj);
        }

        public IObjectEnumerator GetEnumerator() { return new Enumerator(Items); }

        /// <summary>Sorts the objects by name.</summary>
        public void Sort()
        {
            Items.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
        }

        /// <summary>The objects as nested in the container they came in, else each on its own.</summary>
        public StructuredObjectCollection GetStructure()
        {
            if (structure != null) return structure;
            var flat = new StructuredObjectCollection();
            flat.AddRange(Items.Select(o => new StructuredObject { IObject = o }));
            return flat;
        }

        /// <summary>Writes the objects to the server.</summary>
        public void Commit()
        {
            session.Server.Commit(Items);
        }
    }

    /// <summary>A container of new and changed objects, sent to the server as one.</summary>
    public class ContainerObjectDictionary : ObjectDictionary
    {
        public ContainerObjectDictionary(ref SPFSession session) : base(ref session) { }

        public IObject CreateObject(string classDefinitionUID, string name, string description)
        {
            IObject obj = session.ClientSchema.Item(classDefinitionUID).Instantiate(true);
            obj.Name = name;
            obj.Description = description;
            Add(obj);
            return obj;
        }

        public IRel CreateRel(string relDefUID, IObject end1, IObject end2)
        {
            IRel rel = Utilities.CreateRel(session, relDefUID, end1, end2);
            Add(rel.IObject);
            return rel;
        }

        /// <summary>The container's new and changed objects as a Container node.</summary>
        public XmlNode GetNode(NodeOutputTypes outputType)
        {
            return SPFServer.ToContainer(new XmlDocument(), Items.Where(o => o.Changed));
        }
    }

    /// <summary>Relationships of an object.</summary>
    public class Relationships : ObjectDictionary
    {
        internal Relationships(SPFSession session, List<IObject> rels) : base(session, rels) { }

        public Relationships GetRels(string relDefUID, ExpandRelationSource source = ExpandRelationSource.Server)
        {
            return new Relationships(session, Items.Where(r => r.DefUID == relDefUID).ToList());
        }

        public ObjectDictionary GetEnd1s() { return Ends(r => r.UID1); }

        public ObjectDictionary GetEnd2s() { return Ends(r => r.UID2); }

        ObjectDictionary Ends(Func<IObject, string> end)
        {
            return new ObjectDictionary(session, Items.Select(r => session.Server.Find(end(r))).Where(o => o != null).ToList());
        }
    }
}

namespace SPF.Client.Schema
{
    public enum ExpandRelationSource { Server }

    /// <summary>A class of the schema.</summary>
    public class ClassDef
    {
        readonly SPFSession session;

        internal ClassDef(SPFSession session, string uid)
        {
            this.session = session;
            DisplayName = uid;
        }

        public string DisplayName { get; private set; }

        /// <summary>A new object of the class, holding the class's own interface ("I" and the class's name).</summary>
        public IObject Instantiate(bool created)
        {
            var obj = new IObject(session, DisplayName) { CreationUser = session.User.Name };
            obj.Interfaces.Add("I" + DisplayName);
            return obj;
        }
    }

    public class ClientSchema
    {
        readonly SPFSession session;

        internal ClientSchema(SPFSession session) { this.session = session; }

        public ClassDef Item(string classDefinitionUID) { return new ClassDef(session, classDefinitionUID); }
    }

    public class FileCreationResult
    {
        public IObject File;
        public IRel RelFileFileType;

        public FileCreationResult(IObject file, ISPFFileType fileType, IRel relFileFileType)
        {
            File = file;
            RelFileFileType = relFileFileType;
        }
    }

    public static class Utilities
    {
        /// <summary>A new relationship of the given definition from end1 to end2.</summary>
        public static IRel CreateRel(SPFSession session, string relDefUID, IObject end1, IObject end2)
        {
            IObject rel = new IObject(session, "Rel") { DefUID = relDefUID, UID1 = end1.UID, UID2 = end2.UID };
            return (IRel)rel.Interfaces["IRel"];
        }
    }
}

namespace SPF.Utilities.Types
{
    public enum NodeOutputTypes { OnlyChanged }
}
