/*
 * Stand-in for the server side of the Opc.UaFx OPC UA SDK (namespace Opc.UaFx.Server), with only the
 * members that this project's files call. A started server holds its address space in this process;
 * clients of the stand-in reach it by its address (scheme, host and port).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Opc.UaFx.Client;

namespace Opc.UaFx.Server
{
    public class OpcServer
    {
        internal static readonly List<OpcServer> Running = new List<OpcServer>();
        internal static readonly List<OpcClient> Clients = new List<OpcClient>();
        private Dictionary<OpcNodeId, OpcNode> _nodes = new Dictionary<OpcNodeId, OpcNode>();

        public OpcServer(string address, params OpcNodeManager[] nodeManagers)
        {
            Address = new Uri(address);
            NodeManagers = nodeManagers;
        }

        public Uri Address { get; }
        public IReadOnlyList<OpcNodeManager> NodeManagers { get; }
        internal OpcReadOnlyNamespaceCollection Namespaces { get; private set; }

        /// <summary>
        /// Builds the address space: Root holding Objects, then the nodes of each manager, each put
        /// under the node that it names as the node above. Clients that lost a server at this address
        /// reconnect to this one.
        /// </summary>
        public void Start()
        {
            // Unlike the real OpcServer, starting opens no endpoint: it only builds the node table
            // in memory and adds the server to Running.
            var namespaces = new List<OpcNamespace> { new OpcNamespace("http://opcfoundation.org/UA/") };
            namespaces.AddRange(NodeManagers.SelectMany(manager => manager.Namespaces));
            for (int i = 0; i < namespaces.Count; i++)
                namespaces[i].Index = i;
            Namespaces = new OpcReadOnlyNamespaceCollection(namespaces);

            var nodes = new List<OpcNode>
            {
                new OpcFolderNode(new OpcName("Root")) { Id = OpcObjectTypes.RootFolder },
                new OpcFolderNode(new OpcName("Objects"))
                {
                    Id = OpcObjectTypes.ObjectsFolder, ParentId = OpcObjectTypes.RootFolder, ReferenceType = OpcNode.Organizes
                }
            };
            foreach (var manager in NodeManagers)
            {
                var managerNodes = manager.CreateNodes(new OpcNodeReferenceCollection()).Cast<OpcNode>().SelectMany(WithChildren).ToList();
                manager.Nodes = new OpcReadOnlyNodeCollection(managerNodes);
                nodes.AddRange(managerNodes);
            }
            _nodes = nodes.ToDictionary(node => node.Id);
            foreach (var node in nodes.Where(node => node.ParentId != null && _nodes.ContainsKey(node.ParentId)))
            {
                node.Parent = _nodes[node.ParentId];
                node.Parent.Children.Add(node);
            }

            Running.Add(this);
            foreach (var client in Clients.Where(client => client.Server == null && client.Answers(Address)).ToList())
                client.Reconnect(this);
        }

        /// <summary>Stops serving; each client attached to this server detects the break.</summary>
        public void Stop()
        {
            Running.Remove(this);
            foreach (var client in Clients.Where(client => client.Server == this).ToList())
                client.Break();
        }

        internal OpcNode Find(OpcNodeId id) => _nodes.GetValueOrDefault(id);

        private static IEnumerable<OpcNode> WithChildren(OpcNode node) => node.Children.SelectMany(WithChildren).Prepend(node);
    }

    public class OpcNodeManager
    {
        public OpcNodeManager(params string[] namespaceUris)
        {
            Namespaces = namespaceUris.Select(uri => new OpcNamespace(uri)).ToList();
        }

        internal IReadOnlyList<OpcNamespace> Namespaces { get; }
        public OpcNamespace DefaultNamespace => Namespaces[0];
        public OpcReadOnlyNodeCollection Nodes { get; internal set; } = new OpcReadOnlyNodeCollection(new List<OpcNode>());

        protected internal virtual IEnumerable<IOpcNode> CreateNodes(OpcNodeReferenceCollection references)
        {
            return Enumerable.Empty<IOpcNode>();
        }
    }

    public class OpcNodeReferenceCollection
    {
        /// <summary>Places the node under the node with the given id, which organizes it.</summary>
        public void Add(OpcNode node, OpcNodeId parentId)
        {
            node.ParentId = parentId;
            node.ReferenceType = OpcNode.Organizes;
        }
    }

    /// <summary>The content of a NodeSet2 (UANodeSet) XML file.</summary>
    public class OpcNodeSet
    {
        internal static readonly XNamespace Ns = "http://opcfoundation.org/UA/2011/03/UANodeSet.xsd";
        /// <summary>
        /// Only these three element kinds are read, so other node classes in a NodeSet2 file, such
        /// as types and methods, are skipped; the real node set manager loads them as well.
        /// </summary>
        private static readonly string[] NodeElements = { "UAObject", "UAVariable", "UADataType" };

        internal string[] NamespaceUris { get; private set; }
        internal Dictionary<string, string> Aliases { get; private set; }
        internal XElement[] Nodes { get; private set; }

        public static OpcNodeSet Load(string path)
        {
            var root = XDocument.Load(path).Root;
            return new OpcNodeSet
            {
                NamespaceUris = root.Elements(Ns + "NamespaceUris").Elements(Ns + "Uri").Select(uri => uri.Value).ToArray(),
                Aliases = root.Elements(Ns + "Aliases").Elements(Ns + "Alias").ToDictionary(alias => (string)alias.Attribute("Alias"), alias => alias.Value),
                Nodes = root.Elements().Where(element => NodeElements.Contains(element.Name.LocalName)).ToArray()
            };
        }
    }

    /// <summary>Serves the nodes of the node sets given, in their namespaces.</summary>
    public class OpcNodeSetManager : OpcNodeManager
    {
        private readonly OpcNodeSet[] _sets;

        private OpcNodeSetManager(OpcNodeSet[] sets) : base(sets.SelectMany(set => set.NamespaceUris).Distinct().ToArray())
        {
            _sets = sets;
        }

        public static OpcNodeSetManager Create(params OpcNodeSet[] nodeSets) => new OpcNodeSetManager(nodeSets);

        protected internal override IEnumerable<IOpcNode> CreateNodes(OpcNodeReferenceCollection references)
        {
            foreach (var set in _sets)
            {
                // Maps an id or alias of the file to the server's namespace index.
                OpcNodeId ToServerId(string id)
                {
                    var fileId = new OpcNodeId(set.Aliases.GetValueOrDefault(id, id));
                    return fileId.NamespaceIndex == 0 ? fileId
                        : new OpcNodeId(fileId.Value, Namespaces.First(ns => ns.Value == set.NamespaceUris[fileId.NamespaceIndex - 1]).Index);
                }

                foreach (var element in set.Nodes)
                {
                    var browseName = (string)element.Attribute("BrowseName");
                    var name = new OpcName(browseName.Substring(browseName.IndexOf(':') + 1));
                    OpcNode node;
                    if (element.Name.LocalName == "UAVariable")
                    {
                        var dataTypeId = ToServerId((string)element.Attribute("DataType"));
                        // The Value element of the file is not read, so these variables start with
                        // a null value, whereas the real node set manager takes initial values
                        // from the file.
                        node = new OpcDataVariableNode(null, name)
                        {
                            DataTypeId = dataTypeId,
                            DataType = dataTypeId.NamespaceIndex == 0 && dataTypeId.Value is int type ? (OpcDataType)type : OpcDataType.Undefined,
                            AccessLevel = (OpcAccessLevel)((int?)element.Attribute("AccessLevel") ?? 1),
                            IsArray = ((int?)element.Attribute("ValueRank") ?? -1) >= 0
                        };
                    }
                    else
                    {
                        node = new OpcNode(null, name, element.Name.LocalName == "UAObject" ? OpcNodeCategory.Object : OpcNodeCategory.DataType);
                    }

                    // Only the first inverse reference is kept, as the node's single parent; the
                    // real SDK keeps every reference that the file declares.
                    var above = element.Descendants(OpcNodeSet.Ns + "Reference").FirstOrDefault(reference => (string)reference.Attribute("IsForward") == "false");
                    node.Id = ToServerId((string)element.Attribute("NodeId"));
                    node.DisplayName = (string)element.Element(OpcNodeSet.Ns + "DisplayName") ?? name.Value;
                    node.ParentId = above == null ? null : ToServerId(above.Value);
                    node.ReferenceType = above == null ? node.ReferenceType : ToServerId((string)above.Attribute("ReferenceType"));
                    yield return node;
                }
            }
        }
    }
}
