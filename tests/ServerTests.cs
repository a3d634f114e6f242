/*
 * Runs the sample server program and its node managers in this process. Main must stop at the
 * licence check, and a started server must hold the custom Machine_1 nodes, the PackML sample
 * values and a change handler that prints each applied write. ProgramTests needs no server, while
 * ServerTests starts one per test and stops it in Dispose. NodeManagers keeps the order given in
 * Sample.StartServer, so index 0 is the node set manager and index 1 the custom manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Opc.UaFx;
using Opc.UaFx.Client;
using Opc.UaFx.Server;
using Server;
using Xunit;

namespace Tests
{
    public class ProgramTests
    {
        [Fact]
        public void Main_PrintsTheLicenceExceptionAndStartsNoServer()
        {
            var output = Sample.Output(() => Program.Main(new string[0]));

            Assert.Contains("The licence key is not accepted.", output);
            Assert.DoesNotContain("started", output);
            Assert.Throws<InvalidOperationException>(() => new OpcClient(Sample.Address).Connect());
        }
    }

    public class ServerTests : IDisposable
    {
        private readonly OpcServer _server = Sample.StartServer();

        public void Dispose() => _server.Stop();

        /// <summary>
        /// Maps each variable's browse name to its value; a name repeated within one manager would
        /// make ToDictionary throw.
        /// </summary>
        private Dictionary<string, object> Values(int manager) =>
            _server.NodeManagers[manager].Nodes.OfType<OpcDataVariableNode>().ToDictionary(node => node.Name.Value, node => node.Value);

        [Fact]
        public void CreateNodes_PutsMachine1WithItsVariablesUnderObjects()
        {
            var folder = _server.NodeManagers[1].Nodes.Single(node => node.Name.Value == "Machine_1");

            Assert.Equal(OpcObjectTypes.ObjectsFolder, folder.Parent.Id);
            // Skip(1) leaves out the folder itself, so this relies on the folder coming first in
            // the manager's Nodes.
            Assert.All(_server.NodeManagers[1].Nodes.Skip(1), node => Assert.Same(folder, node.Parent));
            Assert.Equal(new Dictionary<string, object>
            {
                ["Name"] = "Machine 1", ["Status"] = (byte)1, ["Position"] = (sbyte)-1, ["IsActive"] = true,
                ["Temperature"] = 18.3, ["StatusChar"] = (byte)0x41
            }, Values(1));
            Assert.Equal(OpcDataType.Double, _server.NodeManagers[1].Nodes.OfType<OpcDataVariableNode>().Single(node => node.Name.Value == "Temperature").DataType);
        }

        [Fact]
        public void SubscribeNodes_SetsSampleValuesByModelAndBuiltInTypeName()
        {
            Assert.Equal(new Dictionary<string, object>
            {
                ["MachSpeed"] = 64.64,                              // LREAL
                ["ProdProcessedCount"] = 32,                        // DINT
                ["StateChangeInProcess"] = true,                    // BOOL
                ["UnitName"] = "hello",                             // STRING
                ["UnitModeChar"] = (byte)104,                       // CHAR
                ["StateChangeTime"] = new byte[] { 22, 10, 10, 11, 30, 0, 1, 0 }, // DT
                ["CurMachSpeed"] = 64.64,                           // built-in Double
                ["AccTimeSinceReset"] = null                        // LTIME, not listed
            }, Values(0));
        }

        [Fact]
        public void ChangeHandler_PrintsEachAppliedValueChange()
        {
            var client = new OpcClient(Sample.Address);
            client.Connect();
            // Names must be unique across both managers here, or ToDictionary throws.
            var nodes = _server.NodeManagers.SelectMany(manager => manager.Nodes).ToDictionary(node => node.Name.Value, node => node.Id);

            var output = Sample.Output(() =>
            {
                client.WriteNode(nodes["Temperature"], 20.0);
                // A byte array is expected to print one line per element, so {7, 8} gives two
                // lines for the numeric id 6006.
                client.WriteNode(nodes["StateChangeTime"], new byte[] { 7, 8 });
            });
            client.Disconnect();

            Assert.Equal(new[]
            {
                "Node value changed received for Process Address: Machine_1/Temperature, Value: 20",
                "Node value changed received for Process Address: 6006, Value: 7",
                "Node value changed received for Process Address: 6006, Value: 8"
            }, output.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
        }
    }
}
