using System.IO.Pipes;

namespace LorbeLia.Windows.Services;

/// <summary>
/// One running LorbeLia per data directory. The first launch holds a named mutex and listens on a
/// named pipe; a later launch finds the mutex taken, connects to the pipe (which asks the first
/// to show its window) and exits. The suffix keeps dev instances (own data dir) apart.
/// </summary>
internal sealed class SingleInstance : IDisposable
{
    private readonly Mutex _mutex;
    private readonly string _pipeName;
    private readonly CancellationTokenSource _stop = new();
    private bool _owned;

    public SingleInstance(string instanceSuffix)
    {
        // Local\ keeps the mutex to this logon session. Pipe names are machine-wide, so the pipe
        // also carries the user name; CurrentUserOnly below refuses other users either way.
        _mutex = new Mutex(false, @"Local\LorbeLia.instance" + instanceSuffix);
        _pipeName = "LorbeLia.activate." + Environment.UserName + instanceSuffix;
    }

    /// <summary>A second launch asked for the window. Raised on a worker thread.</summary>
    public event Action? ActivationRequested;

    /// <summary>
    /// True when this process is the first: it then holds the mutex until Dispose (call both on
    /// the same thread). False after the running instance has been asked to show itself.
    /// </summary>
    public bool TryAcquire()
    {
        try { _owned = _mutex.WaitOne(0); }
        // The previous holder ended without releasing it; the mutex is ours now.
        catch (AbandonedMutexException) { _owned = true; }
        if (_owned) _ = ListenAsync();
        else AskFirstToShow();
        return _owned;
    }

    private async Task ListenAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                // Created before the first await, so the pipe exists when TryAcquire returns.
                using var server = new NamedPipeServerStream(_pipeName, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await server.WaitForConnectionAsync(_stop.Token).ConfigureAwait(false);
                // The connection itself is the request; nothing is read.
                ActivationRequested?.Invoke();
            }
            catch (OperationCanceledException) { return; }
            // The pipe name is held elsewhere: activation is unavailable, the instance still runs.
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return; }
        }
    }

    private void AskFirstToShow()
    {
        try
        {
            using var client = new NamedPipeClientStream(".", _pipeName, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            // The first instance may still be starting; its pipe appears right after its mutex.
            client.Connect(3000);
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException) { }
    }

    public void Dispose()
    {
        _stop.Cancel();
        if (_owned)
        {
            _owned = false;
            // Only the acquiring thread may release; on another the mutex goes with the process.
            try { _mutex.ReleaseMutex(); } catch (ApplicationException) { }
        }
        _mutex.Dispose();
    }
}
