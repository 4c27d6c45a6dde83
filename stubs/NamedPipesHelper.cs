// Stand-in for the maker's named pipe library NamedPipesHelper: "QUIT" is answered "OK".
using System.IO.Pipes;

namespace NamedPipesHelper;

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
    private Task _listening;

    public event EventHandler QuitRequested;

    public void Start()
    {
        _listening = Task.Run(async () =>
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

    public void Stop()
    {
        _stop.Cancel();
        _listening.ContinueWith(t => { }).Wait();
    }
}
