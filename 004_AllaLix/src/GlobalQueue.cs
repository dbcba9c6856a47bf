using System.Collections.Concurrent;
using System.Threading;

public static class GlobalQueue
{
    public static ConcurrentQueue<string> Queue = new ConcurrentQueue<string>();
    public static SemaphoreSlim Semaphore = new SemaphoreSlim(1, 1);
}
