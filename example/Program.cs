// The README's example: given a packages folder and a new system path, lists the installed Gandalf
// RobotWare distributions, the template systems of the newest one, creates a system from the first
// template and prints the created system's name and RobotWare version.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RobotStudio.API.Internal.ExtensionManagement;
using RobotStudio.Services.Systems;
using RobotStudio.Services.Systems.Gandalf;
using RobotStudio.Services.Systems.SystemBuilder;
using RobotStudio.Services.Systems.TemplateSystems;

internal static class Program
{
    /// <summary>
    /// The builder reports progress to the caller's context, as a UI thread has one.
    /// </summary>
    private class UiContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback callback, object state) =>
            base.Post(_ => { SetSynchronizationContext(this); callback(state); }, null);
    }

    private static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("usage: Example.exe <packages folder> <new system path>");
            return 2;
        }
        SynchronizationContext.SetSynchronizationContext(new UiContext());
        ExtensionManager.Instance.PackagesDirectory = args[0];
        return Run(args[0], Path.GetFullPath(args[1])).Result;
    }

    private static async Task<int> Run(string packagesFolder, string systemPath)
    {
        foreach (var rpk in await GandalfRobotWareManager.GetRobotWaresAsync())
            Console.WriteLine($"RobotWare {rpk.Version} ({(rpk.IsUnpacked ? "unpacked" : "packed")})");

        var latest = await GandalfRobotWareManager.GetLatestGandalfRobotWareAsync();
        if (latest == null)
        {
            Console.Error.WriteLine($"No RobotWare is installed in the packages folder {packagesFolder}");
            return 1;
        }
        var robotWare = new RobotWareInfo(latest);
        var templates = TemplateSystems.GetCompatibleTemplates(robotWare).SelectMany(g => g.Systems).ToList();
        foreach (var template in templates)
            Console.WriteLine("Template: " + template);

        // The builder takes the system's name from after the last backslash.
        var builderPath = Path.GetDirectoryName(systemPath) + "\\" + Path.GetFileName(systemPath);
        await SystemBuilderFactory.GetSystemBuilderForTemplate(templates[0]).CreateSystemFromTemplateAsync(templates[0], builderPath, robotWare);

        var info = SystemHelper.GetSystemInfo(systemPath);
        Console.WriteLine($"Created system {info.SystemName} with RobotWare {info.RobotWareVersion}");
        return 0;
    }
}
