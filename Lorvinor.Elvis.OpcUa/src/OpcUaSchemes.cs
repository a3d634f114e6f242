using Lorvinor.Elvis.Core;
using Lorvinor.Elvis.CustomBehaviour;
using Lorvinor.Elvis.Server;
using Lorvinor.Elvis.OpcUa.Properties;
using Opc.UaFx;
using Opc.UaFx.Client;
using System;
using System.ComponentModel;
using System.Security.Cryptography.X509Certificates;

namespace Lorvinor.Elvis.OpcUa
{
    /// <summary>
    /// Enum of supported schemes in a OPC endpoint.
    /// </summary>
    [TypeConverter(typeof(EnumDescriptionTypeConverter<OpcUaSchemes>))]
    public enum OpcUaSchemes
    {
        /// <summary>
        /// OPC Binary protocol
        /// </summary>
        [Description("opc.tcp")]
        tcp,
        /// <summary>
        /// HTTPS endpoint
        /// </summary>
        [Description("https")]
        https
    }
}
