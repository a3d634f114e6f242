/*
 * Stand-in for the client side of the Opc.UaFx OPC UA SDK (namespace Opc.UaFx.Client), with only the
 * members that this project's files call. A client attaches to a server of the stand-in that runs in
 * this process; there is no network transport, so the security settings are taken and not applied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Opc.UaFx.Server;

namespace Opc.UaFx.Client
{
    public enum OpcSecurityMode { None }

    public enum OpcSecurityAlgorithm { Basic256 }

    public class OpcSecurityPolicy
    {
        public OpcSecurityPolicy(OpcSecurityMode mode, OpcSecurityAlgorithm algorithm) { }
    }

    public class OpcClientIdentity
    {
        public OpcClientIdentity(string userName, string password) { }
    }

    public class OpcClientSecurity
    {
        public OpcSecurityPolicy EndpointPolicy { get; set; }
        public OpcClientIdentity UserIdentity { get; set; }
    }

    public class OpcClient
    {
        private readonly Uri _address;
        private readonly List<OpcMonitoredItem> _items = new List<OpcMonitoredItem>();

        public OpcClient(string serverAddress) => _address = new Uri(serverAddress);

        public event EventHandler Connected;
        public event EventHandler Reconnecting;
        public event EventHandler Reconnected;
        public event EventHandler BreakDetected;
        public event EventHandler Disconnected;
        public event EventHandler<OpcDataChangeReceivedEventArgs> DataChangeReceived;

        public OpcClientSecurity Security { get; } = new OpcClientSecurity();
        public OpcReadOnlyNamespaceCollection Namespaces => Server?.Namespaces;
        internal OpcServer Server { get; private set; }

        public void Connect()
        {
            Server = OpcServer.Running.FirstOrDefault(server => Answers(server.Address)) ?? throw new InvalidOperationException($"No server answers at {_address}.");
            OpcServer.Clients.Add(this);
            Connected?.Invoke(this, EventArgs.Empty);
        }

        public void Disconnect()
        {
            Server = null;
            OpcServer.Clients.Remove(this);
            Disconnected?.Invoke(this, EventArgs.Empty);
        }

        internal bool Answers(Uri address)
        {
            return Uri.Compare(address, _address, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
        }

        internal void Break()
        {
            Server = null;
            BreakDetected?.Invoke(this, EventArgs.Empty);
        }

        internal void Reconnect(OpcServer server)
        {
            Reconnecting?.Invoke(this, EventArgs.Empty);
            Server = server;
            Reconnected?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// A node that is unknown or not a data variable reads here as a value of null; the SDK
        /// instead reports such a read through the returned value's status.
        /// </summary>
        public OpcValue ReadNode(OpcNodeId nodeId) => new OpcValue((Find(nodeId) as OpcDataVariableNode)?.Value);

        /// <summary>Writes and applies the value: the node's change handlers and monitored items hear of it.</summary>
        public void WriteNode(OpcNodeId nodeId, object value) => (Find(nodeId) as OpcDataVariableNode)?.ApplyValue(value);

        public OpcNodeInfo BrowseNode(OpcNodeId nodeId) => OpcNodeInfo.Create(Find(nodeId), Server);

        /// <summary>Monitors each node: its handler gets the current value, then each applied change.</summary>
        public void SubscribeNodes(IEnumerable<OpcSubscribeDataChange> dataChanges)
        {
            foreach (var change in dataChanges)
            {
                // Here the handler runs synchronously on the calling thread, first from the item's
                // constructor, and nothing is returned, while the SDK's SubscribeNodes returns an
                // OpcSubscription and delivers notifications from its publishing cycle.
                _items.Add(new OpcMonitoredItem(change.NodeId, Find(change.NodeId) as OpcDataVariableNode, (sender, e) =>
                {
                    change.Handler(sender, e);
                    DataChangeReceived?.Invoke(this, e);
                }));
            }
        }

        public void UnregisterNodes(OpcUnregisterNodeCollection nodes)
        {
            foreach (var item in _items.Where(item => nodes.Any(node => node.NodeId == item.NodeId)).ToList())
            {
                item.Detach();
                _items.Remove(item);
            }
        }

        private OpcNode Find(OpcNodeId nodeId) => (Server ?? throw new InvalidOperationException("The client is not connected.")).Find(nodeId);
    }

    public class OpcSubscribeDataChange
    {
        public OpcSubscribeDataChange(OpcNodeId nodeId, EventHandler<OpcDataChangeReceivedEventArgs> handler)
        {
            NodeId = nodeId;
            Handler = handler;
        }

        public OpcNodeId NodeId { get; }
        public EventHandler<OpcDataChangeReceivedEventArgs> Handler { get; }
    }

    public class OpcMonitoredItem
    {
        private readonly OpcDataVariableNode _node;
        private readonly EventHandler<OpcDataChangeReceivedEventArgs> _handler;

        internal OpcMonitoredItem(OpcNodeId nodeId, OpcDataVariableNode node, EventHandler<OpcDataChangeReceivedEventArgs> handler)
        {
            NodeId = nodeId;
            _node = node;
            _handler = handler;
            if (node == null)
                return;
            node.AfterApplyChanges += Notify;
            Notify(node, null);
        }

        public OpcNodeId NodeId { get; }

        /// <summary>The value last reported.</summary>
        public OpcValue Value { get; private set; }

        internal void Detach()
        {
            if (_node != null)
                _node.AfterApplyChanges -= Notify;
        }

        private void Notify(object sender, OpcNodeChangesEventArgs e)
        {
            Value = new OpcValue(_node.Value);
            _handler(this, new OpcDataChangeReceivedEventArgs(this));
        }
    }

    public class OpcDataChangeReceivedEventArgs : EventArgs
    {
        internal OpcDataChangeReceivedEventArgs(OpcMonitoredItem item) => Item = item;

        public OpcMonitoredItem Item { get; }
    }

    public class OpcUnregisterNode
    {
        public OpcUnregisterNode(OpcNodeId nodeId) => NodeId = nodeId;

        public OpcNodeId NodeId { get; }
    }

    public class OpcUnregisterNodeCollection : List<OpcUnregisterNode> { }

    public class OpcReference
    {
        internal OpcReference(OpcNodeId referenceType) => ReferenceType = referenceType;

        public OpcNodeId ReferenceType { get; }
    }

    /// <summary>What a browse tells of a node of the server.</summary>
    public class OpcNodeInfo
    {
        private readonly OpcNode _node;
        private protected readonly OpcServer _server;

        internal OpcNodeInfo(OpcNode node, OpcServer server)
        {
            _node = node;
            _server = server;
        }

        public OpcNodeId NodeId => _node.Id;
        public OpcName Name => _node.Name;
        public OpcText DisplayName => new OpcText(_node.DisplayName);
        public OpcReference Reference => new OpcReference(_node.ReferenceType);

        public IEnumerable<OpcNodeInfo> Children() => _node.Children.Select(child => Create(child, _server));

        internal static OpcNodeInfo Create(OpcNode node, OpcServer server)
        {
            return node is OpcDataVariableNode variable ? new OpcVariableNodeInfo(variable, server)
                : node == null ? null : new OpcNodeInfo(node, server);
        }
    }

    public class OpcVariableNodeInfo : OpcNodeInfo
    {
        private readonly OpcDataVariableNode _variable;

        internal OpcVariableNodeInfo(OpcDataVariableNode variable, OpcServer server) : base(variable, server) => _variable = variable;

        public OpcTypeNodeInfo DataType => _variable.DataTypeId == null ? null : new OpcTypeNodeInfo(_variable.DataTypeId, _server);
        public bool IsArray => _variable.IsArray;
        public OpcAccessLevel AccessLevel => _variable.AccessLevel;
    }

    /// <summary>A data type: built in (namespace 0), or a DataType node of a model, derived from its base type.</summary>
    public class OpcTypeNodeInfo
    {
        private readonly OpcNodeId _id;
        private readonly OpcNode _node;
        private readonly OpcServer _server;

        internal OpcTypeNodeInfo(OpcNodeId id, OpcServer server)
        {
            _id = id;
            _server = server;
            _node = server.Find(id);
        }

        public OpcName Name => _node?.Name ?? new OpcName(UnderlyingType.ToString());
        public OpcTypeNodeInfo BaseType => _node?.ParentId == null ? null : new OpcTypeNodeInfo(_node.ParentId, _server);

        public OpcDataType UnderlyingType => _node != null ? BaseType?.UnderlyingType ?? OpcDataType.Undefined
            : _id.NamespaceIndex == 0 && _id.Value is int type ? (OpcDataType)type : OpcDataType.Undefined;

        public override string ToString() => Name.Value;
    }
}
