// Stand-in for the WinUI host's Program.Main: starts the app as the Windows host does (HostedApp) and stops it on Ctrl+C,
// at the end of standard input, or when the app quits.
using GalteVan.Communicator.Host;

var host = new HostedApp();
host.Start();

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stop.TrySetResult();
};
_ = Task.Run(() =>
{
    while (Console.In.ReadLine() != null) { }
    stop.TrySetResult();
});

await Task.WhenAny(stop.Task, host.Dispatcher.Exited);
host.Stop();
