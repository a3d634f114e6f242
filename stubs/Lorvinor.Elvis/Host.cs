/*
 * Plain stand-in for the Elvis server, the host program that loads process drivers. It is not the
 * host: it holds only the types and members that the OPC UA driver calls, written from those callers,
 * so that the driver's code runs. The host's part (creating the driver and its configuration,
 * connecting datapoints to its port, listening to its events) is done by its user.
 */
using System;
using System.Collections.Generic;
using Lorvinor.Elvis.Core;

namespace Lorvinor.Elvis.Core
{
    public class ProcessDriverConfiguration { }

    public class DatapointType
    {
        public DatapointType(Type dataType, string processTypeInfo = null)
        {
            DataType = dataType;
            ProcessTypeInfo = processTypeInfo;
        }

        public Type DataType { get; }

        /// <summary>How the process stores the value, such as "OPCUA_DT".</summary>
        public string ProcessTypeInfo { get; }
    }

    public class ProcessAddress
    {
        public string Address { get; set; }
        public bool Read { get; set; }
        public bool Write { get; set; }
        public bool Receive { get; set; }
    }

    public class Datapoint
    {
        public static readonly Type Class = typeof(Datapoint);

        public Datapoint(string path, DatapointType datapointType, params ProcessAddress[] processAddresses)
        {
            Path = path;
            DatapointType = datapointType;
            ProcessAddresses = processAddresses;
        }

        public string Path { get; }
        public DatapointType DatapointType { get; }
        public IReadOnlyList<ProcessAddress> ProcessAddresses { get; }
    }

    public class DatapointImpl
    {
        public DatapointImpl(Datapoint item) => Item = item;

        public Datapoint Item { get; }
    }
}

namespace Lorvinor.Elvis.CustomBehaviour
{
    public interface IElvisLog
    {
        void Info(object message);
        void Warn(object message);
        void Error(object message, Exception exception = null);
    }

    public static class ElvisLogManager
    {
        /// <summary>A log that writes each entry, with its level and the type's name, to the console.</summary>
        public static IElvisLog GetLogger(Type type) => new ConsoleLog(type.Name);

        private class ConsoleLog : IElvisLog
        {
            private readonly string _name;

            public ConsoleLog(string name) => _name = name;

            public void Info(object message) => Write("INFO", message, null);
            public void Warn(object message) => Write("WARN", message, null);
            public void Error(object message, Exception exception = null) => Write("ERROR", message, exception);

            private void Write(string level, object message, Exception exception)
            {
                Console.WriteLine($"{level} {_name}: {message}" + (exception == null ? "" : $" {exception}"));
            }
        }
    }
}

namespace Lorvinor.Elvis.Server
{
    /// <summary>Names the configuration class that the host creates for a driver.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ConfigObjectTypeAttribute : Attribute
    {
        public ConfigObjectTypeAttribute(Type type) => Type = type;

        public Type Type { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class LicensedComponentAttribute : Attribute
    {
        public LicensedComponentAttribute(char component, bool licenceRequired)
        {
            Component = component;
            LicenceRequired = licenceRequired;
        }

        public char Component { get; }
        public bool LicenceRequired { get; }
    }

    public class ProcessPortException : Exception
    {
        public ProcessPortException(string message) : base(message) { }
    }

    public enum DebugProcessPortEventType { ReadValue, ValueChanged }

    public class ProcessValueReceiveInfo
    {
        public ProcessValueReceiveInfo(string address, object value, DateTime? timestamp, DebugProcessPortEventType eventType)
        {
            Address = address;
            Value = value;
            EventType = eventType;
        }

        public string Address { get; }
        public object Value { get; }
        public DebugProcessPortEventType EventType { get; }
    }

    public class ProcessValueReceivedEventArgs : EventArgs
    {
        public ProcessValueReceivedEventArgs(params ProcessValueReceiveInfo[] infos) => Infos = infos;

        public IReadOnlyList<ProcessValueReceiveInfo> Infos { get; }
    }

    public class StatusChangedEventArgs : EventArgs
    {
        public StatusChangedEventArgs(bool connected) => Connected = connected;

        public bool Connected { get; }
    }

    /// <summary>The port through which the host connects datapoints to a driver.</summary>
    public class ProcessPort
    {
        private readonly DatapointImpl[] _datapoints;

        public ProcessPort(params DatapointImpl[] datapoints) => _datapoints = datapoints;

        public IEnumerable<DatapointImpl> GetConnectedDatapoints() => _datapoints;
    }

    public abstract class AsyncProcessDriver
    {
        /// <summary>The configuration that the host creates from the driver's ConfigObjectType attribute.</summary>
        public ProcessDriverConfiguration ConfigObject { get; set; }

        /// <summary>The port that the host connects, or null.</summary>
        public ProcessPort Port { get; set; }

        public event EventHandler<StatusChangedEventArgs> StatusChanged;
        public event EventHandler<ProcessValueReceivedEventArgs> ProcessValueReceived;

        public virtual void Open() { }
        public virtual void Close() { }
        public abstract void AsyncWriteValue(string address, object value, DatapointType datapointType);
        public abstract void AsyncReadValue(string address, DatapointType datapointType);

        protected void OnStatusChanged(StatusChangedEventArgs e) => StatusChanged?.Invoke(this, e);
        protected void OnProcessValueReceived(ProcessValueReceivedEventArgs e) => ProcessValueReceived?.Invoke(this, e);
    }
}

namespace Lorvinor.Elvis.Server.DesignSupport
{
    public interface IProcessDriverCheckDatapoint
    {
        /// <summary>Gives the reason why the datapoint does not fit the process, or null.</summary>
        string CheckDatapoint(ProcessDriverDatapointData datapoint);
    }

    public interface IProcessDriverExtractDatapoints
    {
        IEnumerable<ProcessDriverDatapointData> ExtractDatapoints(IProgressAndCancellationCallback progress);
    }

    public interface IProgressAndCancellationCallback
    {
        bool CancellationPending { get; }
        bool Cancel { get; set; }
        void ReportProgress(int percent);
    }

    [Flags]
    public enum PropertyAttributes { None = 0, Array = 1 }

    public class ProcessDriverDatapointTypeData
    {
        public ProcessDriverDatapointTypeData(string name, Type dataType, PropertyAttributes attributes, string unit,
            double minimum, double maximum, string format, object defaultValue)
        {
            Name = name;
            DataType = dataType;
        }

        public string Name { get; }
        public Type DataType { get; }

        public static ProcessDriverDatapointTypeData StdDatapointTypeFromClrType(Type type)
        {
            return new ProcessDriverDatapointTypeData(type.Name, type, PropertyAttributes.None, null, double.NaN, double.NaN, null, null);
        }
    }

    /// <summary>A datapoint that a driver proposes to the host.</summary>
    public class ProcessDriverDatapointData
    {
        public ProcessDriverDatapointData(Type itemClass, string name, ProcessAddress processAddress,
            ProcessDriverDatapointTypeData datapointType, string displayName)
        {
            Name = name;
            ProcessAddress = processAddress;
            DatapointType = datapointType;
        }

        public string Name { get; }
        public ProcessAddress ProcessAddress { get; }
        public ProcessDriverDatapointTypeData DatapointType { get; }
        public string SuggestedFolderName { get; set; }
    }
}
