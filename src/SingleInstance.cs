/*
 * Lets only one copy run per user session: the first process creates a per-user named mutex, and
 * each later one sets a named event to bring the first forward, then quits. The first instance
 * must call Listen to create that event, and Release on exit.
 */
using System.Threading;
using System.Windows;

namespace IxveLix;

static class SingleInstance {
    static Mutex mutex;
    static EventWaitHandle signal;

    static string Name => "IxveLix-" + Environment.UserName;

    public static bool Claim() {
        // Passing true asks for ownership at once; first is false when another process in this
        // session already made the mutex.
        mutex = new Mutex(true, @"Local\" + Name, out var first);
        if (first) {
            return true;
        }

        try {
            EventWaitHandle.OpenExisting(@"Local\" + Name + ".show").Set();
        }
        catch {
            // first instance exited in between — just bail
        }
        return false;
    }

    public static void Listen(Action show) {
        signal = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\" + Name + ".show");
        new Thread(() => {
            while (signal?.WaitOne() == true) {
                Application.Current?.Dispatcher.Invoke(show);
            }
        }) { IsBackground = true }.Start();
    }

    public static void Release() {
        try {
            // This throws when the calling thread doesn't own the mutex, as in a second instance;
            // it is swallowed so Dispose still runs.
            mutex?.ReleaseMutex();
        }
        catch {
        }

        mutex?.Dispose();
        mutex = null;
    }
}
