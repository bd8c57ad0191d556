// The host's part of Revit here, and no more: the stand-in's application, the add-in's OnStartup,
// ApplicationInitialized, then Revit's main loop on this thread (Idling about every 100 ms, raised
// external events) until Ctrl+C, then OnShutdown.
using Autodesk.Revit.UI;
using Ixtavex.Revit;

var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Cancel();
var app = HostLoop.Create();
var addIn = new PluginEntry();
if (addIn.OnStartup(app) != Result.Succeeded) return 1;
HostLoop.RaiseApplicationInitialized();
HostLoop.Run(stop.Token);
addIn.OnShutdown(app);
return 0;
