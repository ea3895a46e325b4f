/*
 * Keeps the client to one running process per user session. The first process owns a named mutex
 * and listens on a named pipe of the same name; a later launch finds the mutex taken, sends one
 * byte through the pipe and exits. Each byte received counts one activation, which the window's
 * poll takes with ConsumeActivation.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace SeldeLin.Client;

internal sealed class SingleInstance : IDisposable
{
    private readonly Mutex _mutex;
    private readonly string _name;
    private readonly CancellationTokenSource _stop = new();
    private readonly SemaphoreSlim _activations = new(0);

    private SingleInstance(Mutex mutex, string name)
    {
        _mutex = mutex;
        _name = name;
        _ = ListenAsync();
    }

    /// <summary>
    /// Returns null when another process already holds the name.
    /// </summary>
    public static SingleInstance? TryAcquire(string name)
    {
        var mutex = new Mutex(true, name, out bool createdNew);
        if (createdNew) return new SingleInstance(mutex, name);
        mutex.Dispose();
        return null;
    }

    /// <summary>
    /// Asks the process that holds the name to bring its window forward.
    /// </summary>
    public static void SignalRunning(string name)
    {
        using var pipe = new NamedPipeClientStream(".", name, PipeDirection.Out);
        pipe.Connect(5000);
        pipe.WriteByte(1);
    }

    /// <summary>
    /// True once for each signal received since the last call that returned true.
    /// </summary>
    public bool ConsumeActivation() => _activations.Wait(0);

    private async Task ListenAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                await using var pipe = new NamedPipeServerStream(_name, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync(_stop.Token);
                if (pipe.ReadByte() >= 0) _activations.Release();
            }
            catch (OperationCanceledException) { return; }
            // A client that disconnects early breaks only its own connection.
            catch (IOException) { }
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        _mutex.ReleaseMutex();
        _mutex.Dispose();
    }
}
