/*
 * Stand-in for the Opc.UaFx OPC UA SDK (not served here): the shared types of its namespace Opc.UaFx,
 * with only the members that this project's files call, written from those callers. Server and
 * client run in one process; there is no network transport.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Opc.UaFx
{
    /// <summary>The stand-in's licensing: it keeps the key and accepts none.</summary>
    public static class Licenser
    {
        public static string LicenseKey { get; set; }

        public static void ThrowIfUnlicensed()
        {
            // Throws whatever LicenseKey holds, so no key is ever accepted here; the real Opc.UaFx
            // Licenser throws only when no valid licence has been set.
            throw new InvalidOperationException("The licence key is not accepted.");
        }
    }

    /// <summary>The built-in data types of OPC UA, by their node id numbers.</summary>
    public enum OpcDataType
    {
        Boolean = 1, SByte, Byte, Int16, UInt16, Int32, UInt32, Int64, UInt64, Float, Double, String, DateTime, Guid,
        ByteString, LocalizedText = 21, Undefined = int.MaxValue
    }

    public enum OpcNodeCategory { Object, Variable, DataType }

    [Flags]
    public enum OpcAccessLevel { CurrentRead = 1, CurrentWrite = 2 }

    [Flags]
    public enum OpcNodeChanges { ValueChanges = 1 }

    /// <summary>A node id: a numeric ("i=85") or string ("s=Name") identifier in a namespace index.</summary>
    public class OpcNodeId
    {
        /// <summary>Parses the index form: "ns=2;s=Machine_1/Name", "ns=1;i=6001", "i=85".</summary>
        public OpcNodeId(string nodeId)
        {
            OriginalString = nodeId;
            var parts = nodeId.Split(';', 2);
            if (parts.Length == 2 && parts[0].StartsWith("ns="))
            {
                NamespaceIndex = int.Parse(parts[0].Substring(3));
                nodeId = parts[1];
            }
            Value = nodeId.StartsWith("i=") && int.TryParse(nodeId.Substring(2), out var number) ? number
                : nodeId.StartsWith("s=") ? nodeId.Substring(2) : nodeId;
        }

        internal OpcNodeId(object value, int namespaceIndex)
        {
            Value = value;
            NamespaceIndex = namespaceIndex;
            OriginalString = ToString();
        }

        public object Value { get; }
        public int NamespaceIndex { get; }
        public string OriginalString { get; }

        /// <summary>Ids of the index form name no namespace URI.</summary>
        public OpcNamespace Namespace { get; } = new OpcNamespace(string.Empty);

        public static implicit operator OpcNodeId(string nodeId) => new OpcNodeId(nodeId);
        public static bool operator ==(OpcNodeId a, OpcNodeId b) => a?.Equals(b) ?? b is null;
        public static bool operator !=(OpcNodeId a, OpcNodeId b) => !(a == b);
        public override bool Equals(object obj) => obj is OpcNodeId other && other.ToString() == ToString();
        public override int GetHashCode() => ToString().GetHashCode();

        public override string ToString()
        {
            return (NamespaceIndex > 0 ? $"ns={NamespaceIndex};" : "") + (Value is int ? "i=" : "s=") + Value;
        }
    }

    public static class OpcObjectTypes
    {
        public static readonly OpcNodeId RootFolder = new OpcNodeId(84, 0);
        public static readonly OpcNodeId ObjectsFolder = new OpcNodeId(85, 0);
    }

    public class OpcNamespace
    {
        public OpcNamespace(string value) => Value = value;

        public string Value { get; }
        internal int Index { get; set; }

        public OpcName GetName(string name) => new OpcName(name, this);
    }

    public class OpcName
    {
        public OpcName(string value, OpcNamespace ns = null)
        {
            Value = value;
            Namespace = ns;
        }

        public string Value { get; }
        public OpcNamespace Namespace { get; }
        public override string ToString() => Value;
    }

    public class OpcText
    {
        public OpcText(string value) => Value = value;

        public string Value { get; }
        public static implicit operator string(OpcText text) => text?.Value;
        public override string ToString() => Value;
    }

    public class OpcValue
    {
        public OpcValue(object value) => Value = value;

        public object Value { get; }
    }

    public class OpcReadOnlyNamespaceCollection : ReadOnlyCollection<OpcNamespace>
    {
        internal OpcReadOnlyNamespaceCollection(IList<OpcNamespace> namespaces) : base(namespaces) { }

        public int ResolveIndex(string namespaceUri) => this.FirstOrDefault(ns => ns.Value == namespaceUri)?.Index ?? -1;

        public string ResolveValue(int index) => index >= 0 && index < Count ? this[index].Value : null;
    }

    public class OpcReadOnlyNodeCollection : ReadOnlyCollection<OpcNode>
    {
        internal OpcReadOnlyNodeCollection(IList<OpcNode> nodes) : base(nodes) { }
    }

    public interface IOpcNode
    {
        OpcNodeId Id { get; }
    }

    public class OpcNode : IOpcNode
    {
        internal static readonly OpcNodeId HasComponent = new OpcNodeId(47, 0), Organizes = new OpcNodeId(35, 0);
        internal readonly List<OpcNode> Children = new List<OpcNode>();

        /// <summary>A node with a parent becomes its child, its id the parent's id and its own name.</summary>
        internal OpcNode(OpcNode parent, OpcName name, OpcNodeCategory category)
        {
            Name = name;
            DisplayName = name.Value;
            Category = category;
            if (parent == null)
                return;
            Parent = parent;
            parent.Children.Add(this);
            Id = new OpcNodeId(parent.Id.Value + "/" + name.Value, parent.Id.NamespaceIndex);
        }

        public OpcNodeId Id { get; internal set; }
        public OpcName Name { get; }
        public OpcNodeCategory Category { get; }
        public OpcNode Parent { get; internal set; }
        internal string DisplayName { get; set; }

        /// <summary>The node above, as a model or a reference names it; the server resolves it to Parent.</summary>
        internal OpcNodeId ParentId { get; set; }
        internal OpcNodeId ReferenceType { get; set; } = HasComponent;
    }

    public class OpcFolderNode : OpcNode
    {
        public OpcFolderNode(OpcName name) : base(null, name, OpcNodeCategory.Object)
        {
            Id = new OpcNodeId(name.Value, name.Namespace?.Index ?? 0);
        }
    }

    public class OpcNodeChangesEventArgs : EventArgs
    {
        internal OpcNodeChangesEventArgs(OpcNodeChanges changes) => Changes = changes;

        internal OpcNodeChanges Changes { get; }

        public bool IsChangeOf(OpcNodeChanges changes) => (Changes & changes) == changes;
    }

    public class OpcDataVariableNode : OpcNode
    {
        internal OpcDataVariableNode(OpcNode parent, OpcName name) : base(parent, name, OpcNodeCategory.Variable) { }

        public OpcDataType DataType { get; internal set; }
        public OpcNodeId DataTypeId { get; internal set; }
        public object Value { get; set; }
        internal OpcAccessLevel AccessLevel { get; set; } = OpcAccessLevel.CurrentRead | OpcAccessLevel.CurrentWrite;
        internal bool IsArray { get; set; }

        public event EventHandler<OpcNodeChangesEventArgs> AfterApplyChanges;

        /// <summary>Sets the value as a client's write does, and reports the change.</summary>
        internal void ApplyValue(object value)
        {
            Value = value;
            AfterApplyChanges?.Invoke(this, new OpcNodeChangesEventArgs(OpcNodeChanges.ValueChanges));
        }
    }

    public class OpcDataVariableNode<T> : OpcDataVariableNode
    {
        public OpcDataVariableNode(OpcNode parent, string name, T value) : base(parent, new OpcName(name))
        {
            Value = value;
            DataType = typeof(T) == typeof(float) ? OpcDataType.Float
                : Enum.TryParse(typeof(T).Name, out OpcDataType dataType) ? dataType : OpcDataType.Undefined;
            DataTypeId = new OpcNodeId((int)DataType, 0);
        }
    }
}
