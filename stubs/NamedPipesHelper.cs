// Stand-in for the maker's NamedPipesHelper library: the client asks the running scan to quit with
// "QUIT" over a named pipe; the server answers "OK" and raises QuitRequested.
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace NamedPipesHelper
{
    public class NamedPipeClient(string pipeName)
    {
        public bool RequestServerQuit()
        {
            using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
            pipe.Connect(3000);
            using var reader = new StreamReader(pipe);
            using var writer = new StreamWriter(pipe) { AutoFlush = true };
            writer.WriteLine("QUIT");
            return reader.ReadLine() == "OK";
        }
    }

    public class NamedPipeServer(string pipeName)
    {
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();

        public event EventHandler QuitRequested;

        public void Start()
        {
            Task.Run(async () =>
            {
                while (true)
                {
                    using var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1);
                    await pipe.WaitForConnectionAsync(_stop.Token);
                    using var reader = new StreamReader(pipe);
                    using var writer = new StreamWriter(pipe) { AutoFlush = true };
                    if (await reader.ReadLineAsync() == "QUIT")
                    {
                        QuitRequested?.Invoke(this, EventArgs.Empty);
                        await writer.WriteLineAsync("OK");
                    }
                }
            });
        }

        public void Stop() => _stop.Cancel();
    }
}
