// Stand-in for the host application's assemblies: its log, options, solution, progress pane,
// folders, file services and installed packages. Messages and progress go to the console.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DRAVEVIO.Robotics.RobotStudio
{
    public enum LogMessageSeverity { Information, Warning, Error }

    public class LogMessage
    {
        public LogMessage(string text, LogMessageSeverity severity)
        {
            Text = text;
            Severity = severity;
        }

        public string Text { get; }

        public LogMessageSeverity Severity { get; }
    }

    public static class Logger
    {
        public static void AddMessage(LogMessage message) => Console.WriteLine($"{message.Severity}: {message.Text}");

        public static void AddMessage(string text) => AddMessage(new LogMessage(text, LogMessageSeverity.Information));
    }

    /// <summary>
    /// The host's options, by category and name; "Directories.UnpackPacksToCustomLocation" is false
    /// until set.
    /// </summary>
    public static class Options
    {
        private static readonly Dictionary<string, object> Values = new Dictionary<string, object>
        {
            ["RobotStudio/Directories.UnpackPacksToCustomLocation"] = false,
        };

        public static object GetValue(string category, string name)
        {
            lock (Values)
                return Values.TryGetValue(category + "/" + name, out var value) ? value : null;
        }

        public static void SetValue(string category, string name, object value)
        {
            lock (Values)
                Values[category + "/" + name] = value;
        }
    }

    public static class Solution
    {
        public static string ActiveSolutionFolder { get; set; }
    }
}

namespace DRAVEVIO.Robotics.RobotStudio.Diagnostics
{
    public static class ApplicationLogger
    {
        private static readonly HashSet<string> Logged = new HashSet<string>();

        public static void LogException(Exception ex, bool verbose = true)
        {
            Console.WriteLine("Exception: " + (verbose ? ex.ToString() : ex.Message));
        }

        public static void LogExceptionOnce(Exception ex, bool verbose)
        {
            lock (Logged)
                if (!Logged.Add(ex.GetType() + ex.Message))
                    return;
            LogException(ex, verbose);
        }
    }
}

namespace DRAVEVIOInternal.GUISupport
{
    public static class AppConfiguration
    {
        public static string LocalAppDataDirectory { get; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DRAVEVIO", "RobotStudio");

        /// <summary>
        /// The host's library of configuration files.
        /// </summary>
        public static string DRAVEVIOLibraryDirectory { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DRAVEVIO", "Library");
    }

    public static class ProgressPane
    {
        public static void OverrideProgressBar(string text, bool cancelable) => Console.WriteLine(text);

        public static void OnProgress(double progress) => Console.WriteLine($"{progress:P0}");

        public static void ResetProgressBar() => Console.WriteLine("Done");
    }

    public static class FileServices
    {
        public static void DeleteDirectory(string path, bool recursive) => Directory.Delete(path, recursive);
    }
}

namespace RobotStudio.API.Internal
{
    public static class ApiConfiguration
    {
        /// <summary>
        /// The host's data folder; by default the folder of the running program.
        /// </summary>
        public static string DataDirectory { get; set; } = AppDomain.CurrentDomain.BaseDirectory;

        public static void EnsureDirectory(string path, bool create)
        {
            if (create && !Directory.Exists(path))
                Directory.CreateDirectory(path);
        }
    }

    public static class ListExtensions
    {
        public static void AddRange(this IList<string> list, IEnumerable<string> items)
        {
            foreach (var item in items)
                list.Add(item);
        }
    }
}

namespace RobotStudio.API.Internal.ExtensionManagement
{
    public enum PackageComponentType { RPK }

    public class PackageComponent
    {
        public string FullPath { get; set; }

        public string Name { get; set; }

        public PackageComponentType ComponentType { get; set; }
    }

    public class Package
    {
        public IEnumerable<PackageComponent> Components { get; set; }
    }

    /// <summary>
    /// The installed packages: each folder in PackagesDirectory is a package, and every *.rmf
    /// manifest in it is an RPK component.
    /// </summary>
    public class ExtensionManager
    {
        public static ExtensionManager Instance { get; } = new ExtensionManager();

        public string PackagesDirectory { get; set; }

        public IEnumerable<Package> Packages =>
            PackagesDirectory == null || !Directory.Exists(PackagesDirectory)
                ? Enumerable.Empty<Package>()
                : Directory.GetDirectories(PackagesDirectory).Select(dir => new Package
                {
                    Components = Directory.GetFiles(dir, "*.rmf").Select(rmf => new PackageComponent
                    {
                        FullPath = rmf,
                        Name = Path.GetFileNameWithoutExtension(rmf),
                        ComponentType = PackageComponentType.RPK,
                    }).ToList(),
                }).ToList();
    }
}
