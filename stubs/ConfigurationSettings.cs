// Stands in for the host runtime's settings types that this library calls.
using System;
using System.Collections.Concurrent;

namespace MessageHandler.Runtime.ConfigurationSettings;

public interface ISettings
{
    T GetOrCreate<T>() where T : new();
}

/// <summary>
/// Keeps one value of each type, made on its first request.
/// </summary>
public class Settings : ISettings
{
    private readonly ConcurrentDictionary<Type, object> _values = new();

    public T GetOrCreate<T>() where T : new() => (T)_values.GetOrAdd(typeof(T), _ => new T());
}

/// <summary>
/// A type for configuration extension methods to attach to.
/// </summary>
public class SettingsExtensionPoint
{
    public SettingsExtensionPoint(ISettings settings)
    {
        Settings = settings;
    }

    public ISettings Settings { get; }
}
