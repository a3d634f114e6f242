/*
 * Supplies the designer with an attribute table that makes three properties of
 * OpcUaProcessDriverConfiguration browsable, files them under one OPC UA category and labels each
 * with a display name and description from the localized resources. Each read of AttributeTable
 * builds a fresh table with a single callback registered for the configuration type, and that
 * callback attaches the attributes by property name.
 */
using Lorvinor.Elvis.OpcUa;
using Lorvinor.Elvis.OpcUa.Design.Properties;
using Microsoft.Windows.Design.Metadata;
using System.ComponentModel;


namespace Lorvinor.Elvis.OpcUa.Design
{
    class Metadata : IProvideAttributeTable
    {
        public AttributeTable AttributeTable
        {
            get
            {
                var builder = new AttributeTableBuilder();

                builder.AddCallback(typeof(OpcUaProcessDriverConfiguration), OpcUaProcessDriverConfigurationCallback);

                return builder.CreateTable();
            }
        }

        private void OpcUaProcessDriverConfigurationCallback(AttributeCallbackBuilder builder)
        {
            // Members are matched only by these strings, so a renamed configuration property
            // silently loses its attributes and the compiler cannot catch it.
            builder.AddCustomAttributes("Server", 
                BrowsableAttribute.Yes, 
                new CategoryAttribute(Resources.Category_OPCUA),
                new DisplayNameAttribute(Resources.PropertyDisplayName_HostName), 
                new DescriptionAttribute(Resources.PropertyDescription_HostName));

            builder.AddCustomAttributes("Schema", 
                BrowsableAttribute.Yes,
                new CategoryAttribute(Resources.Category_OPCUA),
                new DisplayNameAttribute(Resources.PropertyDisplayName_Scheme),
                new DescriptionAttribute(Resources.PropertyDescription_Scheme));

            builder.AddCustomAttributes("ReverseByteOrder",
                BrowsableAttribute.Yes,
                new CategoryAttribute(Resources.Category_OPCUA),
                new DisplayNameAttribute(Resources.PropertyDisplayName_ReverseByteOrder),
                new DescriptionAttribute(Resources.PropertyDescription_ReverseByteOrder));
        }
    }
}
