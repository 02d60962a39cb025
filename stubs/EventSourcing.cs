// Stands in for the event store's types that this library calls; InMemoryEventSource stands in for the
// store's server.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MessageHandler.EventSourcing;

public class RawSourcedEvent
{
    public string EventType { get; set; }
    public string Body { get; set; }
    public DateTimeOffset Timestamp { get; set; }
}

/// <summary>
/// How far an owner has handled a stream: the timestamp of its last handled event.
/// </summary>
public class Checkpoint
{
    public Checkpoint(string streamType, string owner, DateTimeOffset offset)
    {
        StreamType = streamType;
        Owner = owner;
        Offset = offset;
    }

    public string StreamType { get; }
    public string Owner { get; }
    public DateTimeOffset Offset { get; }
}

public interface IOutboxCheckpointStore
{
    Task<Checkpoint> Load(string streamType, string owner);
    Task Persist(Checkpoint checkpoint);
}

public interface IEventSource
{
    IOutboxCheckpointStore GetCheckpointStore();
    Task<IEnumerable<RawSourcedEvent>> LoadRaw(string streamType, DateTimeOffset offset);
}

/// <summary>
/// Keeps each stream's events in memory; its loads complete asynchronously, as a store's I/O does.
/// </summary>
public class InMemoryEventSource : IEventSource
{
    private readonly Dictionary<string, List<RawSourcedEvent>> _streams = new();
    private readonly InMemoryCheckpointStore _checkpointStore = new();

    public void Append(string streamType, RawSourcedEvent sourcedEvent)
    {
        lock (_streams)
        {
            if (!_streams.TryGetValue(streamType, out var events))
            {
                _streams[streamType] = events = new List<RawSourcedEvent>();
            }

            events.Add(sourcedEvent);
        }
    }

    public IOutboxCheckpointStore GetCheckpointStore() => _checkpointStore;

    public async Task<IEnumerable<RawSourcedEvent>> LoadRaw(string streamType, DateTimeOffset offset)
    {
        await Task.Yield();
        lock (_streams)
        {
            return _streams.TryGetValue(streamType, out var events)
                ? events.Where(e => e.Timestamp > offset).ToList()
                : new List<RawSourcedEvent>();
        }
    }
}

/// <summary>
/// Keeps one checkpoint per stream type and owner; one never saved is at the stream's start.
/// </summary>
public class InMemoryCheckpointStore : IOutboxCheckpointStore
{
    private readonly ConcurrentDictionary<(string, string), Checkpoint> _checkpoints = new();

    public async Task<Checkpoint> Load(string streamType, string owner)
    {
        await Task.Yield();
        return _checkpoints.TryGetValue((streamType, owner), out var checkpoint)
            ? checkpoint
            : new Checkpoint(streamType, owner, DateTimeOffset.MinValue);
    }

    public Task Persist(Checkpoint checkpoint)
    {
        _checkpoints[(checkpoint.StreamType, checkpoint.Owner)] = checkpoint;
        return Task.CompletedTask;
    }
}
