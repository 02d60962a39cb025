/*
 * Counts an exception as cancellation only when it is an OperationCanceledException and the given
 * token was actually cancelled.
 */
using System;
using System.Threading;

namespace MessageHandler.Runtime.TransactionalProcessing.Receiving.EventSource;

internal static class ExceptionExtensions
{
    public static bool IsCancellation(
        this Exception ex,
        CancellationToken cancellationToken)
    {
        return ex is OperationCanceledException && cancellationToken.IsCancellationRequested;
    }
}
