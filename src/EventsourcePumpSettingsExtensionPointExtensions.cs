/*
 * Adds an Eventsource option to pump configuration. It installs event-source pump settings and
 * returns an extension point for further settings.
 */
using MessageHandler.EventSourcing;
using MessageHandler.Runtime.ConfigurationSettings;
using MessageHandler.Runtime.TransactionalProcessing.Pipeline.Configuration;
using MessageHandler.Runtime.TransactionalProcessing.Receiving.Configuration;

namespace MessageHandler.Runtime.TransactionalProcessing.Receiving.EventSource;

public static class EventsourcePumpSettingsExtensionPointExtensions
{
    public static EventsourceSettingsExtensionPoint Eventsource(
        this MessagePumpSettingsExtensionPoint configuration,
        string streamType, IEventSource eventsource)
    {
        // The owner is this handler instance's id, so each instance loads and stores its own
        // checkpoint for the stream type.
        var ownerId = configuration.Configuration.ConfigurationRoot.Settings.GetOrCreate<ConfigurationContext>()
            .HandlerInstanceId;
        var settings = new EventsourcePumpSettings()
        {
            StreamType = streamType,
            Owner = ownerId,
            EventSource = eventsource
        };

        // Replaces any pump settings set earlier on this configuration.
        configuration.PumpSettings = settings;

        return new EventsourceSettingsExtensionPoint(configuration.Settings);
    }
}
