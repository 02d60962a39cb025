// Stands in for the host runtime's pipeline configuration type that this library calls.
using MessageHandler.Runtime.ConfigurationSettings;

namespace MessageHandler.Runtime.TransactionalProcessing.Pipeline.Configuration;

/// <summary>
/// A handler's pipeline configuration; its root holds the runtime's root settings.
/// </summary>
public class PipelineConfiguration
{
    public PipelineConfiguration(SettingsExtensionPoint configurationRoot)
    {
        ConfigurationRoot = configurationRoot;
    }

    public SettingsExtensionPoint ConfigurationRoot { get; }
}
