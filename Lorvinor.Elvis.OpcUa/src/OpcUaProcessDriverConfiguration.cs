using Lorvinor.Elvis.Core;
using System.ComponentModel;

namespace Lorvinor.Elvis.OpcUa
{
    /// <summary>
    /// Configuration for the process driver.
    /// <remarks>The <see cref="OpcUaProcessDriverConfiguration"/> provides the behaviour of the process driver.</remarks>
    /// </summary>
    public class OpcUaProcessDriverConfiguration : ProcessDriverConfiguration
    {
        /// <summary>
        /// Initializes a new instance of <see cref="OpcUaProcessDriverConfiguration"/>.
        /// </summary>
        public OpcUaProcessDriverConfiguration()
            : base()
        {
            UpdateRate = 1000;
            Port = 4840;
            Schema = OpcUaSchemes.tcp;
            ReverseByteOrder = false;
        }

        /// <summary>
        /// OPC UA Connection Schema.
        /// </summary>
        [DefaultValue(OpcUaSchemes.tcp)]
        public OpcUaSchemes Schema { get; set; }

        /// <summary>
        /// Gets or sets the connection scheme (SchemaDescription), used by OpcUaClient
        /// </summary>
        [Browsable(false)]
        public string SchemaDescription
        {
            get
            {
                EnumDescriptionTypeConverter<OpcUaSchemes> converter = new EnumDescriptionTypeConverter<OpcUaSchemes>();
                return (string)converter.ConvertTo(Schema, typeof(string));
            }

            set
            { }
        }

        /// <summary>
        /// Gets or sets the server.
        /// </summary>
        [DefaultValue(null)]
        public string Server { get; set; }

        /// <summary>
        /// Gets or sets the port of the OPC server.
        /// </summary>
        [DefaultValue(4840)]
        public int Port { get; set; }

        /// <summary>
        /// Gets or sets the update rate of the OPC client in milliseconds.
        /// </summary>
        [DefaultValue(1000)]
        // in msecs
        public int UpdateRate { get; set; }

        /// <summary>
        /// Gets or sets the name of the user for the OPC server.
        /// </summary>
        [DefaultValue(null)]
        public string UserName { get; set; }

        /// <summary>
        /// Gets or sets the password for the OPC server.
        /// </summary>
        [DefaultValue(null)]
        public string UserPassword { get; set; }

        /// <summary>
        /// Gets or sets the service name for OPC server.
        /// </summary>
        [DefaultValue(null)]
        public string OpcServiceName { get; set; }

        /// <summary>
        /// Gets or sets if you want to reverse the byte order 
        /// Required if server sends values as LittleEndian 
        /// </summary>
        [DefaultValue(false)]
        public bool ReverseByteOrder { get; set; }
    }
}
