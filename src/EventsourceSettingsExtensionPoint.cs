/*
 * Extension point returned after choosing the event-source pump; it adds nothing to its base.
 */
using MessageHandler.Runtime.ConfigurationSettings;

namespace MessageHandler.Runtime.TransactionalProcessing.Receiving.EventSource;

public class EventsourceSettingsExtensionPoint : SettingsExtensionPoint
{
    public EventsourceSettingsExtensionPoint(ISettings settings) : base(settings)
    {
    }
}
