/*
 * Holds the stream type, owner and optional event source for an event-source pump, and builds that
 * pump from them.
 */
using System;
using MessageHandler.EventSourcing;
using MessageHandler.Runtime.ConfigurationSettings;
using Microsoft.Extensions.DependencyInjection;

namespace MessageHandler.Runtime.TransactionalProcessing.Receiving.EventSource;

public class EventsourcePumpSettings : MessageReceiverPumpSettings
{
    public EventsourcePumpSettings()
    {
        TransportType = "Eventsource";
    }
    public string StreamType { get; internal set; }
    public string Owner { get; internal set; }
    public IEventSource EventSource { get; internal set; }

    public override IPumpMessages Create(ISettings settings, IServiceProvider container)
    {
        var tracer = container.GetService<ITrace>();

        // A configured event source wins; otherwise one must be registered in the container, or
        // GetRequiredService throws.
        var eventsource = EventSource ?? container.GetRequiredService<IEventSource>();

        // The pump's OnMessage later casts this instance back to read its settings.
        return new EventsourcePump(tracer, eventsource)
        {
            PumpSettings = this
        };
    }
}
