using System;
using System.Linq;
using System.Text.Json;

namespace MessageHandler.Runtime.TransactionalProcessing.Receiving.EventSource;

/// <summary>
/// Reads the message type name from the "What" field of the body's top-level "Context" object and
/// resolves it through the registry.
/// </summary>
public class EventSourcedContextBasedTypeDetection : IDetectMessageTypes
{
    public Type DetectType(MessageProcessingContext context, MessageTypeRegistry registry)
    {
        string typename = null;
        using JsonDocument json = JsonDocument.Parse(context.Body);
        var contextProperty = json.RootElement
            .EnumerateObject()
            .FirstOrDefault(p => p.Name == "Context");
        // When the body has no "Context" object, it is not an object or it has no "What", no type is
        // found and null is returned.
        if (contextProperty.Value.ValueKind == JsonValueKind.Object)
        {
            var what = contextProperty.Value.EnumerateObject().FirstOrDefault(p => p.Name == "What").Value;
            typename = what.ValueKind == JsonValueKind.Undefined ? null : what.GetString();
        }

        return typename != null ? registry.Find(typename): null;
    }
}
