// Stands in for the host runtime's receiving configuration type that this library extends.
using MessageHandler.Runtime.ConfigurationSettings;
using MessageHandler.Runtime.TransactionalProcessing.Pipeline.Configuration;

namespace MessageHandler.Runtime.TransactionalProcessing.Receiving.Configuration;

/// <summary>
/// Where a pipeline's pump is chosen.
/// </summary>
public class MessagePumpSettingsExtensionPoint : SettingsExtensionPoint
{
    public MessagePumpSettingsExtensionPoint(ISettings settings, PipelineConfiguration configuration)
        : base(settings)
    {
        Configuration = configuration;
    }

    public PipelineConfiguration Configuration { get; }
    public MessagePumpSettings PumpSettings { get; set; }
}
