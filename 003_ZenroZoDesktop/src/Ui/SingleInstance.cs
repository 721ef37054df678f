using System.IO.Pipes;

namespace ZenroZo.Desktop.Ui;

/// <summary>
/// One copy of the program per Windows user (a copy against the test server apart from the live
/// one): the first holds a named mutex and listens on a named pipe; a second start knocks on the
/// pipe, so the first shows itself, and gets null.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    private readonly Mutex _mutex;
    private readonly string _name;
    private readonly CancellationTokenSource _stop = new();

    /// Raised on a pool thread, once for each later start.
    public event Action? ShowRequested;

    private SingleInstance(Mutex mutex, string name)
    {
        _mutex = mutex;
        _name = name;
        _ = Task.Run(Listen);
    }

    public static SingleInstance? Claim(bool isLoopback)
    {
        string name = $"ZenroZo-{Environment.UserDomainName}-{Environment.UserName}-{(isLoopback ? "local" : "live")}";
        var mutex = new Mutex(true, @"Local\" + name, out bool mine);
        if (mine) return new SingleInstance(mutex, name);
        mutex.Dispose();
        try
        {
            using var knock = new NamedPipeClientStream(".", name, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            knock.Connect(2000);
            knock.WriteByte(1);
        }
        // The first copy may be starting up or closing; this one leaves all the same.
        catch (Exception e) when (e is TimeoutException or IOException) { }
        return null;
    }

    private async Task Listen()
    {
        while (!_stop.IsCancellationRequested)
        {
            await using var pipe = new NamedPipeServerStream(_name, PipeDirection.In, 1,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            try { await pipe.WaitForConnectionAsync(_stop.Token); }
            catch (OperationCanceledException) { return; }
            ShowRequested?.Invoke();
        }
    }

    /// Called on the thread that claimed, as the mutex must be released by its owner.
    public void Dispose()
    {
        _stop.Cancel();
        _mutex.ReleaseMutex();
        _mutex.Dispose();
    }
}
