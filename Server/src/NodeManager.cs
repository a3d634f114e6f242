/*
 * Sets up a node manager for the server's own namespace and fills in sample values for variables
 * that come from a loaded model. When the server builds its address space, CreateNodes places a
 * folder under the Objects folder with six typed variables and their starting values. After the
 * server starts, SubscribeNodes receives the nodes of another node manager. It picks the data
 * variables whose direct parent has the given name, gives each a sample value chosen by its data type
 * name, and attaches the same change handler. That handler is shared by all these variables and
 * prints each value change to the console.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Opc.UaFx;
using Opc.UaFx.Server;

namespace Server
{
    internal class NodeManager : OpcNodeManager
    {
        public NodeManager()
            : base("http://sampleserver/machines")
        { }

        /// <summary>
        /// Set the dependent value and adds handler when the variables has changed 
        /// </summary>
        public void SubscribeNodes(string parentName, OpcReadOnlyNodeCollection nodes)
        {
            // Only direct children of a node named parentName qualify. Nodes without a parent are
            // filtered out before Parent.Name is read, so root nodes cannot throw here.
            var targetNodes = nodes.Where(k => k.Parent != null && k is OpcDataVariableNode && k.Parent.Name.Value == parentName)
                .Cast<OpcDataVariableNode>();

            // DataType nodes are gathered from the same collection so that SetValue can resolve
            // model-defined types by Id. Types defined in other node managers are not in this
            // list.
            List<OpcNode> dataTypes = nodes.Where(k => k.Category == OpcNodeCategory.DataType).ToList();

            foreach (var node in targetNodes)
            {
                // A failure on one node is printed and the loop goes on with the rest. Because the
                // handler is attached only after SetValue returns, a node whose SetValue throws
                // gets no handler.
                try
                {
                    SetValue(node, dataTypes);
                    node.AfterApplyChanges += Node_AfterApplyChanges;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }
            }
        }

        /// <summary>
        /// Only the folder is returned and registered under the standard Objects folder, which
        /// makes it reachable by browsing. The variables become its children because they are
        /// created with the folder as their parent.
        /// </summary>
        protected override IEnumerable<IOpcNode> CreateNodes(OpcNodeReferenceCollection references)
        {
            // The name is built in this manager's default namespace, the one given to the base
            // constructor.
            var folderElement = new OpcFolderNode(this.DefaultNamespace.GetName("Machine_1"));

            references.Add(folderElement, OpcObjectTypes.ObjectsFolder);

            // Each variable gets the change handler when it is created, so value changes applied
            // to it later are printed.
            new OpcDataVariableNode<string>(folderElement, "Name", "Machine 1")
                .AfterApplyChanges += Node_AfterApplyChanges;

            new OpcDataVariableNode<byte>(folderElement, "Status", 1)
                .AfterApplyChanges += Node_AfterApplyChanges;

            new OpcDataVariableNode<sbyte>(folderElement, "Position", -1)
                .AfterApplyChanges += Node_AfterApplyChanges;

            new OpcDataVariableNode<bool>(folderElement, "IsActive", true)
            .AfterApplyChanges += Node_AfterApplyChanges;

            new OpcDataVariableNode<double>(folderElement, "Temperature", 18.3)
            .AfterApplyChanges += Node_AfterApplyChanges;

            new OpcDataVariableNode<byte>(folderElement, "StatusChar", 0x41)
               .AfterApplyChanges += Node_AfterApplyChanges;

             return new IOpcNode[]
            {
                folderElement
            };
        }

        /// <summary>
        /// Shows how to set the value of different data types
        /// </summary>
        private void SetValue(OpcDataVariableNode node, List<OpcNode> dataTypes)
        {
            string dataType = null;
            // Undefined marks a type outside the built-in enum, such as one defined in a loaded
            // model. Its name then comes from the DataType node with a matching Id, and is null if
            // no node matches.
            if (node.DataType == OpcDataType.Undefined)
            {
                dataType = dataTypes.FirstOrDefault(k => k.Id == node.DataTypeId)?.Name.Value;
            }
            else
            {
                // Built-in types use the enum member's name; for example, OpcDataType.Double gives
                // "Double".
                dataType = Enum.GetName(typeof(OpcDataType), node.DataType);
            }


            // A type that cannot be named leaves the variable's current value untouched.
            if (string.IsNullOrEmpty(dataType))
                return;

            // Most cases pair a model type name, such as LREAL, with the name of the matching
            // built-in enum member, so both lookup paths reach the same assignment.
            switch (dataType)
            {
                case "LREAL":
                case "Double":

                    node.Value = 64.64;
                    break;

                case "REAL":
                case "Float":
                    node.Value = 32.32;
                    break;

                case "UDINT":
                case "UInt32":
                    node.Value = UInt32.MaxValue;
                    break;

                case "DINT":
                case "Int32":
                    node.Value = 32;
                    break;

                case "UINT":
                case "UInt16":
                    node.Value = 16;
                    break;

                case "INT":
                case "Int16":
                    node.Value = 16;
                    break;


                case "LINT":
                case "Int64":
                    node.Value = 64;
                    break;
                case "ULINT":
                case "UInt64":
                    node.Value = UInt64.MaxValue;
                    break;


                case "SInt":
                case "SByte":
                    node.Value = (byte)1;
                    break;

                case "DWORD":
                    node.Value = UInt32.MaxValue;
                    break;

                case "WORD":
                    node.Value = UInt16.MaxValue;
                    break;

                case "BYTE":
                    node.Value = 104;
                    break;
                case "LWORD":
                    node.Value = UInt64.MaxValue;
                    break;

                case "STRING":
                case "WSTRING":
                    node.Value = "hello";
                    break;

                case "String":
                    node.Value = "String";
                    break;

                case "CHAR":
                    node.Value = (byte)104;
                    break;
                case "WCHAR":
                    node.Value = (UInt16)104;
                    break;

                case "TIME":
                    node.Value =  1000;
                    break;

                case "DATE":
                    node.Value = DateTime.Parse("2022/10/10 10:30");
                    break;

                case "TOD":
                    node.Value = DateTime.Parse("2022/10/10 10:30");
                    break;

                case "DT":
                    node.Value = new byte[] { 22, 10, 10, 11, 30, 0, 1, 0 };
                    break;

                case "USINT":
                case "Byte":
                    node.Value = (Byte)1;
                    break;

                case "BOOL":
                case "Boolean":
                    node.Value = true;
                    break;

                // Types not listed keep whatever value they already had.
                default:
                    break;
            }

        }

        private void Node_AfterApplyChanges(object sender, OpcNodeChangesEventArgs args)
        {
            // The sender is the node whose changes were applied. Senders that are not data
            // variables are ignored.
            var node = sender as OpcDataVariableNode;

            // Only value changes are reported; other kinds of applied changes are skipped.
            if (node == null || !args.IsChangeOf(OpcNodeChanges.ValueChanges))
                return;

            var value = node.Value;

            // A byte array is printed one element per line. For example, a three-byte value yields
            // three lines with the same node Id, and any other value is printed once.
            if (value is byte[] bytes)
            {
                foreach (var byteValue in bytes)
                {
                    Console.WriteLine($"Node value changed received for Process Address: {node.Id.Value}, Value: {byteValue}");
                }

            }
            else
            {
                Console.WriteLine($"Node value changed received for Process Address: {node.Id.Value}, Value: {value}");
            }

        }
    }
}
