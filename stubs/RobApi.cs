// Stand-ins for the controllers and the RW5 system install tool, as the host application's
// controller API offers them. Systems are folders with a system.xml; a media folder holds a
// media.xml (<Media> with Title, Type, Version and Signatures/Signature); a key is the text
// "signature;programName". Virtual controllers run in this process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace RobotStudio.Services.RobApi
{
    public class RobInstallMedia
    {
        public string Path { get; internal set; }

        public string Type { get; internal set; }

        public string Title { get; internal set; }

        public RobMediaVersion Version { get; internal set; }

        public int[] Signatures { get; internal set; }
    }

    public class KeyStringInfo
    {
        public long SignatureNo { get; internal set; }

        /// <summary>
        /// Empty for a key of no program.
        /// </summary>
        public string ProgramName { get; internal set; }
    }

    public enum RobInstallKeyType { Virtual }

    /// <summary>
    /// Stand-in for the RW5 system install tool.
    /// </summary>
    public static class RobInstall
    {
        /// <summary>
        /// The folder of the installed media.
        /// </summary>
        public static string MediaPool { get; set; }

        public static IEnumerable<RobInstallMedia> GetAllMedias() => GetAllMedias(MediaPool);

        public static IEnumerable<RobInstallMedia> GetAllMedias(string dir)
        {
            if (dir == null || !Directory.Exists(dir))
                return Enumerable.Empty<RobInstallMedia>();
            return Directory.GetDirectories(dir).Where(d => File.Exists(Path.Combine(d, "media.xml"))).Select(ReadMedia).ToList();
        }

        private static RobInstallMedia ReadMedia(string dir)
        {
            var root = XDocument.Load(Path.Combine(dir, "media.xml")).Root;
            RobMediaVersion.TryParse((string)root.Element("Version"), out var version);
            return new RobInstallMedia
            {
                Path = dir,
                Title = (string)root.Element("Title"),
                Type = (string)root.Element("Type"),
                Version = version,
                Signatures = root.Element("Signatures")?.Elements("Signature").Select(s => (int)s).ToArray() ?? new int[0],
            };
        }

        public static Task<KeyStringInfo> GetKeystringInfo(string key)
        {
            var parts = key.Split(';');
            return Task.FromResult(new KeyStringInfo { SignatureNo = long.Parse(parts[0]), ProgramName = parts.Length > 1 ? parts[1] : "" });
        }

        public static async Task<IEnumerable<KeyStringInfo>> GetKeystringInfos(IEnumerable<string> keys)
        {
            var infos = new List<KeyStringInfo>();
            foreach (var key in keys)
                infos.Add(await GetKeystringInfo(key));
            return infos;
        }

        /// <summary>
        /// Writes a virtual key for the RobotWare media and gives the key file's path.
        /// </summary>
        public static Task<string> GenerateVirtualKey(string robotWarePath, bool isPaint, RobInstallKeyType keyType)
        {
            var media = ReadMedia(robotWarePath);
            var keyPath = Path.GetTempFileName();
            File.WriteAllText(keyPath, $"{media.Signatures.FirstOrDefault()};{(isPaint ? "Paint" : "")}");
            return Task.FromResult(keyPath);
        }

        public static Task CreateSystem(string systemPath, string keyPath, string robotWarePath)
        {
            WriteSystem(systemPath, robotWarePath, new string[0], new[] { File.ReadAllText(keyPath) });
            return Task.CompletedTask;
        }

        public static Task CreateSystemFromBackup(string systemPath, string backupDir, string robotWarePath, string[] options)
        {
            var keys = XDocument.Load(Path.Combine(backupDir, "system.xml")).Descendants("Key").Select(k => k.Value);
            WriteSystem(systemPath, robotWarePath, options, keys);
            return Task.CompletedTask;
        }

        private static void WriteSystem(string systemPath, string robotWarePath, string[] options, IEnumerable<string> keys)
        {
            Directory.CreateDirectory(systemPath);
            var robotWare = ReadMedia(robotWarePath);
            new XDocument(new XElement("System",
                new XElement("SystemName", Path.GetFileName(systemPath)),
                new XElement("UsedMedia",
                    new[] { MediaElement("RobotWare", robotWare) }.Concat(options.Select(o => MediaElement(null, ReadMedia(o))))),
                new XElement("Keys", keys.Select(k => new XElement("Key", k)))))
                .Save(Path.Combine(systemPath, "system.xml"));
        }

        private static XElement MediaElement(string name, RobInstallMedia media) =>
            new XElement("Media", new XAttribute("name", name ?? media.Title), new XAttribute("version", media.Version), new XAttribute("path", media.Path));

        public static Task AddDriveModule(string systemPath, string key, int driveModule)
        {
            var systemXml = Path.Combine(systemPath, "system.xml");
            var doc = XDocument.Load(systemXml);
            doc.Root.Element("Keys").Add(new XElement("Key", new XAttribute("driveModule", driveModule), key));
            doc.Save(systemXml);
            return Task.CompletedTask;
        }

        public static Task CopySystem(string systemPath, string newSystemPath)
        {
            return Task.Run(() => CopyDirectory(systemPath, newSystemPath));
        }

        public static string MakeValidSystemName(string text) => Regex.Replace(text, "[^A-Za-z0-9_-]", "_");

        internal static void CopyDirectory(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
            foreach (var dir in Directory.GetDirectories(from))
                CopyDirectory(dir, Path.Combine(to, Path.GetFileName(dir)));
        }
    }

    public enum VCStartType { Normal, Online }

    public enum RobCtrlType { VirtualController, RealController }

    public enum RobControllerExecutionState { Running, Stopped }

    public enum RobStopMode { CycleKeepPP }

    public enum RobMastershipPolicy { Request, RequestWithSWAP }

    public enum RobMastershipResource { Execution }

    public class RobCredentials
    {
        public static RobCredentials DefaultLocal { get; } = new RobCredentials();
    }

    public class VirtualController
    {
        public string SystemId { get; internal set; }

        public string SystemPath { get; internal set; }

        internal RobControllerExecutionState ExecutionState { get; set; }
    }

    /// <summary>
    /// Stand-in for the virtual controller host: a started system runs until it is stopped.
    /// </summary>
    public static class RobVcFactory
    {
        private static readonly Dictionary<string, VirtualController> Running = new Dictionary<string, VirtualController>();

        public static Task<VirtualController> StartVC(string systemPath, VCStartType startType = VCStartType.Normal)
        {
            if (!Directory.Exists(systemPath))
                throw new DirectoryNotFoundException(systemPath);
            lock (Running)
            {
                var vc = Running.Values.FirstOrDefault(v => string.Equals(v.SystemPath, systemPath, StringComparison.OrdinalIgnoreCase));
                if (vc == null)
                {
                    vc = new VirtualController { SystemId = Guid.NewGuid().ToString(), SystemPath = systemPath };
                    Running.Add(vc.SystemId, vc);
                }
                return Task.FromResult(vc);
            }
        }

        public static Task StopVC(string systemId, bool force)
        {
            lock (Running)
                Running.Remove(systemId);
            return Task.CompletedTask;
        }

        internal static VirtualController Find(string systemId)
        {
            lock (Running)
                return Running.TryGetValue(systemId, out var vc) ? vc : null;
        }
    }

    public class RobControllerInfo
    {
        public RobCtrlType Type { get; internal set; }

        public string VCSystemPath { get; internal set; }
    }

    public class RobStorageDevice
    {
        public string DeviceName { get; internal set; }
    }

    public class RobFileItem
    {
        public string Name { get; internal set; }
    }

    public class RobMastership
    {
        public RobMastershipPolicy Policy { get; set; }

        public Task ExecuteWithResourceAsync(RobMastershipResource resource, Func<Task> action) => action();
    }

    public class RobRapid
    {
        private readonly VirtualController _vc;

        internal RobRapid(VirtualController vc)
        {
            _vc = vc;
        }

        public Task<RobControllerExecutionState> GetControllerExecutionState() =>
            Task.FromResult(_vc?.ExecutionState ?? RobControllerExecutionState.Stopped);

        public Task StopExecution(RobStopMode mode)
        {
            if (_vc != null)
                _vc.ExecutionState = RobControllerExecutionState.Stopped;
            return Task.CompletedTask;
        }
    }

    public class RobServices
    {
        private readonly string _systemPath;

        internal RobServices(string systemPath)
        {
            _systemPath = systemPath;
        }

        /// <summary>
        /// Restores a backup into the system: its files land under RESTORE.
        /// </summary>
        public Task RestoreAsync(string backupPath) => Task.Run(() => RobInstall.CopyDirectory(backupPath, Path.Combine(_systemPath, "RESTORE")));
    }

    public class RobFileTransfer
    {
        public Task<RobFileItem[]> ListDirectory(string path) =>
            Task.FromResult(Directory.GetFileSystemEntries(path).Select(e => new RobFileItem { Name = Path.GetFileName(e) }).ToArray());

        public Task GetDirectory(string remotePath, string localPath) => Task.Run(() => RobInstall.CopyDirectory(remotePath, localPath));
    }

    /// <summary>
    /// A connection to a started virtual controller, or to a real controller whose one storage
    /// device is the folder named by its id.
    /// </summary>
    public class RobControllerConnection
    {
        private readonly string _folder;

        private RobControllerConnection(RobControllerInfo info, string folder, VirtualController vc)
        {
            ControllerInfo = info;
            _folder = folder;
            Rapid = new RobRapid(vc);
        }

        public RobControllerInfo ControllerInfo { get; }

        public RobMastership Mastership { get; } = new RobMastership();

        public RobRapid Rapid { get; }

        public RobFileTransfer FileTransfer { get; } = new RobFileTransfer();

        public static Task<RobControllerConnection> Connect(string id)
        {
            var vc = RobVcFactory.Find(id);
            if (vc != null)
                return Task.FromResult(new RobControllerConnection(
                    new RobControllerInfo { Type = RobCtrlType.VirtualController, VCSystemPath = vc.SystemPath }, vc.SystemPath, vc));
            if (Directory.Exists(id))
                return Task.FromResult(new RobControllerConnection(new RobControllerInfo { Type = RobCtrlType.RealController }, id, null));
            throw new ArgumentException("No controller " + id);
        }

        public Task Login(RobCredentials credentials) => Task.CompletedTask;

        public RobServices GetRobServices() => new RobServices(_folder);

        public Task<RobStorageDevice[]> GetStorageDevices() =>
            Task.FromResult(new[] { new RobStorageDevice { DeviceName = _folder.TrimEnd('/') + "/" } });

        public Task DisposeAsync() => Task.CompletedTask;
    }
}
