using System.Collections.Concurrent;
using System.Threading;

/// <summary>
/// Static so every handler in the process shares one queue and one lock.
/// </summary>
public static class GlobalQueue
{
    public static ConcurrentQueue<string> Queue = new ConcurrentQueue<string>();
    /// <summary>
    /// One permit, so only one drain loop runs at a time across all machines.
    /// </summary>
    public static SemaphoreSlim Semaphore = new SemaphoreSlim(1, 1);
}
