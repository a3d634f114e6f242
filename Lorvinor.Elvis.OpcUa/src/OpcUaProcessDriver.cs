/*
 * Connects the process driver to an OPC UA server at an endpoint URI built from the configuration,
 * and tracks connection state through the client's events. Connect and reconnect set Connected,
 * cache the server namespace table and subscribe every node key in _nodes; break and disconnect
 * clear that map and the table again. Subscribed data changes are converted once per mapped
 * datapoint and raised as process values, while single reads and writes call the client directly
 * and do nothing while disconnected. Datapoint extraction reopens the connection, waits up to
 * about ten seconds for it, then walks the address space from the root folder and builds datapoint
 * descriptions with suggested folder paths.
 */
using Lorvinor.Elvis.Core;
using Lorvinor.Elvis.CustomBehaviour;
using Lorvinor.Elvis.OpcUa.Properties;
using Lorvinor.Elvis.Server;
using Lorvinor.Elvis.Server.DesignSupport;
using Opc.UaFx;
using Opc.UaFx.Client;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Lorvinor.Elvis.OpcUa
{
    [ConfigObjectType(typeof(OpcUaProcessDriverConfiguration))]
    [LicensedComponent('D', true)]
    [DisplayName("OpcUaClient")]
    public class OpcUaProcessDriver : AsyncProcessDriver, IProcessDriverCheckDatapoint, IProcessDriverExtractDatapoints
    {
        /// <summary>
        /// dictionary of nodeID and all elvis datapoints configured with node ID
        /// </summary>
        private readonly Dictionary<string, List<Datapoint>> _nodes = new Dictionary<string, List<Datapoint>>();
        /// <summary>
        /// Folder paths produced during one browse, each with the namespace index of its node; it
        /// is cleared at each extraction and used to make repeated folder paths distinct.
        /// </summary>
        private readonly Dictionary<string, int> _paths = new Dictionary<string, int>();
        private OpcClient _client;
        /// <summary>
        /// Set from the client on connect and reconnect, and set to null on break, disconnect,
        /// reconnecting and close; every address translation through ValueHelper receives it.
        /// </summary>
        private OpcReadOnlyNamespaceCollection _namespaces;
        private static readonly IElvisLog Log = ElvisLogManager.GetLogger(typeof(OpcUaProcessDriver));

        /// <summary>
        /// Hides the base property with a typed cast, which throws InvalidCastException if the base
        /// configuration has another type.
        /// </summary>
        public new OpcUaProcessDriverConfiguration ConfigObject => (OpcUaProcessDriverConfiguration)base.ConfigObject;

        /// <summary>
        /// OPC UA successfully connected to OPC server.
        /// </summary>
        private bool Connected { get; set; }

        /// <summary>
        /// OPC UA was successfully disconnected to OPC server.
        /// </summary>
        private bool Disconnected { get; set; }

        /// <inheritdoc />
        public override void Open()
        {
            OpcUaLicenceManagement.ActivateLicenceKey();

            // A missing server name fails before any client is created or the previous one is
            // disconnected.
            if (string.IsNullOrEmpty(ConfigObject.Server))
                throw new ProcessPortException(Resources.OpcEndPointServerNotDefined);

            // With server "host", port 4840 and service "svc" this gives
            // "<scheme>://host:4840/svc"; without a service name the URI ends after the port.
            string endPointUri = string.IsNullOrEmpty(ConfigObject.OpcServiceName) ?
                $"{ConfigObject.SchemaDescription}://{ConfigObject.Server}:{ConfigObject.Port}" :
                $"{ConfigObject.SchemaDescription}://{ConfigObject.Server}:{ConfigObject.Port}/{ConfigObject.OpcServiceName}";

            try
            {
                // Open can run again, for example from ExtractDatapoints, so any earlier client is
                // disconnected before being replaced.
                _client?.Disconnect();
                _client = new OpcClient(endPointUri);

                var userName = ConfigObject.UserName;
                var password = ConfigObject.UserPassword;
                // Both a user name and a password are needed for a user identity; if either is
                // empty the endpoint policy is set to security mode None instead.
                if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(password))
                {
                    _client.Security.EndpointPolicy = new OpcSecurityPolicy(OpcSecurityMode.None,
                                                                             OpcSecurityAlgorithm.Basic256);
                }
                else
                {
                    _client.Security.UserIdentity = new OpcClientIdentity(userName, password);
                }

                // Handlers are attached before Connect so the connection events raised for this
                // client reach the handlers that set state and subscribe nodes.
                _client.Connected += ClientConnected;
                _client.Reconnecting += ClientReconnecting;
                _client.Reconnected += ClientReconnected;
                _client.DataChangeReceived += ClientDataChangeReceived;
                _client.BreakDetected += ClientBreakDetected;
                _client.Disconnected += ClientDisconnected;

                _client.Connect();

                // Success is reported once Connect returns; any failure is logged and rethrown so
                // the caller sees it.
                OnStatusChanged(new StatusChangedEventArgs(true));
            }
            catch (Exception exc)
            {
                Log.Error(exc);
                throw;
            }
        }

        /// <summary>
        /// Subscribed values arrive through HandleDataChanged, which SubscribeNodes passes with
        /// each subscription; this client-wide handler only asserts.
        /// </summary>
        private void ClientDataChangeReceived(object sender, OpcDataChangeReceivedEventArgs e)
        {
            Debug.Assert(sender != null);
            // Do nothing at the moment.
        }

        private void ClientDisconnected(object sender, EventArgs e)
        {
            Disconnected = true;
            Connected = false;
            UnregisterNodes();
            _namespaces = null;
        }

        /// <summary>
        /// The node map is emptied here, so the next connect or reconnect rebuilds and resubscribes
        /// it through SubscribeNodes.
        /// </summary>
        private void ClientBreakDetected(object sender, EventArgs e)
        {
            Connected = false;
            UnregisterNodes();
            _namespaces = null;
        }

        /// <summary>
        /// Clearing Connected stops reads, writes and datapoint checks until ClientReconnected
        /// runs; _nodes is kept here.
        /// </summary>
        private void ClientReconnecting(object sender, EventArgs e)
        {
            Connected = false;
            _namespaces = null;
        }

        /// <summary>
        /// The namespace table is refreshed before SubscribeNodes because building the node map
        /// takes it as input.
        /// </summary>
        private void ClientReconnected(object sender, EventArgs e)
        {
            Connected = true;
            _namespaces = _client.Namespaces;
            SubscribeNodes();
        }

        private void ClientConnected(object sender, EventArgs e)
        {
            Connected = true;
            _namespaces = _client.Namespaces;
            SubscribeNodes();
        }

        /// <inheritdoc />
        public override void Close()
        {
            // Nodes are unregistered before Disconnect, since UnregisterNodes sends its request
            // through the same client.
            if (_client != null)
            {
                UnregisterNodes();
                _namespaces = null;
                _client.Disconnect();
            }
            base.Close();
        }

        /// <inheritdoc />
        public override void AsyncWriteValue(string address, object value, DatapointType datapointType)
        {
            // Writes are dropped without error or log while not connected.
            if (!IsConnected)
                return;

            value = ValueHelper.ConvertProcessValueToSend(datapointType, value, ConfigObject.ReverseByteOrder, Log);
            // A null translation result becomes an empty node ID string.
            var nodeId = ValueHelper.ToNamespaceIndex(address, _namespaces, Log) ?? "";
            Log.Info($"Write value: {value} to nodeId: {nodeId}");
            _client.WriteNode(nodeId, value);
        }

        /// <inheritdoc />
        public override void AsyncReadValue(string address, DatapointType datapointType)
        {
            // Every failure is logged and swallowed, so no value is raised for a failed read.
            try
            {
                Log.Info("AsyncReadValue: address=" + address + ".");
                if (!IsConnected)
                    return;
                var val = _client.ReadNode(ValueHelper.ToNamespaceIndex(address, _namespaces, Log) ?? "");

                var value = ValueHelper.ConvertProcessValueReceived(datapointType, val.Value, ConfigObject.ReverseByteOrder, Log);

                // The received value is reported under the address as given, not under the
                // translated node ID.
                var ri = new ProcessValueReceiveInfo(address, value, null, DebugProcessPortEventType.ReadValue);

                var args = new ProcessValueReceivedEventArgs(ri);

                OnProcessValueReceived(args);
            }
            catch (Exception exc)
            {
                Log.Error(nameof(AsyncReadValue), exc);
            }
        }

        /// <summary>
        /// Subscribe all nodes that contains a datapoint. If one or all connection failed, subscription is done on next reconnect.
        /// </summary>
        private void SubscribeNodes()
        {
            // Without a port there are no connected datapoints, so nothing is mapped or
            // subscribed.
            if (Port == null)
                return;
            try
            {
                // _nodes, the port's connected datapoints and the current namespace table are
                // handed to ValueHelper, and the keys of _nodes afterwards are what get
                // subscribed.
                ValueHelper.CreateAddressDpMap(_nodes, Port.GetConnectedDatapoints().ToList(), Log, _namespaces);

                var dataChanges = new List<OpcSubscribeDataChange>();

                // Subscribes to the tags using the configured event handlers.
                foreach (var kvp in _nodes)
                {
                    Log.Info("OpcSubscribeDataChange: kvp.Key: " + kvp.Key);
                    dataChanges.Add(new OpcSubscribeDataChange(kvp.Key, HandleDataChanged));
                }
                // All nodes are subscribed in one request; a failure is only logged.
                _client.SubscribeNodes(dataChanges);
            }
            catch (Exception exc)
            {
                Log.Error(nameof(SubscribeNodes), exc);
            }
        }

        /// <summary>
        /// When nothing is mapped, no unregister request is sent to the client.
        /// </summary>
        private void UnregisterNodes()
        {
            if (!_nodes.Any())
                return;
            OpcUnregisterNodeCollection unregisterables = new OpcUnregisterNodeCollection();
            foreach (KeyValuePair<string, List<Datapoint>> kvp in _nodes)
            {
                unregisterables.Add(new OpcUnregisterNode(kvp.Key));
            }

            _client.UnregisterNodes(unregisterables);

            // The map is cleared after unregistering so the next SubscribeNodes starts from an
            // empty map.
            _nodes.Clear();
        }

        private void HandleDataChanged(object sender, OpcDataChangeReceivedEventArgs e)
        {
            try
            {
                // The sender is the monitored item, and its NodeId.OriginalString is the key used
                // to look up the datapoints mapped to that node.
                var monitoredItem = (OpcMonitoredItem)sender;

                // Get the datapoints of the changed node.
                var key = monitoredItem.NodeId.OriginalString;
                _nodes.TryGetValue(key, out var dps);
                // A change on a node that is not in the map is logged as an error and raised for
                // no datapoint.
                if (dps == null)
                {
                    Log.Error("Node " + key + " not mapped to any datapoint.");
                    return;
                }

                var ris = new List<ProcessValueReceiveInfo>();

                // From here the key holds the address translated through the namespace table, and
                // that form is what the raised values carry.
                key = ValueHelper.ToNamespace(monitoredItem.NodeId.OriginalString, _namespaces, Log);

                foreach (var dp in dps)
                {
                    // The same raw value is converted separately for each datapoint using that
                    // datapoint's type, so two datapoints on one node can receive different
                    // values.
                    var value = ValueHelper.ConvertProcessValueReceived(dp.DatapointType, e.Item.Value.Value, ConfigObject.ReverseByteOrder, Log);
                    var ri = new ProcessValueReceiveInfo(key, value, null, DebugProcessPortEventType.ValueChanged);
                    Log.Info($"Data changed on process address {key}, value={value}, e.Item.Value={e.Item.Value.Value} handled for datapoint {dp.Path}");
                    ris.Add(ri);
                }

                // All datapoints of the node are raised together in one event.
                OnProcessValueReceived(new ProcessValueReceivedEventArgs(ris.ToArray()));

            }
            catch (Exception exc)
            {
                Log.Error(nameof(HandleDataChanged), exc);
            }
        }

        private bool IsConnected => Connected;

        /// <inheritdoc />
        string IProcessDriverCheckDatapoint.CheckDatapoint(ProcessDriverDatapointData datapoint)
        {
            // A null result means no problem is reported, which is also what happens when the node
            // is not a variable or has no data type.
            if (!IsConnected)
                return null;  //can't check anything, so do nothing

            var nodeId = new OpcNodeId(ValueHelper.ToNamespaceIndex(datapoint.ProcessAddress.Address, _namespaces, Log));
            if (!(_client.BrowseNode(nodeId) is OpcVariableNodeInfo variable))
                return null;

            var dataType = variable.DataType;
            if (dataType == null)
                return null;

            var opcDataType = dataType.UnderlyingType;

            // A wrong-type message appears only if every condition holds: the mapped CLR type
            // differs, the datapoint type is neither object nor string, the OPC type is neither
            // Undefined nor String, and the pair is not one of the tolerated ones. For example,
            // OPC Int16 maps to short, so an int datapoint passes as a tolerated pair while a long
            // datapoint gets the message.
            if (GetTypeFromOpcTypeNodeInfo(dataType) != datapoint.DatapointType.DataType && datapoint.DatapointType.DataType != typeof(object) && opcDataType != OpcDataType.Undefined && datapoint.DatapointType.DataType != typeof(string) && opcDataType != OpcDataType.String &&
                !((opcDataType == OpcDataType.Int16 && datapoint.DatapointType.DataType == typeof(int)) ||
                (opcDataType == OpcDataType.Int32 && datapoint.DatapointType.DataType == typeof(short)) ||
                (opcDataType == OpcDataType.Float && datapoint.DatapointType.DataType == typeof(double)) ||
                (opcDataType == OpcDataType.Double && datapoint.DatapointType.DataType == typeof(float)) ||
                (opcDataType == OpcDataType.Boolean && datapoint.DatapointType.DataType == typeof(short)) ||
                (opcDataType == OpcDataType.Int16 && datapoint.DatapointType.DataType == typeof(bool)) ||
                (opcDataType == OpcDataType.Boolean && datapoint.DatapointType.DataType == typeof(int)) ||
                (opcDataType == OpcDataType.Int32 && datapoint.DatapointType.DataType == typeof(bool))))
                return String.Format(Resources.CheckDatapointWrongType, opcDataType);

            return null;
        }

        /// <summary>
        /// Recursively turns variable children into datapoint descriptions and treats every other
        /// child as a folder to descend into.
        /// </summary>
        private void Browse(OpcNodeInfo node, List<ProcessDriverDatapointData> datapoints, Dictionary<Type, ProcessDriverDatapointTypeData> datapointTypes, string path, IProgressAndCancellationCallback progress)
        {
            // Names are tracked per parent node, so a second variable with the same name under one
            // parent is skipped and the first one is kept.
            List<string> variableNames = new List<string>();
            foreach (OpcNodeInfo child in node.Children())
            {
                if (progress != null)
                {
                    if (progress.CancellationPending)
                    {
                        // Cancellation sets Cancel and returns from this level only, leaving the
                        // remaining children unvisited.
                        progress.Cancel = true;
                        return;
                    }

                    // Progress grows with the number of datapoints found and never reaches 100: 0
                    // datapoints give 0, 100 give 50 and 300 give 75, and the clamp caps it at 99.
                    int value = (int)(100.0 - 100.0 / (1.0 + 0.01 * datapoints.Count));
                    if (value < 0)
                        value = 0;
                    else if (value >= 100)
                        value = 99;
                    progress.ReportProgress(value);
                }

                if (child is OpcVariableNodeInfo variable)
                {
                    if (variableNames.Contains(variable.Name.Value))
                    {
                        continue;
                    }
                    variableNames.Add(variable.Name.Value);

                    // dt is used only for the log line, shows "null" when there is no data type,
                    // and a failure while reading it is logged and not rethrown.
                    string dt = "null";
                    try
                    {
                        if (variable.DataType != null)
                            dt = variable.DataType.ToString();
                    }
                    catch (Exception exc)
                    {
                        Debug.WriteLine(exc);
                        Log.Error(exc);
                    }
                    OpcTypeNodeInfo baseType = variable.DataType?.BaseType;
                    Log.Info($"DisplayName: {node.DisplayName}, Name: {node.Name}, DataType: {dt}, BaseType: {baseType}");

                    var datapointType = GetTypeFromOpcTypeNodeInfo(variable.DataType);
                    // The mapping returns null only when the variable has no data type; every
                    // unknown OPC type maps to string, so those variables are kept.
                    if (datapointType == null)
                    {
                        continue;
                    }

                    PropertyAttributes datapointTypeAttributes = PropertyAttributes.None;
                    // datapointTypes is shared across the whole recursion and gets a standard type
                    // description once per CLR type.
                    if (!datapointTypes.TryGetValue(datapointType, out var stdDatapointTypeData))
                    {
                        stdDatapointTypeData = ProcessDriverDatapointTypeData.StdDatapointTypeFromClrType(datapointType);
                        datapointTypes.Add(datapointType, stdDatapointTypeData);
                    }
                    if (variable.IsArray)
                        datapointTypeAttributes |= PropertyAttributes.Array;

                    // The type name is "OPCUA\\" followed by the OPC data type name, and variables
                    // whose IsArray is set are marked as arrays.
                    var datapointTypeData = new ProcessDriverDatapointTypeData("OPCUA\\" + variable.DataType?.Name.Value, datapointType, datapointTypeAttributes, null, double.NaN, double.NaN, null, null);
                    // Backslashes in the variable name become underscores; the backslash is the
                    // separator in the suggested folder paths.
                    var dpd = new ProcessDriverDatapointData(Datapoint.Class, variable.Name.Value.Replace('\\', '_'),
                        new ProcessAddress()
                        {
                            Address = ValueHelper.ToNamespace(variable.NodeId, _namespaces, Log),
                            Write = (variable.AccessLevel & OpcAccessLevel.CurrentWrite) > 0,
                            Read = (variable.AccessLevel & OpcAccessLevel.CurrentRead) > 0,
                            Receive = true
                        },
                        datapointTypeData,
                        variable.DisplayName)
                    {
                        SuggestedFolderName = path
                    };
                    Debug.WriteLine($"SuggestedFolder: {path}, Variable: {variable.DisplayName}, Address: {variable.NodeId}, RefType: {child.Reference.ReferenceType}");
                    datapoints.Add(dpd);
                }
                else
                {
                    // this is a folder, walk down the tree:
                    var newPath = path + "\\" +
                                  ((string.IsNullOrEmpty(child.DisplayName.Value)) ? (child.Name.Value ?? "") : (child.DisplayName.Value ?? ""));
                    // A folder path seen before gets its namespace index appended, so a second
                    // "Root\\Objects\\Server" in namespace 2 becomes "Root\\Objects\\Server.2";
                    // the folder name is the display name, or the browse name when the display
                    // name is empty.
                    if (_paths.ContainsKey(newPath))
                    {
                        newPath = $"{newPath}.{child.NodeId.NamespaceIndex}";
                        _paths[newPath] = child.NodeId.NamespaceIndex;
                    }
                    else
                    {
                        _paths.Add(newPath, child.NodeId.NamespaceIndex);
                    }
                    Debug.WriteLine("NewPath: " + newPath);
                    Browse(child,
                                      datapoints,
                                      datapointTypes,
                                      newPath,
                                      progress);
                }
            }
        }

        /// <summary>
        /// Maps an OPC data type to a CLR type, returning null only for a missing type; ByteString,
        /// LocalizedText and every unlisted type become string.
        /// </summary>
        private Type GetTypeFromOpcTypeNodeInfo(OpcTypeNodeInfo typeInfo)
        {
            if (typeInfo == null)
            {
                Log.Warn("Node has no type info.");
                return null;
            }
            switch (typeInfo.UnderlyingType)
            {
                case OpcDataType.Boolean:
                    return typeof(bool);
                case OpcDataType.SByte:
                    return typeof(sbyte);
                case OpcDataType.Byte:
                    return typeof(byte);
                case OpcDataType.Int16:
                    return typeof(Int16);
                case OpcDataType.UInt16:
                    return typeof(UInt16);
                case OpcDataType.Int32:
                    return typeof(Int32);
                case OpcDataType.UInt32:
                    return typeof(UInt32);
                case OpcDataType.Int64:
                    return typeof(Int64);
                case OpcDataType.UInt64:
                    return typeof(UInt64);
                case OpcDataType.Float:
                    return typeof(float);
                case OpcDataType.Double:
                    return typeof(double);
                case OpcDataType.String:
                    return typeof(string);
                case OpcDataType.DateTime:
                    return typeof(DateTime);
                case OpcDataType.Guid:
                    return typeof(Guid);
                case OpcDataType.ByteString:
                    return typeof(string);
                case OpcDataType.LocalizedText:
                    return typeof(string);
            }
            Log.Info($"OpcDataType {typeInfo.UnderlyingType} returned as system type string.");
            return typeof(string);
        }

        /// <inheritdoc />
        IEnumerable<ProcessDriverDatapointData> IProcessDriverExtractDatapoints.ExtractDatapoints(IProgressAndCancellationCallback progress)
        {
            // Open disconnects and replaces any existing client, so extraction always works on a
            // fresh connection.
            Open();     // to make sure the driver is initialized with a datapoint view!

            List<ProcessDriverDatapointData> datapoints = new List<ProcessDriverDatapointData>();
            using AutoResetEvent done = new AutoResetEvent(false);
            // A background task checks Connected once per second, up to 10 times, and then signals
            // the event in either case.
            Task.Factory.StartNew(async () =>
            {
                int tries = 0;
                while (!Connected && tries < 10)
                {
                    await Task.Delay(TimeSpan.FromSeconds(1));
                    tries++;
                }
                done.Set();
            });

            // Blocks until the wait ends; browsing then starts even if the connection never came
            // up, and its exceptions are logged and rethrown.
            done.WaitOne();

            try
            {
                var rootNode = _client.BrowseNode(OpcObjectTypes.RootFolder);
                // A null root node gives an empty datapoint list.
                if (rootNode == null)
                    return datapoints;

                Dictionary<Type, ProcessDriverDatapointTypeData> datapointTypes = new Dictionary<Type, ProcessDriverDatapointTypeData>();

                var rootName = rootNode.DisplayName.Value;
                // With service name "a/b" and root display name "Root" the starting path is
                // "a_b\\Root"; with no service name it is just "Root".
                var path = string.IsNullOrEmpty(ConfigObject.OpcServiceName) ? rootName : ConfigObject.OpcServiceName.Replace('/', '_') + "\\" + rootName;
                // Clearing the paths limits duplicate detection to this one extraction.
                _paths.Clear();
                Browse(rootNode, datapoints, datapointTypes, path, progress);
            }
            catch (Exception exc)
            {
                Log.Error(exc);
                throw;
            }

            return datapoints;
        }
    }
}
