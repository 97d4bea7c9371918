// Stand-in for Android's main looper: the one UI thread of the app and its message queue.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Android.StandIn
{
    /// <summary>
    /// The UI thread. Lifecycle calls, RunOnUiThread, Handler posts and the device's input all run
    /// here, one at a time, in order of their due time.
    /// </summary>
    public sealed class Looper
    {
        readonly object gate = new object();
        readonly List<(long Due, long Seq, Action Work)> queue = new List<(long, long, Action)>();
        readonly Thread thread;
        long sequence;
        bool running = true;
        bool busy;

        /// <summary>Exceptions thrown by UI work; on Android they would crash the app.</summary>
        public readonly List<Exception> Crashes = new List<Exception>();

        public Looper()
        {
            thread = new Thread(Loop) { IsBackground = true, Name = "main" };
            thread.Start();
        }

        public bool IsCurrentThread => Thread.CurrentThread == thread;

        static long Now => Environment.TickCount;

        public void Post(Action work, long delayMillis = 0)
        {
            lock (gate)
            {
                queue.Add((Now + delayMillis, sequence++, work));
                Monitor.PulseAll(gate);
            }
        }

        /// <summary>Runs the work on the UI thread and waits for it (at once when already there).</summary>
        public void Run(Action work)
        {
            if (IsCurrentThread)
            {
                work();
                return;
            }
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Post(() =>
                {
                    try { work(); }
                    catch (Exception ex) { error = ex; }
                    finally { done.Set(); }
                });
                done.Wait();
            }
            if (error != null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>Waits until no work is due now and none is running.</summary>
        public bool WaitIdle(int timeoutMillis)
        {
            long end = Now + timeoutMillis;
            lock (gate)
            {
                while (busy || queue.Exists(item => item.Due <= Now))
                {
                    long left = end - Now;
                    if (left <= 0)
                        return false;
                    Monitor.Wait(gate, (int)Math.Min(left, 50));
                }
            }
            return true;
        }

        public void Quit()
        {
            lock (gate)
            {
                running = false;
                Monitor.PulseAll(gate);
            }
        }

        void Loop()
        {
            while (true)
            {
                Action work;
                lock (gate)
                {
                    while (true)
                    {
                        if (!running)
                            return;
                        int next = -1;
                        for (int i = 0; i < queue.Count; i++)
                        {
                            if (next < 0 || queue[i].Due < queue[next].Due || (queue[i].Due == queue[next].Due && queue[i].Seq < queue[next].Seq))
                                next = i;
                        }
                        if (next >= 0 && queue[next].Due <= Now)
                        {
                            work = queue[next].Work;
                            queue.RemoveAt(next);
                            busy = true;
                            break;
                        }
                        Monitor.Wait(gate, next >= 0 ? (int)Math.Max(1, queue[next].Due - Now) : 1000);
                    }
                }
                try
                {
                    work();
                }
                catch (Exception ex)
                {
                    lock (gate) Crashes.Add(ex);
                    Console.Error.WriteLine("*** APP CRASH on the UI thread: " + ex);
                }
                finally
                {
                    lock (gate)
                    {
                        busy = false;
                        Monitor.PulseAll(gate);
                    }
                }
            }
        }
    }
}
