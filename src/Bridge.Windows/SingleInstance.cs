/*
 * Detects whether another copy is running for the same Windows user through a named mutex, and
 * lets a later copy pass a text message to the first over a named pipe of the same name. Listen
 * serves the pipe, Hand writes to it, and Dispose stops listening and releases the mutex if this
 * copy holds it.
 */
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace Bridge.Windows
{
    internal sealed class SingleInstance : IDisposable
    {
        private static readonly string Id = "PlaylistToolsBridge-" + Environment.UserName;
        private readonly Mutex mutex;
        public bool First { get; }
        private readonly CancellationTokenSource stop = new();

        public SingleInstance()
        {
            // first is true only when this call created the mutex, and this copy then owns it
            // until Dispose.
            mutex = new Mutex(true, Id, out bool first);
            First = first;
        }

        public void Listen(Action<string> received)
        {
            _ = Task.Run(async () =>
            {
                while (!stop.IsCancellationRequested)
                {
                    try
                    {
                        await using var pipe = new NamedPipeServerStream(
                            Id, PipeDirection.In, 1, PipeTransmissionMode.Byte,
                            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                        // Each loop serves one client: it reads the message to its end, then a new
                        // pipe is made.
                        await pipe.WaitForConnectionAsync(stop.Token);
                        using var reader = new StreamReader(pipe, Encoding.UTF8);
                        received(await reader.ReadToEndAsync(stop.Token));
                    }
                    catch (OperationCanceledException) { return; }
                    catch (IOException) { }
                }
            });
        }

        public static void Hand(string message)
        {
            try
            {
                using var pipe = new NamedPipeClientStream(".", Id, PipeDirection.Out,
                    PipeOptions.CurrentUserOnly);
                // Hand waits up to 2000 ms; on a timeout or pipe error the message is dropped.
                pipe.Connect(2000);
                var bytes = Encoding.UTF8.GetBytes(message);
                pipe.Write(bytes, 0, bytes.Length);
            }
            catch (Exception e) when (e is TimeoutException or IOException) { }
        }

        public void Dispose()
        {
            stop.Cancel();
            if (First) mutex.ReleaseMutex();
            mutex.Dispose();
        }
    }
}
