using System.Collections.Concurrent;
using System.Threading;

/// <summary>
/// Static so every handler in the process shares one queue and one lock.
/// </summary>
public static class GlobalQueue
{
    // Each file goes with the handler that queued it, so it is processed with that machine's settings
    public static ConcurrentQueue<(EquipmentHub.MachineListener.FileCreatedHandler handler, string path)> Queue = new ConcurrentQueue<(EquipmentHub.MachineListener.FileCreatedHandler handler, string path)>();
    /// <summary>
    /// One permit, so only one drain loop runs at a time across all machines.
    /// </summary>
    public static SemaphoreSlim Semaphore = new SemaphoreSlim(1, 1);
}
