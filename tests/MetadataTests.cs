/*
 * Checks the design metadata's attribute table for Server, Schema and ReverseByteOrder of the
 * driver configuration. Each must be browsable, sit in the OPC UA category and carry the display
 * name and description from the design resources.
 */
using System.ComponentModel;
using System.Linq;
using Lorvinor.Elvis.OpcUa;
using Lorvinor.Elvis.OpcUa.Design;
using Lorvinor.Elvis.OpcUa.Design.Properties;
using Xunit;

namespace Tests
{
    public class MetadataTests
    {
        [Fact]
        public void AttributeTable_ShowsThreePropertiesWithTheDesignTexts()
        {
            var table = new Metadata().AttributeTable;

            foreach (var (property, displayName, description) in new[]
            {
                ("Server", Resources.PropertyDisplayName_HostName, Resources.PropertyDescription_HostName),
                ("Schema", Resources.PropertyDisplayName_Scheme, Resources.PropertyDescription_Scheme),
                ("ReverseByteOrder", Resources.PropertyDisplayName_ReverseByteOrder, Resources.PropertyDescription_ReverseByteOrder)
            })
            {
                var attributes = table.GetCustomAttributes(typeof(OpcUaProcessDriverConfiguration), property).ToList();
                Assert.Contains(BrowsableAttribute.Yes, attributes);
                Assert.Equal(new[] { "OPC UA", displayName, description }, new[]
                {
                    attributes.OfType<CategoryAttribute>().Single().Category,
                    attributes.OfType<DisplayNameAttribute>().Single().DisplayName,
                    attributes.OfType<DescriptionAttribute>().Single().Description
                });
                // Keeps the check from passing on missing resource texts, where the equality above
                // would compare null with null.
                Assert.All(new[] { displayName, description }, Assert.NotNull);
            }
        }
    }
}
