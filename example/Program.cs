/*
 * Builds configuration from appsettings.json and registers console logging and the Modbus TCP
 * device options from the "ModbusTcps" section. It then creates a controller for device "Plc1",
 * prints the station numbers it finds for two names, and awaits one connection attempt. All of
 * this runs inside the provider's scope.
 */
#:project ../src/CalbeTia.ModbusTcp.csproj
#:package Microsoft.Extensions.Configuration.Json@10.0.15
#:package Microsoft.Extensions.DependencyInjection@10.0.15
#:package Microsoft.Extensions.Logging.Console@10.0.15
using CalbeTia.ModbusTcp.Options;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;

// The base path comes from AppContext data naming the entry source file's directory, so
// appsettings.json is found beside this file whatever the working directory is.
IConfiguration config = new ConfigurationBuilder()
    .SetBasePath((string)AppContext.GetData("EntryPointFileDirectoryPath")!)
    .AddJsonFile("appsettings.json")
    .Build();

// Disposing the provider flushes the console log.
using (ServiceProvider provider = new ServiceCollection()
    .AddLogging(builder => builder.AddConsole())
    .AddModbusTcpDevices(config.GetSection("ModbusTcps"))
    .BuildServiceProvider())
{
    var plc = new PlcCtrl("Plc1"
        , provider.GetRequiredService<IOptionsMonitor<ModbusTcpOptItem>>()
        , provider.GetRequiredService<ILogger<ModbusTcpClientCtrl>>());
    Console.WriteLine($"Pump: {plc.GetRegisteredStationNo("Pump")}");
    // An unregistered name yields null, which would print as an empty string without the fallback
    // text.
    Console.WriteLine($"Fan: {plc.GetRegisteredStationNo("Fan")?.ToString() ?? "not registered"}");
    // The call is awaited inside the using block, so its log lines are written before the provider
    // is disposed.
    await plc.EnsureConnectedAsync(1000);
}

public class PlcCtrl : ModbusTcpClientCtrl
{
    public PlcCtrl(string devName
        , IOptionsMonitor<ModbusTcpOptItem> optionsMonitor
        , ILogger<ModbusTcpClientCtrl> logger)
        : base(devName, optionsMonitor, logger)
    {
    }
}
