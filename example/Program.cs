// Does the host's part: fills the in-memory event store from a file, selects and starts the pump for one
// stream, prints each handled event with its detected type, then the checkpoint that the pump saved.
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MessageHandler.EventSourcing;
using MessageHandler.Runtime;
using MessageHandler.Runtime.ConfigurationSettings;
using MessageHandler.Runtime.TransactionalProcessing.Pipeline.Configuration;
using MessageHandler.Runtime.TransactionalProcessing.Receiving.Configuration;
using MessageHandler.Runtime.TransactionalProcessing.Receiving.EventSource;
using Microsoft.Extensions.DependencyInjection;

// Loads the file into the in-memory store while counting the selected stream's events, then runs
// the pump until that many completions arrive or five seconds pass. The owner set as handler
// instance id is the key under which the checkpoint is read back after Stop.
const string owner = "order-handler";
var streamType = args[1];
var source = new InMemoryEventSource();
var expected = 0;
// Split with a limit of four so that spaces inside the JSON body stay in the last field.
foreach (var line in File.ReadLines(args[0]))
{
    // <stream type> <timestamp> <event type> <JSON body>
    var parts = line.Split(' ', 4);
    // Lines with fewer than four fields, such as blank ones, are skipped.
    if (parts.Length < 4)
    {
        continue;
    }

    source.Append(parts[0], new RawSourcedEvent
    {
        Timestamp = DateTimeOffset.Parse(parts[1]), EventType = parts[2], Body = parts[3]
    });
    // Only events of the selected stream count toward the completions to wait for.
    expected += parts[0] == streamType ? 1 : 0;
}

var settings = new Settings();
settings.GetOrCreate<ConfigurationContext>().HandlerInstanceId = owner;
var configuration =
    new MessagePumpSettingsExtensionPoint(settings, new PipelineConfiguration(new SettingsExtensionPoint(settings)));
configuration.Eventsource(streamType, source);
var container = new ServiceCollection().AddSingleton<ITrace, ConsoleTracer>().BuildServiceProvider();
var pump = configuration.PumpSettings.Create(settings, container);

var registry = new MessageTypeRegistry();
registry.Register(typeof(OrderPlaced));
registry.Register(typeof(OrderShipped));
var detection = new EventSourcedContextBasedTypeDetection();
var handled = 0;
var allHandled = new TaskCompletionSource();

await pump.OnMessage(message =>
{
    var type = detection.DetectType(new MessageProcessingContext(message), registry);
    Console.WriteLine(
        $"{message.Headers["MessageHandler.Type"]} {type?.Name ?? "(unknown)"} {Encoding.UTF8.GetString(message.Body)}");
    return Task.CompletedTask;
});
await pump.OnCompletion(() =>
{
    // If the stream has no events, expected stays zero, Increment never returns it, and the run
    // waits the full five seconds.
    if (Interlocked.Increment(ref handled) == expected)
    {
        allHandled.TrySetResult();
    }

    return Task.CompletedTask;
});

using var cancellation = new CancellationTokenSource();
await pump.Start(cancellation.Token);
await Task.WhenAny(allHandled.Task, Task.Delay(TimeSpan.FromSeconds(5)));
cancellation.Cancel();
await pump.Stop();

var checkpoint = await source.GetCheckpointStore().Load(streamType, owner);
// A stream that was never checkpointed prints DateTimeOffset.MinValue, the store's default.
Console.WriteLine($"checkpoint {checkpoint.Owner} {checkpoint.Offset:O}");

/// <summary>
/// The registry keys types by class name, so these match events whose type is named OrderPlaced or
/// OrderShipped.
/// </summary>
public class OrderPlaced
{
}

public class OrderShipped
{
}
