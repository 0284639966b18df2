// Console host of the stand-in server: dotnet run --project stubs/PluginServer -- --port 5080 [--data <folder>]
// Prints the environment variables that point the add-in at it and runs until Ctrl+C or SIGTERM.
using PluginServer;

int port = 5080;
string data = Path.Combine(AppContext.BaseDirectory, "PluginServerData");
for (int i = 0; i + 1 < args.Length; i++)
{
    if (args[i] == "--port") port = int.Parse(args[++i]);
    else if (args[i] == "--data") data = args[++i];
}

using var server = Server.Start(port, data);
Console.WriteLine("Plug-in stand-in server on " + server.BaseUrl + " (data: " + server.DataDir + ")");
Console.WriteLine("Point the add-in at it with these environment variables:");
foreach (var setting in server.Settings) Console.WriteLine("  " + setting.Key + "=" + setting.Value);
var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
using var term = System.Runtime.InteropServices.PosixSignalRegistration.Create(System.Runtime.InteropServices.PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); });
stop.Wait();
