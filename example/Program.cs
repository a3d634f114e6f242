/*
 * Does the hosts' part for the OPC UA driver and its designer metadata, and no more. As the designer,
 * it reads the attribute table that the design assembly provides. As the Elvis server, it creates the
 * driver and its configuration, extracts and checks the datapoints, connects them and reads each.
 * Arguments: [server] [port] [scheme: tcp or https] [service name]; left out, the defaults stay.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Lorvinor.Elvis.Core;
using Lorvinor.Elvis.OpcUa;
using Lorvinor.Elvis.Server;
using Lorvinor.Elvis.Server.DesignSupport;
using Microsoft.Windows.Design.Metadata;

var configType = typeof(OpcUaProcessDriver).GetCustomAttribute<ConfigObjectTypeAttribute>().Type;

var provider = Assembly.Load("Lorvinor.Elvis.OpcUa.Design").GetTypes().First(typeof(IProvideAttributeTable).IsAssignableFrom);
var table = ((IProvideAttributeTable)Activator.CreateInstance(provider, true)).AttributeTable;
foreach (var property in configType.GetProperties())
{
    var attributes = table.GetCustomAttributes(configType, property.Name).ToList();
    if (attributes.Any())
        Console.WriteLine($"{property.Name}: [{attributes.OfType<CategoryAttribute>().Single().Category}] " +
            $"{attributes.OfType<DisplayNameAttribute>().Single().DisplayName}: {attributes.OfType<DescriptionAttribute>().Single().Description}");
}

var driver = new OpcUaProcessDriver();
var config = (OpcUaProcessDriverConfiguration)Activator.CreateInstance(configType);
config.Server = args.ElementAtOrDefault(0) ?? config.Server;
config.Port = args.Length > 1 ? int.Parse(args[1]) : config.Port;
config.Schema = args.Length > 2 ? Enum.Parse<OpcUaSchemes>(args[2]) : config.Schema;
config.OpcServiceName = args.ElementAtOrDefault(3) ?? config.OpcServiceName;
((AsyncProcessDriver)driver).ConfigObject = config;
driver.StatusChanged += (sender, e) => Console.WriteLine($"StatusChanged: connected {e.Connected}");
driver.ProcessValueReceived += (sender, e) =>
{
    foreach (var info in e.Infos)
        Console.WriteLine($"ProcessValueReceived: {info.Address} = {info.Value} ({info.EventType})");
};

try
{
    var datapoints = ((IProcessDriverExtractDatapoints)driver).ExtractDatapoints(null).ToList();
    foreach (var datapoint in datapoints)
        Console.WriteLine($"{datapoint.SuggestedFolderName}\\{datapoint.Name}: {datapoint.ProcessAddress.Address} {datapoint.DatapointType.Name} " +
            (((IProcessDriverCheckDatapoint)driver).CheckDatapoint(datapoint) ?? "fits"));
    driver.Close();

    var connected = datapoints.Select(datapoint => new DatapointImpl(new Datapoint(datapoint.SuggestedFolderName + "\\" + datapoint.Name,
        new DatapointType(datapoint.DatapointType.DataType), datapoint.ProcessAddress))).ToArray();
    driver.Port = new ProcessPort(connected);
    driver.Open();
    foreach (var datapoint in connected)
        driver.AsyncReadValue(datapoint.Item.ProcessAddresses[0].Address, datapoint.Item.DatapointType);
    driver.Close();
}
catch (Exception exc)
{
    Console.WriteLine($"The driver raised: {exc.Message}");
}
