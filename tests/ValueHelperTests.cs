/*
 * Tests the ValueHelper conversions: byte-order reversal for numbers, the OPCUA_CHAR and OPCUA_DT
 * types in both directions, and mapping node addresses between namespace URIs and indexes. Inputs
 * that don't fit a conversion are expected back unchanged.
 */
using System;
using Lorvinor.Elvis.Core;
using Lorvinor.Elvis.CustomBehaviour;
using Lorvinor.Elvis.OpcUa;
using Opc.UaFx;
using Opc.UaFx.Client;
using Xunit;

namespace Tests
{
    public class ValueHelperTests
    {
        /// <summary>
        /// One logger is shared by every conversion call in these tests.
        /// </summary>
        private static readonly IElvisLog Log = ElvisLogManager.GetLogger(typeof(ValueHelperTests));

        [Fact]
        public void ByteOrder_IsReversedForNumbersWhenAsked()
        {
            var int32 = new DatapointType(typeof(int));
            Assert.Equal(0x04030201, ValueHelper.ConvertProcessValueReceived(int32, 0x01020304, true, Log));
            Assert.Equal((ushort)0x0201, ValueHelper.ConvertProcessValueToSend(new DatapointType(typeof(ushort)), (ushort)0x0102, true, Log));
            // 0xF03F reversed across eight bytes gives 0x3FF0000000000000, the bit pattern of 1.0.
            Assert.Equal(1.0, ValueHelper.InvertByteOrder(new DatapointType(typeof(double)), BitConverter.Int64BitsToDouble(0xF03F), true));
            Assert.Equal(0x01020304, ValueHelper.ConvertProcessValueReceived(int32, 0x01020304, false, Log));
            // A short under an int type is expected back unchanged even with reversal asked.
            Assert.Equal((short)0x0102, ValueHelper.InvertByteOrder(int32, (short)0x0102, true));
        }

        [Fact]
        public void OpcCharAndOpcDt_ConvertBothWays()
        {
            var opcChar = new DatapointType(typeof(string), "OPCUA_CHAR");
            // Only the first character is sent, so "AB" becomes byte 65, and 65 comes back as "A".
            Assert.Equal((byte)65, ValueHelper.ConvertProcessValueToSend(opcChar, "AB", false, Log));
            Assert.Equal("A", ValueHelper.ConvertProcessValueReceived(opcChar, (byte)65, false, Log));
            Assert.Equal(5, ValueHelper.ConvertProcessValueToSend(opcChar, 5, false, Log));

            var opcDt = new DatapointType(typeof(DateTime), "OPCUA_DT");
            Assert.Equal(new byte[] { 22, 10, 10, 11, 30, 5, 0x12, 0x32 },
                ValueHelper.ConvertProcessValueToSend(opcDt, new DateTime(2022, 10, 10, 11, 30, 5, 123), false, Log));
            Assert.Equal(new DateTime(1995, 10, 10, 11, 30, 0, 500),
                ValueHelper.ConvertProcessValueReceived(opcDt, new byte[] { 95, 10, 10, 11, 30, 0, 0x50, 0x02 }, false, Log));
            // Inputs that don't match the expected shape, a short array here and a plain string
            // below, pass through as given.
            Assert.Equal(new byte[3], ValueHelper.ConvertProcessValueReceived(opcDt, new byte[3], false, Log));
            Assert.Equal("2022", ValueHelper.ConvertProcessValueToSend(opcDt, "2022", false, Log));
        }

        [Fact]
        public void Addresses_MapBothWays_WrongOnesStayAsGiven()
        {
            // The server only has to run long enough to read its namespace table; the mappings
            // below work on that table offline.
            var server = Sample.StartServer();
            var client = new OpcClient(Sample.Address);
            client.Connect();
            var namespaces = client.Namespaces;
            server.Stop();

            var index = ValueHelper.ToNamespaceIndex(Sample.Machines + ";s=Machine_1/Name", namespaces, Log);
            Assert.Equal(Sample.Machines + ";s=Machine_1/Name", ValueHelper.ToNamespace(index, namespaces, Log));
            Assert.Equal("http://opcfoundation.org/UA/;i=85", ValueHelper.ToNamespace(OpcObjectTypes.ObjectsFolder, namespaces, Log));
            Assert.Equal("Machine_1/Name", ValueHelper.ToNamespaceIndex("Machine_1/Name", namespaces, Log));
            Assert.Equal("http://unknown/;s=X", ValueHelper.ToNamespaceIndex("http://unknown/;s=X", namespaces, Log));
            // The test expects an unknown index to lose its ns= prefix.
            Assert.Equal("9;s=X", ValueHelper.ToNamespace("ns=9;s=X", namespaces, Log));
        }
    }
}
