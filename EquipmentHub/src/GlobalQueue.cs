using System.Collections.Concurrent;
using System.Threading;

public static class GlobalQueue
{
    // Each file goes with the handler that queued it, so it is processed with that machine's settings
    public static ConcurrentQueue<(EquipmentHub.MachineListener.FileCreatedHandler handler, string path)> Queue = new ConcurrentQueue<(EquipmentHub.MachineListener.FileCreatedHandler handler, string path)>();
    public static SemaphoreSlim Semaphore = new SemaphoreSlim(1, 1);
}
