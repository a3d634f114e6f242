/*
 * Converts values and addresses between the Elvis side and the OPC UA server. Outgoing values pass
 * ConvertProcessValueToSend and incoming ones ConvertProcessValueReceived: both swap byte order
 * first when configured, then, by the datapoint's ProcessTypeInfo, map a string to one ASCII byte
 * (OPCUA_CHAR) or a DateTime to an 8-byte BCD-style date-time (OPCUA_DT) and back. Addresses move
 * between a namespace-URI form and the "ns=N;identifier" form, which depends on the connected
 * server's namespace table. Failed conversions log an error and return the input unchanged.
 */
using Lorvinor.Elvis.Core;
using Lorvinor.Elvis.CustomBehaviour;
using Lorvinor.Elvis.OpcUa.Properties;
using Lorvinor.Elvis.Server;
using Opc.UaFx;
using Opc.UaFx.Client;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Lorvinor.Elvis.OpcUa
{
    internal static class ValueHelper
    {
        /// <summary>
        /// Reverses the bytes of the eight fixed-size numeric types, chosen by the DataType name:
        /// an Int16 of 0x1234 (4660) becomes 0x3412 (13330). Other names, such as Byte, String or
        /// DateTime, fall through unchanged.
        /// </summary>
        public static object InvertByteOrder(DatapointType dpType, object value, bool reverseByteOrder)
        {
            if (!reverseByteOrder) return value;

            switch (dpType.DataType.Name)
            {
                case "Int16":
                    // The boxed value must be exactly this type; an int arriving for an Int16
                    // datapoint breaks out and is returned unswapped.
                    if (!(value is short i16value)) break;
                    var i16Bytes = BitConverter.GetBytes(i16value);
                    Array.Reverse(i16Bytes);
                    return BitConverter.ToInt16(i16Bytes, 0);

                case "UInt16":
                    if (!(value is ushort u16value)) break;
                    var u16Bytes = BitConverter.GetBytes(u16value);
                    Array.Reverse(u16Bytes);
                    return BitConverter.ToUInt16(u16Bytes, 0);

                case "Int32":
                    if (!(value is int i32value)) break;
                    var i32Bytes = BitConverter.GetBytes(i32value);
                    Array.Reverse(i32Bytes);
                    return BitConverter.ToInt32(i32Bytes, 0);

                case "UInt32":
                    if (!(value is uint u32value)) break;
                    var u32Bytes = BitConverter.GetBytes(u32value);
                    Array.Reverse(u32Bytes);
                    return BitConverter.ToUInt32(u32Bytes, 0);

                case "Int64":
                    if (!(value is long i64value)) break;
                    var i64Bytes = BitConverter.GetBytes(i64value);
                    Array.Reverse(i64Bytes);
                    return BitConverter.ToInt64(i64Bytes, 0);

                case "UInt64":
                    if (!(value is ulong u64value)) break;
                    var u64Bytes = BitConverter.GetBytes(u64value);
                    Array.Reverse(u64Bytes);
                    return BitConverter.ToUInt64(u64Bytes, 0);

                case "Single":
                    if (!(value is float singleValue)) break;
                    var sBytes = BitConverter.GetBytes(singleValue);
                    Array.Reverse(sBytes);
                    return BitConverter.ToSingle(sBytes, 0);

                case "Double":
                    if (!(value is double doubleValue)) break;
                    var dBytes = BitConverter.GetBytes(doubleValue);
                    Array.Reverse(dBytes);
                    return BitConverter.ToDouble(dBytes, 0); 
            }
            return value;
        }

        /// <summary>
        /// Adds to the caller's dictionary without clearing it, keying each datapoint under every
        /// converted process address so one node can feed several datapoints. When conversion fails
        /// the raw address becomes the key, and two addresses resolving alike list the datapoint
        /// twice.
        /// </summary>
        public static void CreateAddressDpMap(Dictionary<string, List<Datapoint>> nodes, List<DatapointImpl> connectedDatapoints, IElvisLog log, OpcReadOnlyNamespaceCollection namespaces)
        {
            
            foreach (var dp in connectedDatapoints)
            {
                foreach (var pa in dp.Item.ProcessAddresses)
                {
                    string address = ToNamespaceIndex(pa.Address, namespaces, log);
                    nodes.TryGetValue(address, out List<Datapoint> dpList);
                    if (dpList == null)
                    {
                        dpList = new List<Datapoint>();
                        nodes[address] = dpList;
                    }
                    dpList.Add(dp.Item);
                    log.Info("Process address " + address + " subscribed for data change events for datapoint " + dp.Item.Path + ".");
                }
            }
        }

        /// <summary>
        /// Expects exactly one ';': with the URI at index 2 in the table, "SomeUri;s=Pump1" becomes
        /// "ns=2;s=Pump1". An identifier containing ';' splits into more parts and returns the
        /// input unchanged.
        /// </summary>
        public static string ToNamespaceIndex(string address, OpcReadOnlyNamespaceCollection namespaces, IElvisLog log)
        {
            var arr = address.Split(';');
            if (arr.Length != 2)
            {
                log.Error("Unexpected format of process address " + address + ".");
                return address;
            }
            // With namespaces null the result is a null int?, and the lifted comparison null > -1
            // is false, so it falls to the error path like any result below zero.
            var i = namespaces?.ResolveIndex(arr[0]);
            if (i > -1) return string.Format("ns={0};{1}", i, arr[1]);
            log.Error("Could not find namespace index from namespace " + arr[0] + ".");
            return address;
        }

        /// <summary>
        /// Builds "prefix;identifier", taking the prefix from the node id's namespace URI if it has
        /// one, else its numeric index, then swaps a numeric prefix for the URI. Example:
        /// "ns=2;s=Pump1" without a URI gives "2;s=Pump1", then "SomeUri;s=Pump1". A prefix that
        /// does not parse as an integer, as when the node id already carried a URI, is not looked
        /// up and the built address is returned.
        /// </summary>
        public static string ToNamespace(OpcNodeId nodeId, OpcReadOnlyNamespaceCollection namespaces, IElvisLog log)
        {
            var arr = nodeId.ToString().Split(';');
            var otherPart = arr.Length == 2 ? arr[1] : nodeId.ToString();
            var address = string.IsNullOrEmpty(nodeId.Namespace.Value) ? string.Format("{0};{1}", nodeId.NamespaceIndex, otherPart) : (nodeId.Namespace.Value + ";" + otherPart);
            arr = address.Split(';');
            if (arr.Length != 2)
            {
                log.Error("Unexpected format of process address " + address + ".");
                return address;
            }

            if (int.TryParse(arr[0], out var i))
            {
                var ns = namespaces?.ResolveValue(i);
                if (!string.IsNullOrEmpty(ns)) return ns + ";" + arr[1];
            }
            log.Error("Could not find namespace from namespace index " + arr[0] + ".");
            return address;
        }

        /// <summary>
        /// Swapping only touches numeric type names, so a string or DateTime reaches its branch
        /// untouched; a ProcessTypeInfo that is null, empty or unknown sends the possibly swapped
        /// value as is.
        /// </summary>
        public static object ConvertProcessValueToSend(DatapointType dpType, object value, bool reverseByteOrder, IElvisLog log)
        {
            value = InvertByteOrder(dpType, value, reverseByteOrder);

            if (string.IsNullOrEmpty(dpType.ProcessTypeInfo)) return value;

            switch (dpType.ProcessTypeInfo)
            {
                case "OPCUA_CHAR":
                    if (!(value is string strValue))
                    {
                        log.Error("Could not convert elvis value to OPC CHAR because it is not a string");
                        return value;
                    }
                    //string to byte[]
                    var barr = System.Text.Encoding.ASCII.GetBytes(strValue);
                    // Only the first character is sent: "AB" gives 65, an empty string gives 0,
                    // and a non-ASCII character is encoded as '?' (63).
                    byte bValue = 0;
                    if (barr.Length > 0) bValue = barr[0];
                    return bValue;

                case "OPCUA_DT":
                    if (!(value is DateTime dtValue))
                    {
                        log.Error("Could not convert elvis value to byte array of OPC UA type DT because it is not of type DateTime");
                        return value;
                    }
                    //DateTime to byte[],
                    var bytes = new byte[8];
                    // Years before 2000 are stored as Year - 1900 and later ones as Year - 2000,
                    // so 1995 gives 95 and 2024 gives 24.
                    bytes[0] = (byte)(dtValue.Year < 2000 ? dtValue.Year - 1900 : dtValue.Year - 2000);
                    bytes[1] = (byte)dtValue.Month;
                    bytes[2] = (byte)dtValue.Day;
                    bytes[3] = (byte)dtValue.Hour;
                    bytes[4] = (byte)dtValue.Minute;
                    bytes[5] = (byte)dtValue.Second;
                    // DayOfWeek counts Sunday as 0, so this yields 1 for Sunday through 7 for
                    // Saturday.
                    var smb = MillisecondsToS7BCD(dtValue.Millisecond, ((int)dtValue.DayOfWeek) + 1);
                    bytes[6] = smb[0];
                    bytes[7] = smb[1];
                    return bytes;
            }
            return value;
        }
        public static object ConvertProcessValueReceived(DatapointType dpType, object opcValue, bool reverseByteOrder, IElvisLog log)
        {
            opcValue = InvertByteOrder(dpType, opcValue, reverseByteOrder);
            if (string.IsNullOrEmpty(dpType.ProcessTypeInfo)) return opcValue;

            switch (dpType.ProcessTypeInfo)
            {
                case "OPCUA_CHAR":
                    if (!(opcValue is byte bValue))
                    {
                        log.Error("Could not convert opc value to String because it is not a byte array");
                        return opcValue;
                    }
                    var bArr = new byte[] { bValue };
                    var chArr = System.Text.Encoding.ASCII.GetChars(bArr);
                    return new string(chArr);

                case "OPCUA_DT":
                    
                    var bArr8 = opcValue as byte[];                    
                    if (bArr8 == null) { log.Error("Could not convert opc value to DateTime because it is not a byte array"); return opcValue; }

                    if (bArr8.Length != 8) { log.Error("Byte array of length 8 expected for opc variable of type DT."); return opcValue; }

                    if (dpType.DataType != typeof(DateTime)) { log.Error("Only the conversion from OPC_DT to DateTime is supported."); return opcValue; }            

                    // Year bytes of 90 or more map to the 1900s and lower ones to the 2000s: 95
                    // gives 1995, 24 gives 2024.
                    var year = bArr8[0] >= 90 ? 1900 + bArr8[0] : 2000 + bArr8[0];
                    var month = bArr8[1];
                    var day = bArr8[2];
                    var hour = bArr8[3];
                    var minute = bArr8[4];
                    var second = bArr8[5];
                    // The high and low nibbles of byte 6 are hundreds and tens, the high nibble of
                    // byte 7 the units; its low nibble, the day of week, is dropped. Bytes 0x12
                    // and 0x33 give 123.
                    var ms = (bArr8[6] >> 4) * 100 + (bArr8[6] & 0x0F) * 10 + (bArr8[7] >> 4);

                    return new DateTime(year, month, day, hour, minute, second, ms);
            }
            return opcValue;
        }



        /// <summary>
        /// Packs three BCD digits plus the day: byte 0 holds hundreds and tens, byte 1 units and
        /// the day. For 123 ms on a Tuesday (day 3) this gives 0x12 and 0x33.
        /// </summary>
        private static byte[] MillisecondsToS7BCD(int milliseconds, int dayOfWeek)
        {
            var destination = new byte[2];
            var result = GetDigits(milliseconds).ToList();
            // GetDigits yields units first, so result[0] is units and result[2] hundreds; missing
            // digits count as 0, so 5 ms gives 0x00 and 0x50 plus the day.
            var third = result.Count >= 3 ? result[2] : 0;
            var second = result.Count >= 2 ? result[1] : 0;
            var first = result.Count >= 1 ? result[0] : 0;
            destination[0] = (byte)((third << 4) + second);
            destination[1] = (byte)((first << 4) + dayOfWeek);
            return destination;
        }

        private static IEnumerable<int> GetDigits(int source)
        {
            // Yields nothing for 0 or a negative number, which leaves all three digits at 0.
            while (source > 0)
            {
                var digit = source % 10;
                source /= 10;
                yield return digit;
            }
        }


    }
}
