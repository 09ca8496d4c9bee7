// Stand-in for AutoCAD as the host program: it does AutoCAD's part in starting a .NET plug-in and
// no more. It loads the plug-in DLL from its file as NETLOAD does, creates each
// IExtensionApplication type in it and calls Initialize, runs until Ctrl+C or SIGTERM, then calls
// Terminate.
using System.Reflection;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.Runtime;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: Host <plug-in.dll>");
    return 2;
}

var plugin = Assembly.LoadFrom(Path.GetFullPath(args[0]));
var applications = plugin.GetTypes()
    .Where(type => typeof(IExtensionApplication).IsAssignableFrom(type) && type is { IsClass: true, IsAbstract: false })
    .Select(type => (IExtensionApplication)Activator.CreateInstance(type)!)
    .ToList();
foreach (var application in applications) application.Initialize();
Console.WriteLine($"Loaded {plugin.GetName().Name} ({applications.Count} extension application(s)); Ctrl+C or SIGTERM stops.");

using var stopped = new ManualResetEventSlim();
void Stop(PosixSignalContext context)
{
    context.Cancel = true;
    stopped.Set();
}
using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);
stopped.Wait();

foreach (var application in applications) application.Terminate();
return 0;
