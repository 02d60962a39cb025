// Stands in for the host runtime's types that this library calls, with the called members only;
// ConsoleTracer stands in for the host's tracer.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MessageHandler.Runtime.ConfigurationSettings;

namespace MessageHandler.Runtime;

/// <summary>
/// A message pump: the host hands it the pipeline, then starts and stops it.
/// </summary>
public interface IPumpMessages
{
    Task OnMessage(Func<MessageContext, Task> onMessage);
    Task OnCompletion(Func<Task> onCompletion);
    Task Start(CancellationToken cancellation);
    Task Stop();
}

public enum StructuredTraceScope
{
    Transport
}

public interface ITrace
{
    Task Debug(string message, StructuredTraceScope scope);
    Task Error(string message, Exception exception = null, StructuredTraceScope scope = default);
}

/// <summary>
/// Drops every trace.
/// </summary>
public class NoOpTracer : ITrace
{
    public Task Debug(string message, StructuredTraceScope scope) => Task.CompletedTask;

    public Task Error(string message, Exception exception = null, StructuredTraceScope scope = default) =>
        Task.CompletedTask;
}

/// <summary>
/// Writes each trace, with its exception's message where there is one, to standard error.
/// </summary>
public class ConsoleTracer : ITrace
{
    public Task Debug(string message, StructuredTraceScope scope) => Write("debug", message, null, scope);

    public Task Error(string message, Exception exception = null, StructuredTraceScope scope = default) =>
        Write("error", message, exception, scope);

    private static Task Write(string level, string message, Exception exception, StructuredTraceScope scope)
    {
        Console.Error.WriteLine($"{level} {scope}: {message}{(exception == null ? "" : ": " + exception.Message)}");
        return Task.CompletedTask;
    }
}

/// <summary>
/// A received message: its headers, its body and the transport's own form of it.
/// </summary>
public class MessageContext
{
    public MessageContext(Dictionary<string, string> headers, byte[] body)
    {
        Headers = headers;
        Body = body;
    }

    public Dictionary<string, string> Headers { get; }
    public byte[] Body { get; }
    public object Raw { get; set; }
}

/// <summary>
/// The pipeline's view of a received message.
/// </summary>
public class MessageProcessingContext
{
    public MessageProcessingContext(MessageContext message)
    {
        Body = message.Body;
    }

    public byte[] Body { get; }
}

public interface IDetectMessageTypes
{
    Type DetectType(MessageProcessingContext context, MessageTypeRegistry registry);
}

/// <summary>
/// Message types by their names.
/// </summary>
public class MessageTypeRegistry
{
    private readonly Dictionary<string, Type> _types = new();

    public void Register(Type type) => _types[type.Name] = type;

    public Type Find(string name) => _types.TryGetValue(name, out var type) ? type : null;
}

/// <summary>
/// Selects a transport; the host calls Create to make its pump.
/// </summary>
public abstract class MessagePumpSettings
{
    public string TransportType { get; set; }

    public abstract IPumpMessages Create(ISettings settings, IServiceProvider container);
}

public abstract class MessageReceiverPumpSettings : MessagePumpSettings
{
}

/// <summary>
/// Facts about the running handler, kept in the root settings.
/// </summary>
public class ConfigurationContext
{
    public string HandlerInstanceId { get; set; }
}
