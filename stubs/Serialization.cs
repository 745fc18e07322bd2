// Stand-in for the host application's SDK: saved blocks as nodes, elements and attributes over an
// XML document (<Node Name="..."> holds nodes and <Element Name="..." attribute="...">value</Element>),
// the helpers that migration providers call, and the migrator that chains the providers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace torneTec.HostCoreServer.PluginIOFunctionLibrary
{
    public interface ICoreSerializeNode : torneTec.ConfigurationIO.ICoreSerializeNode
    {
        string Name { get; }

        ICoreSerializeNode Parent { get; }

        SerializeCollection<ICoreSerializeNode> Nodes { get; }

        SerializeCollection<ICoreSerializeElement> Elements { get; }

        ICoreSerializeNode GetNode(string name);

        ICoreSerializeElement GetElement(string name);
    }

    public interface ICoreSerializeElement
    {
        string Name { get; }

        object Value { get; set; }

        SerializeCollection<ICoreSerializeAttribute> Attributes { get; }
    }

    public interface ICoreSerializeAttribute
    {
        object Value { set; }
    }

    // The children of one kind; Create always adds a new one.
    public class SerializeCollection<T> : IEnumerable<T>
    {
        private readonly Func<IEnumerable<T>> items;
        private readonly Func<string, T> create;

        public SerializeCollection(Func<IEnumerable<T>> items, Func<string, T> create)
        {
            this.items = items;
            this.create = create;
        }

        public T Create(string name)
        {
            return create(name);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return items().ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class XmlSerializeNode : ICoreSerializeNode
    {
        public XmlSerializeNode(XElement node)
        {
            Xml = node;
        }

        public XElement Xml { get; }

        public string Name => Xml.Attribute("Name").Value;

        public ICoreSerializeNode Parent => Xml.Parent == null ? null : new XmlSerializeNode(Xml.Parent);

        public SerializeCollection<ICoreSerializeNode> Nodes =>
            new SerializeCollection<ICoreSerializeNode>(() => Children("Node").Select(node => new XmlSerializeNode(node)), name => new XmlSerializeNode(Add("Node", name)));

        public SerializeCollection<ICoreSerializeElement> Elements =>
            new SerializeCollection<ICoreSerializeElement>(() => Children("Element").Select(element => new XmlSerializeElement(element)), name => new XmlSerializeElement(Add("Element", name)));

        public static XmlSerializeNode Load(string fileName)
        {
            return new XmlSerializeNode(XDocument.Load(fileName).Root);
        }

        public ICoreSerializeNode GetNode(string name)
        {
            return Nodes.FirstOrDefault(node => node.Name == name);
        }

        public ICoreSerializeElement GetElement(string name)
        {
            return Elements.FirstOrDefault(element => element.Name == name);
        }

        public override string ToString()
        {
            return Xml.ToString();
        }

        private IEnumerable<XElement> Children(string kind)
        {
            return Xml.Elements(kind);
        }

        private XElement Add(string kind, string name)
        {
            var child = new XElement(kind, new XAttribute("Name", name));
            Xml.Add(child);
            return child;
        }
    }

    public class XmlSerializeElement : ICoreSerializeElement
    {
        private readonly XElement element;

        public XmlSerializeElement(XElement element)
        {
            this.element = element;
        }

        public string Name => element.Attribute("Name").Value;

        public object Value
        {
            get { return element.Value; }
            set { element.Value = value.ToString(); }
        }

        public SerializeCollection<ICoreSerializeAttribute> Attributes =>
            new SerializeCollection<ICoreSerializeAttribute>(() => Enumerable.Empty<ICoreSerializeAttribute>(), name => new XmlSerializeAttribute(element, name));
    }

    public class XmlSerializeAttribute : ICoreSerializeAttribute
    {
        private readonly XElement element;
        private readonly string name;

        public XmlSerializeAttribute(XElement element, string name)
        {
            this.element = element;
            this.name = name;
        }

        public object Value
        {
            set { element.SetAttributeValue(name, value); }
        }
    }

    // A saved block node holds its InternalVersion, FunctionLibraryVersion and
    // EquivalentCircuitUseCases; the saved project above it holds the SignalChainConfiguration.
    public static class SerializationHelper
    {
        public static string GetInternalVersion(ICoreSerializeNode blockNode)
        {
            return blockNode.GetElement("InternalVersion")?.Value.ToString();
        }

        public static string GetInternalBlockName(this ICoreSerializeNode blockNode)
        {
            return blockNode.Name;
        }

        public static void SetReadOnlyAttribute(this ICoreSerializeNode node, string elementName, string value)
        {
            node.GetElement(elementName)?.Attributes.Create("ReadOnly").Value = value;
        }

        // Renames the port id "<block><oldSuffix>" wherever the signal chain configuration holds it.
        public static void ChangePortIdInSignalChainConfiguration(this ICoreSerializeNode blockNode, string blockName, string oldSuffix, string newSuffix)
        {
            ICoreSerializeNode project = blockNode;
            while (project.Parent != null)
            {
                project = project.Parent;
            }

            RenameValues(project.GetNode("SignalChainConfiguration"), blockName + oldSuffix, blockName + newSuffix);
        }

        public static ICoreSerializeNode SetEquivalentCircuitUseCases(this ICoreSerializeNode blockNode, IList<string> useCases)
        {
            ICoreSerializeNode useCasesNode = blockNode.GetNode("EquivalentCircuitUseCases") ?? blockNode.Nodes.Create("EquivalentCircuitUseCases");
            foreach (string useCase in useCases)
            {
                useCasesNode.Elements.Create("UseCase").Value = useCase;
            }

            return blockNode;
        }

        // Ends a migration step: the block is now at the new internal version. The display name is
        // for the host's migration report, which the stand-in doesn't have.
        public static ICoreSerializeNode Finish(this ICoreSerializeNode blockNode, string fromVersion, string toVersion, string displayName)
        {
            (blockNode.GetElement("InternalVersion") ?? blockNode.Elements.Create("InternalVersion")).Value = toVersion;
            return blockNode;
        }

        public static ICoreSerializeNode Finish(this ICoreSerializeNode blockNode, string fromVersion, string toVersion, string funcLibVersion, string displayName)
        {
            (blockNode.GetElement("FunctionLibraryVersion") ?? blockNode.Elements.Create("FunctionLibraryVersion")).Value = funcLibVersion;
            return blockNode.Finish(fromVersion, toVersion, displayName);
        }

        private static void RenameValues(ICoreSerializeNode node, string oldValue, string newValue)
        {
            if (node == null)
            {
                return;
            }

            foreach (ICoreSerializeElement element in node.Elements.Where(element => element.Value.ToString() == oldValue))
            {
                element.Value = newValue;
            }

            foreach (ICoreSerializeNode child in node.Nodes)
            {
                RenameValues(child, oldValue, newValue);
            }
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class MigrationProviderAttribute : Attribute
    {
        public MigrationProviderAttribute(string id, int fromVersion, int toVersion)
        {
            Id = id;
            FromVersion = fromVersion;
            ToVersion = toVersion;
        }

        public string Id { get; }

        public int FromVersion { get; }

        public int ToVersion { get; }
    }

    public abstract class MigrationProviderBase<T>
    {
        protected MigrationProviderBase(Migrator<T> migrator)
        {
            Migrator = migrator;
        }

        protected Migrator<T> Migrator { get; }

        public abstract T MigrateItem(T item);
    }

    // Finds the providers of an item's migrate id by their attribute in the migrator's assembly
    // and runs them in a chain from the item's version up to the target version.
    public abstract class Migrator<T>
    {
        public T MigrateItem(int targetVersion, T item)
        {
            string id = GetItemMigrateId(item);
            var providers = GetType().Assembly.GetTypes()
                .Select(type => (Type: type, Step: type.GetCustomAttribute<MigrationProviderAttribute>()))
                .Where(provider => provider.Step != null && provider.Step.Id == id)
                .ToList();
            int version = GetItemVersion(item);
            while (version < targetVersion)
            {
                var next = providers.FirstOrDefault(provider => provider.Step.FromVersion == version && provider.Step.ToVersion <= targetVersion);
                if (next.Type == null)
                {
                    break;
                }

                item = ((MigrationProviderBase<T>)Activator.CreateInstance(next.Type, this)).MigrateItem(item);
                version = next.Step.ToVersion;
            }

            return item;
        }

        protected abstract string GetItemMigrateId(T item);

        protected abstract int GetItemVersion(T item);
    }
}
