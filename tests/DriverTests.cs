/*
 * Exercises the OPC UA process driver against the sample server that Sample builds. Each test gets
 * its own server, then opens drivers with or without connected datapoints. It checks the values,
 * status changes, datapoint checks, extracted datapoints and console lines that the driver
 * reports. Received values go into _received through the handler that Open attaches before
 * opening, so values sent while opening are kept too. Where a driver should report nothing into
 * that list, the test calls CreateDriver directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lorvinor.Elvis.Core;
using Lorvinor.Elvis.OpcUa;
using Lorvinor.Elvis.Server;
using Lorvinor.Elvis.Server.DesignSupport;
using Opc.UaFx.Server;
using Xunit;
using static Tests.Sample;

namespace Tests
{
    public class DriverTests : IDisposable
    {
        /// <summary>
        /// An address names the namespace by its URI, then the string id that a custom node takes
        /// from its folder's id, a slash and its own name.
        /// </summary>
        private const string Temperature = Machines + ";s=Machine_1/Temperature";
        private static readonly DatapointType Double = new DatapointType(typeof(double));
        /// <summary>
        /// Not readonly, because the restart test replaces the server and Dispose must stop the one
        /// running then. xUnit builds a new instance for each test, so each test starts its own
        /// server.
        /// </summary>
        private OpcServer _server = StartServer();
        private readonly List<ProcessValueReceiveInfo> _received = new List<ProcessValueReceiveInfo>();

        public void Dispose() => _server.Stop();

        private OpcUaProcessDriver Open(params DatapointImpl[] datapoints)
        {
            var driver = CreateDriver(datapoints);
            driver.ProcessValueReceived += (sender, e) => _received.AddRange(e.Infos);
            driver.Open();
            return driver;
        }

        /// <summary>
        /// Records each reported percentage. The driver is expected to set Cancel when it finds
        /// CancellationPending set.
        /// </summary>
        private class Progress : IProgressAndCancellationCallback
        {
            public readonly List<int> Reports = new List<int>();
            public bool CancellationPending { get; set; }
            public bool Cancel { get; set; }
            public void ReportProgress(int percent) => Reports.Add(percent);
        }

        [Fact]
        public void Configuration_HasItsDefaultsAndSchemeText()
        {
            var config = new OpcUaProcessDriverConfiguration();
            Assert.Equal((1000, 4840, OpcUaSchemes.tcp, false, "opc.tcp"),
                (config.UpdateRate, config.Port, config.Schema, config.ReverseByteOrder, config.SchemaDescription));
            config.Schema = OpcUaSchemes.https;
            Assert.Equal("https", config.SchemaDescription);
        }

        [Fact]
        public void Open_ConnectsAndReportsStatus_FailsWithoutServer()
        {
            var driver = CreateDriver();
            var status = new List<bool>();
            driver.StatusChanged += (sender, e) => status.Add(e.Connected);
            driver.ConfigObject.UserName = "operator";
            driver.ConfigObject.UserPassword = "secret";
            driver.Open();
            driver.Close();
            // One status event, for the connection; closing is expected to add none.
            Assert.Equal(new[] { true }, status);

            // No server is started on 4841, so opening fails with an InvalidOperationException. An
            // empty host is rejected instead with a ProcessPortException and its own message.
            driver.ConfigObject.Port = 4841;
            Assert.Throws<InvalidOperationException>(driver.Open);
            driver.ConfigObject.Server = "";
            Assert.Equal("OPC endpoint does not define a OPC server.", Assert.Throws<ProcessPortException>(driver.Open).Message);
        }

        [Fact]
        public void ConnectedDatapoints_ReceiveTheirValueOnOpenAndEachChange()
        {
            var driver = Open(ConnectedDatapoint(Temperature, typeof(double)), ConnectedDatapoint(PackML + ";i=6001", typeof(double)));
            driver.AsyncWriteValue(Temperature, 21.0, Double);
            driver.Close();

            // Expected order: the current value of each connected datapoint on open, then the
            // written 21.0 as a change. The values on open are 18.3 for Temperature and 64.64 for
            // the PackML variable MachSpeed.
            Assert.Equal(new[] { (Temperature, (object)18.3), (PackML + ";i=6001", 64.64), (Temperature, 21.0) },
                _received.Select(info => (info.Address, info.Value)));
        }

        [Fact]
        public void AsyncWriteValue_ConvertsAndWrites_AsyncReadValue_ReportsConvertedValue()
        {
            var driver = Open();
            var statusChar = Machines + ";s=Machine_1/StatusChar";
            var opcChar = new DatapointType(typeof(string), "OPCUA_CHAR");

            // With OPCUA_CHAR the string "B" is written as its character code, 66, which the
            // server's change handler prints.
            var output = Sample.Output(() => driver.AsyncWriteValue(statusChar, "B", opcChar));
            driver.AsyncReadValue(statusChar, opcChar);
            driver.Close();

            Assert.Contains("Node value changed received for Process Address: Machine_1/StatusChar, Value: 66", output);
            // No datapoint is connected, so the only received info is the read. It reports the
            // value as "B" again, with the ReadValue event type.
            var info = Assert.Single(_received);
            Assert.Equal((statusChar, (object)"B", DebugProcessPortEventType.ReadValue), (info.Address, info.Value, info.EventType));
        }

        [Fact]
        public void CheckDatapoint_ReportsOnlyTypesThatDoNotFit()
        {
            var driver = Open();
            string Check(string address, Type type) => ((IProcessDriverCheckDatapoint)driver).CheckDatapoint(new ProcessDriverDatapointData(
                Datapoint.Class, "dp", new ProcessAddress { Address = address }, ProcessDriverDatapointTypeData.StdDatapointTypeFromClrType(type), "dp"));

            // CheckDatapoint gives null when the datapoint type fits the node and a message when
            // it does not. The Double node takes double, float and string but not bool, the LREAL
            // node refuses int, and the DINT node takes bool.
            Assert.Equal("Datapoint is not of type DatapointType.OpcUa.", Check(Temperature, typeof(bool)));
            Assert.Equal("Datapoint is not of type DatapointType.OpcUa.", Check(PackML + ";i=6001", typeof(int)));  // LREAL
            Assert.Null(Check(Temperature, typeof(double)));
            Assert.Null(Check(Temperature, typeof(float)));
            Assert.Null(Check(PackML + ";i=6002", typeof(bool)));  // DINT
            Assert.Null(Check(Temperature, typeof(string)));
            driver.Close();
        }

        [Fact]
        public void ExtractDatapoints_GivesEachVariableWithItsFolder_CancelStops()
        {
            var driver = CreateDriver();
            var progress = new Progress();
            var datapoints = ((IProcessDriverExtractDatapoints)driver).ExtractDatapoints(progress).ToDictionary(dp => dp.Name);
            driver.Close();

            // 14 variables: six under Machine_1 and eight from the PackML node set, as ServerTests
            // lists them.
            Assert.Equal(14, datapoints.Count);
            Assert.All(progress.Reports, percent => Assert.InRange(percent, 0, 99));
            Assert.NotEmpty(progress.Reports);
            var temperature = datapoints["Temperature"];
            // Folder names follow the service name and the browse path. Built-in types are named
            // like OPCUA\Double, and model types by their model name, such as OPCUA\LREAL.
            Assert.Equal(("SampleServer\\Root\\Objects\\Machine_1", Temperature, "OPCUA\\Double", typeof(double), true, true),
                (temperature.SuggestedFolderName, temperature.ProcessAddress.Address, temperature.DatapointType.Name,
                 temperature.DatapointType.DataType, temperature.ProcessAddress.Read, temperature.ProcessAddress.Write));
            var speed = datapoints["MachSpeed"];
            Assert.Equal(("SampleServer\\Root\\Objects\\PackML", PackML + ";i=6001", "OPCUA\\LREAL", typeof(double)),
                (speed.SuggestedFolderName, speed.ProcessAddress.Address, speed.DatapointType.Name, speed.DatapointType.DataType));
            Assert.False(datapoints["CurMachSpeed"].ProcessAddress.Write);

            // With cancellation already pending, the driver is expected to extract nothing and set
            // Cancel.
            var cancelled = new Progress { CancellationPending = true };
            Assert.Empty(((IProcessDriverExtractDatapoints)driver).ExtractDatapoints(cancelled));
            driver.Close();
            Assert.True(cancelled.Cancel);
        }

        [Fact]
        public void ServerRestart_SubscribesAgain_CloseStopsTheValues()
        {
            var driver = Open(ConnectedDatapoint(Temperature, typeof(double)));
            // Stopping breaks the driver's client. The new server at the same address reconnects
            // it, because Start calls Reconnect on clients without a server. The driver is then
            // expected to subscribe again, which delivers 18.3 a second time.
            _server.Stop();
            _server = StartServer();
            driver.AsyncWriteValue(Temperature, 30.0, Double);
            driver.Close();
            // The 31.0 that a second driver writes after the first driver's Close must not reach
            // _received, which only the first driver's handler fills.
            var writer = CreateDriver();
            writer.Open();
            writer.AsyncWriteValue(Temperature, 31.0, Double);
            writer.Close();

            Assert.Equal(new object[] { 18.3, 18.3, 30.0 }, _received.Select(info => info.Value));
        }
    }
}
