// A stand-in for the host: builds the plug-in's [Plugin] classes with a service registry, then asks the
// registered services about the process on each typed line, as the host does for the active window.
using Finkit.ManicTime.Shared.Plugins;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Plugins.Socket;
using System;
using System.Reflection;

var registry = new ServiceRegistry();
foreach (var type in typeof(PluginRegistrator).Assembly.GetTypes())
    if (type.GetCustomAttribute<PluginAttribute>() != null)
        Activator.CreateInstance(type, registry);

var documentRetreiver = registry.Resolve<IDocumentRetreiver>();
var statusProvider = registry.Resolve<IApplicationStatusProvider>();

string line;
while (!string.IsNullOrEmpty(line = Console.ReadLine()))
{
    var parts = line.Split(' ', 2);
    if (parts.Length < 2 || !int.TryParse(parts[0], out var processId))
    {
        Console.WriteLine("usage: <process id> <process name>, e.g. 1234 google chrome");
        continue;
    }

    var document = documentRetreiver.GetDocument(new ApplicationInfo { ProcessName = parts[1], ProcessId = processId });
    var status = statusProvider.GetApplicationStatus(new ActiveProcess { ProcessName = parts[1], ProcessId = processId }, IntPtr.Zero);
    Console.WriteLine(document == null
        ? $"no document; status {status}"
        : $"{document.DocumentType} | {document.DocumentName} | {document.DocumentGroupName} | {document.Title}; status {status}");
}
