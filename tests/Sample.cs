using System;
using System.IO;
using System.Reflection;
using Lorvinor.Elvis.Core;
using Lorvinor.Elvis.OpcUa;
using Lorvinor.Elvis.Server;
using Opc.UaFx.Server;
using Server;
using Xunit;

// The tests share the server address and the console.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>The sample server and the driver, joined as Main and the Elvis host join them.</summary>
    internal static class Sample
    {
        public const string Address = "https://localhost:4840/SampleServer";
        public const string PackML = "http://opcfoundation.org/UA/PackML/";
        public const string Machines = "http://sampleserver/machines";

        /// <summary>Builds and starts what Main builds after its licence check.</summary>
        public static OpcServer StartServer()
        {
            NodeManager customServerNodes = new NodeManager();
            var nodeSetManager = OpcNodeSetManager.Create(OpcNodeSet.Load("Opc.Ua.Di.NodeSet2.xml"), OpcNodeSet.Load("PACKML_OPCUA.xml"));
            var server = new OpcServer(Address, nodeSetManager, customServerNodes);
            server.Start();
            customServerNodes.SubscribeNodes("PackML", server.NodeManagers[0].Nodes);
            return server;
        }

        /// <summary>Creates the driver and its configuration for the sample server, as the host does.</summary>
        public static OpcUaProcessDriver CreateDriver(params DatapointImpl[] datapoints)
        {
            var driver = new OpcUaProcessDriver();
            var configType = typeof(OpcUaProcessDriver).GetCustomAttribute<ConfigObjectTypeAttribute>().Type;
            var config = (OpcUaProcessDriverConfiguration)Activator.CreateInstance(configType);
            config.Schema = OpcUaSchemes.https;
            config.Server = "localhost";
            config.Port = 4840;
            config.OpcServiceName = "SampleServer";
            ((AsyncProcessDriver)driver).ConfigObject = config;
            driver.Port = new ProcessPort(datapoints);
            return driver;
        }

        public static DatapointImpl ConnectedDatapoint(string address, Type type, string processTypeInfo = null)
        {
            return new DatapointImpl(new Datapoint(address, new DatapointType(type, processTypeInfo), new ProcessAddress { Address = address }));
        }

        /// <summary>What the action prints.</summary>
        public static string Output(Action action)
        {
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }
    }
}
