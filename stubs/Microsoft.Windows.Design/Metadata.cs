/*
 * Stand-in for the designer's attribute-table API (Microsoft.Windows.Design.Extensibility, not served
 * here), with only the members that the design part's Metadata.cs calls and the one the designer reads by.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Windows.Design.Metadata
{
    /// <summary>Implemented by the class that gives the designer its attributes.</summary>
    public interface IProvideAttributeTable
    {
        AttributeTable AttributeTable { get; }
    }

    public class AttributeCallbackBuilder
    {
        internal readonly List<(string Member, Attribute Attribute)> Added = new List<(string, Attribute)>();

        public void AddCustomAttributes(string memberName, params Attribute[] attributes)
        {
            Added.AddRange(attributes.Select(attribute => (memberName, attribute)));
        }
    }

    public class AttributeTableBuilder
    {
        private readonly List<(Type Type, Action<AttributeCallbackBuilder> Callback)> _callbacks = new List<(Type, Action<AttributeCallbackBuilder>)>();

        public void AddCallback(Type type, Action<AttributeCallbackBuilder> callback) => _callbacks.Add((type, callback));

        /// <summary>Runs the callbacks and keeps what they add.</summary>
        public AttributeTable CreateTable()
        {
            var attributes = new List<(Type, string, Attribute)>();
            foreach (var (type, callback) in _callbacks)
            {
                var builder = new AttributeCallbackBuilder();
                callback(builder);
                attributes.AddRange(builder.Added.Select(added => (type, added.Member, added.Attribute)));
            }
            return new AttributeTable(attributes);
        }
    }

    public class AttributeTable
    {
        private readonly List<(Type Type, string Member, Attribute Attribute)> _attributes;

        internal AttributeTable(List<(Type, string, Attribute)> attributes) => _attributes = attributes;

        /// <summary>The attributes that the table adds to the type's member.</summary>
        public IEnumerable<Attribute> GetCustomAttributes(Type type, string memberName)
        {
            return _attributes.Where(entry => entry.Type == type && entry.Member == memberName).Select(entry => entry.Attribute);
        }
    }
}
