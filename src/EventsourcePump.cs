/*
 * Polls an event source for raw events past a stored checkpoint and hands them, one at a time, to
 * a registered handler. Start launches a loop that takes the single semaphore slot and begins a
 * receive pass. The pass frees the slot when it ends, so passes run one after another until the
 * token is cancelled. Each pass loads the checkpoint, reads and sorts events, then handles each
 * event, stores a checkpoint and signals completion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MessageHandler.EventSourcing;

namespace MessageHandler.Runtime.TransactionalProcessing.Receiving.EventSource;

public class EventsourcePump : IPumpMessages
{
    private readonly ITrace _tracer;
    private readonly IEventSource _eventSource;
    private readonly IOutboxCheckpointStore _checkpointStore;
    private Func<MessageContext, Task> _onMessage;
    private Func<Task> _onCompletion;
    private EventsourcePumpSettings _pumpSettings;
    /// <summary>
    /// One slot, so at most one receive pass holds the semaphore at a time.
    /// </summary>
    private int _maxConcurrency = 1;
    private Task _receiving;
    private SemaphoreSlim _semaphore;

    public MessagePumpSettings PumpSettings { get; set; }

    public EventsourcePump(ITrace tracer, IEventSource eventSource)
    {
        // A null tracer is replaced here so later trace calls need no null check.
        _tracer = tracer ?? new NoOpTracer();
        _eventSource = eventSource;
        // Taken once from the event source and shared by every receive pass.
        _checkpointStore = eventSource.GetCheckpointStore();
    }


    public Task OnMessage(
        Func<MessageContext, Task> onMessage)
    {
        _onMessage = onMessage;
        // PumpSettings must already hold an EventsourcePumpSettings when OnMessage is called, or
        // this cast throws InvalidCastException.
        _pumpSettings = (EventsourcePumpSettings)PumpSettings;
        return Task.CompletedTask;
    }

    public Task OnCompletion(Func<Task> onCompletion)
    {
        _onCompletion = onCompletion;
        return Task.CompletedTask;
    }

    public Task Start(CancellationToken cancellation)
    {
        // Created on every start; Stop waits for the slot to be free, then disposes it.
        _semaphore = new SemaphoreSlim(_maxConcurrency, _maxConcurrency);

        // Not awaited, so Start returns at once; Stop awaits this task instead.
        _receiving = StartReceiving(cancellation);

        return Task.CompletedTask;
    }

    private async Task StartReceiving(CancellationToken cancellation)
    {
        while (!cancellation.IsCancellationRequested)
        {
            try
            {
                await _semaphore.WaitAsync(cancellation).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                await _tracer.Debug("Operation canceled while stopping message pump.", scope: StructuredTraceScope.Transport);
                return;
            }

            // Started without awaiting; the next loop turn blocks on the semaphore until this pass
            // releases its slot.
            Receiving(cancellation);
        }
    }


    private async Task Receiving(CancellationToken cancellation)
    {
        try
        {
            await Receive(cancellation)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex.IsCancellation(cancellation))
        {
            await _tracer.Debug("Operation canceled while stopping message pump.",
                scope: StructuredTraceScope.Transport);
            return;
        }
        catch (Exception ex)
        {
            // Any other failure, including a handler exception, is logged and ends the pass; the
            // loop then starts a new pass from the stored checkpoint.
            await _tracer.Error("Error receiving messages.", ex, scope: StructuredTraceScope.Transport);
        }
        finally
        {
            // Stop waits for this Release before it disposes the semaphore.
            _semaphore.Release();
        }
    }


    private async Task Receive(CancellationToken cancellation)
    {
        IEnumerable<RawSourcedEvent> messages = null;
        var checkpoint = await _checkpointStore.Load(_pumpSettings.StreamType, _pumpSettings.Owner);
        
        try
        {
            messages = await _eventSource
                .LoadRaw(checkpoint.StreamType, checkpoint.Offset);
            // Sorted by timestamp so the stored checkpoint, which is the last handled event's
            // timestamp, only moves forward within a pass.
            messages = messages.OrderBy(m => m.Timestamp);
        }
        catch (Exception ex) when (!ex.IsCancellation(cancellation))
        {
            await _tracer.Error("Failed to receive a message. Exception: " + ex.Message, ex,
                scope: StructuredTraceScope.Transport);
        }



        // Loading failed and was logged, so the pass ends without touching the checkpoint.
        if (messages == null)
        {
            return;
        }
        
        try
        {
            await ProcessMessages(messages, checkpoint, cancellation)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex.IsCancellation(cancellation))
        {
            await _tracer.Debug("Message processing canceled.", scope: StructuredTraceScope.Transport);
        }
    }

    private async Task ProcessMessages(IEnumerable<RawSourcedEvent> messages, Checkpoint checkpoint, CancellationToken cancellation)
    {
        foreach (var message in messages)
        {
            await ProcessMessage(message, checkpoint, cancellation);
        }
    }

    private async Task ProcessMessage(RawSourcedEvent message, Checkpoint checkpoint, CancellationToken cancellation)
    {
        var context = new MessageContext(
            new Dictionary<string, string>
            {
                { "MessageHandler.Type", message.EventType }
            },
            System.Text.Encoding.UTF8.GetBytes(message.Body)
        )
        {
            Raw = message
        };
        
        // A handler exception is not caught here, so this event's checkpoint is not stored and the
        // rest of the pass is skipped.
        await _onMessage.Invoke(context);

        try
        {
            // The event's timestamp becomes the new offset: for events stamped 10, 20 and 30,
            // handling 20 stores offset 20, which the next pass passes to LoadRaw.
            await _checkpointStore.Persist(new Checkpoint(checkpoint.StreamType, checkpoint.Owner, message.Timestamp));
        }
        catch (Exception ex) when (!ex.IsCancellation(cancellation))
        {
            // A failed store is only logged; completion is still invoked and the next event is
            // processed.
            await _tracer.Error("Failed to store checkpoint.", ex, scope: StructuredTraceScope.Transport);
        }
        
        await _onCompletion.Invoke();
    }



    public async Task Stop()
    {
        // This loop ends only once the token given to Start is cancelled, so cancel it before
        // calling Stop.
        await _receiving.ConfigureAwait(false);
        // Then waits for a receive pass still under way, which frees the one slot when it ends.
        await _semaphore.WaitAsync().ConfigureAwait(false);
        _semaphore?.Dispose();
    }
}
