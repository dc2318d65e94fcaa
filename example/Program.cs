// The library's caller: connects to the hub at args[0] as user args[1] and prints what the bridge
// reports, until Enter is pressed or the input ends.
using System;
using System.Threading;
using HexagonUpdater.Models;
using NLog;
using SignalRCore;

LogManager.Setup().LoadConfiguration(i_Builder => i_Builder.ForLogger().WriteToConsole());

var cancellation = new CancellationTokenSource();
var bridge = new SignalRCoreBridge
{
    MessageReceivedAction = Console.WriteLine,
    ConnectionStageChangedAction = i_IsConnected => Console.WriteLine($"Connected: {i_IsConnected}")
};

var initialization = bridge.InitializeSignalR(new SignalRConfiguration { SignalRUrl = args[0] }, args[1], cancellation.Token);
Console.ReadLine();
cancellation.Cancel();
await initialization;
