/*
 * Runs posted actions one at a time, in posting order, on a single background thread. Post and the
 * worker loop share the queue and stop flag under one lock, and signal each other with Monitor.
 * After Dispose, jobs already queued still run before the thread exits.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace LorbeLia.Windows.Logic;

// Strict FIFO dedicated worker。
// Drain() 返回的 Task 在它之前入队的工作项全部完成后才完成。
public sealed class SerialQueue : IDisposable
{
    private readonly Thread _thread;
    private readonly Queue<Action> _jobs = new();
    private readonly object _gate = new();
    private readonly Action<Exception>? _onError;
    private bool _stop;

    public SerialQueue(string name, Action<Exception>? onError = null)
    {
        _onError = onError;
        _thread = new Thread(Run) { IsBackground = true, Name = name };
        _thread.Start();
    }

    public void Post(Action job)
    {
        lock (_gate)
        {
            // Posts made after Dispose are dropped without error.
            if (_stop)
            {
                return;
            }
            _jobs.Enqueue(job);
            Monitor.Pulse(_gate);
        }
    }

    public Task Drain()
    {
        // Continuations run asynchronously, so code awaiting Drain does not run on the worker and
        // delay later jobs.
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(() => tcs.TrySetResult());
        return tcs.Task;
    }

    private void Run()
    {
        while (true)
        {
            Action job;
            lock (_gate)
            {
                while (_jobs.Count == 0 && !_stop)
                {
                    Monitor.Wait(_gate);
                }
                // The queue can be empty here only after a stop, so queued jobs drain before the
                // thread returns.
                if (_jobs.Count == 0)
                {
                    return; // stopped and drained
                }
                job = _jobs.Dequeue();
            }
            try
            {
                job();
            }
            catch (Exception ex)
            {
                try { _onError?.Invoke(ex); } catch { /* surface failures, never let the loop die */ }
            }
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _stop = true;
            Monitor.PulseAll(_gate);
        }
        // A job that calls Dispose would otherwise join its own thread and block forever; from any
        // other thread the wait is capped at two seconds.
        if (!ReferenceEquals(Thread.CurrentThread, _thread))
        {
            _thread.Join(TimeSpan.FromSeconds(2));
        }
    }
}
