/*
 * Drives the event source pump against the in-memory store and checks, through its callbacks and
 * the saved checkpoint, three things: timestamp ordering, resuming after the owner's checkpoint,
 * and tracing and retrying a failing handler without advancing the checkpoint. CreatePump wires
 * each pump the same way, and Run takes it through Start, a polled wait and Stop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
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
using Xunit;

namespace Tests;

public class PumpTests
{
    private const string Owner = "handler-1";

    [Fact]
    public async Task Pumps_a_stream_in_timestamp_order_and_resumes_from_the_owners_checkpoint()
    {
        var source = new InMemoryEventSource();
        // Appended out of timestamp order and mixed with another stream, so the asserts below
        // check both the sorting and the filtering.
        source.Append("Orders", Event("OrderShipped", 3));
        source.Append("Orders", Event("OrderPlaced", 1));
        source.Append("Invoices", Event("InvoiceSent", 2));
        source.Append("Orders", Event("OrderPaid", 2));
        var received = new ConcurrentQueue<MessageContext>();
        var completed = 0;
        var pump = CreatePump(source, new ServiceCollection());
        await pump.OnMessage(m => { received.Enqueue(m); return Task.CompletedTask; });
        await pump.OnCompletion(() => { Interlocked.Increment(ref completed); return Task.CompletedTask; });

        await Run(pump, () => completed == 3);

        Assert.Equal(3, completed);
        Assert.Equal(new[] { "OrderPlaced", "OrderPaid", "OrderShipped" },
            received.Select(m => m.Headers["MessageHandler.Type"]));
        // Raw carries the stored event, and Body must be its text encoded as UTF-8.
        Assert.All(received, m =>
            Assert.Equal(((RawSourcedEvent)m.Raw).Body, Encoding.UTF8.GetString(m.Body)));
        // The checkpoint is the timestamp of the last handled event, minute 3.
        Assert.Equal(At(3), (await source.GetCheckpointStore().Load("Orders", Owner)).Offset);

        source.Append("Orders", Event("OrderDelivered", 4));
        var resumed = new ConcurrentQueue<string>();
        // A new pump with the same owner must skip everything up to minute 3, leaving only the
        // minute 4 event.
        pump = CreatePump(source, new ServiceCollection());
        // The handler is still busy when Stop is called; Stop waits for it and the checkpoint save.
        await pump.OnMessage(async m => { resumed.Enqueue(((RawSourcedEvent)m.Raw).EventType); await Task.Delay(200); });
        await pump.OnCompletion(() => Task.CompletedTask);

        // This is done once the handler has enqueued, while it is still in its delay, so the
        // checkpoint assert below depends on Stop waiting.
        await Run(pump, () => !resumed.IsEmpty);

        Assert.Equal(new[] { "OrderDelivered" }, resumed);
        Assert.Equal(At(4), (await source.GetCheckpointStore().Load("Orders", Owner)).Offset);
    }

    [Fact]
    public async Task A_failing_handler_is_traced_and_its_event_delivered_again()
    {
        var source = new InMemoryEventSource();
        source.Append("Orders", Event("OrderPlaced", 1));
        var tracer = new RecordingTracer();
        // No source is given here, so the test relies on the pump taking IEventSource and the
        // tracer from the container.
        var pump = CreatePump(null,
            new ServiceCollection().AddSingleton<IEventSource>(source).AddSingleton<ITrace>(tracer));
        var calls = 0;
        var offsetOnRetry = DateTimeOffset.MaxValue;
        var completed = 0;
        await pump.OnMessage(async _ =>
        {
            if (Interlocked.Increment(ref calls) == 1)
            {
                throw new InvalidOperationException("handler failed");
            }

            // Reached only on the second call; a checkpoint still at MinValue shows that the
            // failed attempt did not advance it.
            offsetOnRetry = (await source.GetCheckpointStore().Load("Orders", Owner)).Offset;
        });
        await pump.OnCompletion(() => { Interlocked.Increment(ref completed); return Task.CompletedTask; });

        await Run(pump, () => completed == 1);

        Assert.Equal("handler failed", Assert.Single(tracer.Errors).Message);
        Assert.Equal(DateTimeOffset.MinValue, offsetOnRetry);
        Assert.Equal(At(1), (await source.GetCheckpointStore().Load("Orders", Owner)).Offset);
    }

    /// <summary>
    /// Only a Context object whose What names a registered class yields a type; a missing Context,
    /// a string Context or one without What gives null.
    /// </summary>
    [Theory]
    [InlineData("{\"Context\":{\"What\":\"OrderPlaced\"},\"Id\":1}", typeof(OrderPlaced))]
    [InlineData("{\"Id\":1}", null)]
    [InlineData("{\"Context\":\"OrderPlaced\"}", null)]
    [InlineData("{\"Context\":{\"Id\":1}}", null)]
    public void Detects_the_type_named_by_Context_What(string body, Type expected)
    {
        var registry = new MessageTypeRegistry();
        registry.Register(typeof(OrderPlaced));
        var message = new MessageContext(new Dictionary<string, string>(), Encoding.UTF8.GetBytes(body));

        var type = new EventSourcedContextBasedTypeDetection()
            .DetectType(new MessageProcessingContext(message), registry);

        Assert.Equal(expected, type);
    }

    private static IPumpMessages CreatePump(IEventSource source, IServiceCollection services)
    {
        var settings = new Settings();
        // Checkpoints are read back under this Owner, so it must stay the same across pumps.
        settings.GetOrCreate<ConfigurationContext>().HandlerInstanceId = Owner;
        var configuration = new MessagePumpSettingsExtensionPoint(settings,
            new PipelineConfiguration(new SettingsExtensionPoint(settings)));
        configuration.Eventsource("Orders", source);
        return configuration.PumpSettings.Create(settings, services.BuildServiceProvider());
    }

    /// <summary>
    /// Polls done every 10 ms for at most five seconds; if it never holds, Stop still runs and the
    /// caller's asserts fail.
    /// </summary>
    private static async Task Run(IPumpMessages pump, Func<bool> done)
    {
        using var cancellation = new CancellationTokenSource();
        await pump.Start(cancellation.Token);
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (!done() && DateTime.UtcNow < deadline)
        {
            await Task.Delay(10);
        }

        cancellation.Cancel();
        await pump.Stop();
    }

    private static DateTimeOffset At(int minute) => new(2026, 3, 1, 10, minute, 0, TimeSpan.Zero);

    /// <summary>
    /// For example, Event("OrderPaid", 2) yields body {"Context":{"What":"OrderPaid"}} at minute 2.
    /// </summary>
    private static RawSourcedEvent Event(string type, int minute) =>
        new() { EventType = type, Timestamp = At(minute), Body = $"{{\"Context\":{{\"What\":\"{type}\"}}}}" };

    /// <summary>
    /// Registered by Name, so this nested class matches the What value OrderPlaced.
    /// </summary>
    private class OrderPlaced
    {
    }

    /// <summary>
    /// Keeps each exception passed to Error; Debug traces are dropped.
    /// </summary>
    private class RecordingTracer : ITrace
    {
        public ConcurrentQueue<Exception> Errors { get; } = new();

        public Task Debug(string message, StructuredTraceScope scope) => Task.CompletedTask;

        public Task Error(string message, Exception exception = null, StructuredTraceScope scope = default)
        {
            Errors.Enqueue(exception);
            return Task.CompletedTask;
        }
    }
}
