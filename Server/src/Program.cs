/*
 * Starts the server with two node sources: the two model files, combined into one node set
 * manager, and the custom NodeManager. Once the server is running, it passes the nodes of the
 * first registered node manager to SubscribeNodes, then stops the server on a key press.
 */
using Opc.UaFx;
using Opc.UaFx.Server;
using System;

namespace Server
{
    public class Program
    {
        public static void Main(string[] args)
        {
            try
            {

                Licenser.LicenseKey = "YOUR-LICENSE-KEY";
                // This throws when the key is not accepted, and the catch below prints the
                // exception.
                Licenser.ThrowIfUnlicensed();

                NodeManager customServerNodes = new NodeManager();

                OpcNodeSetManager nodeSetManager;


                // Both files are loaded by relative path, so they are looked up relative to the
                // working directory.
                var diNodeSet = OpcNodeSet.Load("Opc.Ua.Di.NodeSet2.xml");
                var packmlNodeSet = OpcNodeSet.Load("PACKML_OPCUA.xml");

                nodeSetManager = OpcNodeSetManager.Create(diNodeSet, packmlNodeSet);


                OpcServer server = new OpcServer("https://localhost:4840/SampleServer",
                    nodeSetManager,
                   customServerNodes);

               
                server.Start();
                Console.WriteLine($"Server {server.Address} started.");


                Console.WriteLine("Press any key to finish the server.");
                // This runs after Start, so the node managers have already created their nodes.
                customServerNodes.SubscribeNodes("PackML", server.NodeManagers[0].Nodes);

                Console.ReadKey(true);
                server.Stop();
            }
            catch (Exception ex)
            {
                // Any failure, from loading the files through starting the server, is printed and
                // Main then returns.
                Console.WriteLine(ex.ToString());
            }

        }
    }
}
