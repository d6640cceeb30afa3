using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DRAVEVIO.Robotics.RobotStudio;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;
using RobotStudio.API.Internal.ExtensionManagement;
using RobotStudio.Services.RobApi;
using RobotStudio.Services.Systems.Gandalf;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RobotStudio.Services.Systems.Tests
{
    /// <summary>
    /// Each test gets its own folders: application data (so the unpack folders), installed
    /// packages, RW5 media pool; the custom unpack location is cleared.
    /// </summary>
    public abstract class TestBase
    {
        public const string RobotWareId = "abb.robotics.robotware";

        protected readonly string Tmp = NewDir();
        protected readonly string Packages;
        protected readonly StringWriter Log = new StringWriter();

        protected TestBase()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Tmp, "appdata"));
            Packages = ExtensionManager.Instance.PackagesDirectory = Path.Combine(Tmp, "packages");
            RobInstall.MediaPool = Path.Combine(Tmp, "media");
            Options.SetValue("RobotStudio", "Directories.UnpackPacksToCustomLocation", false);
            RpkInstallDelete.ClearCustomUnpackedPackageLocation();
            Console.SetOut(Log);
        }

        protected static string NewDir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "systests", Guid.NewGuid().ToString("N"))).FullName;

        protected static string Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Runs a test step in a fresh application domain, for its own configuration file and statics.
        /// </summary>
        protected static void InOtherDomain<T>(string configurationFile, Action<T> step) where T : MarshalByRefObject
        {
            var setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = configurationFile };
            var domain = AppDomain.CreateDomain(typeof(T).Name, null, setup);
            try
            {
                step((T)domain.CreateInstanceAndUnwrap(typeof(T).Assembly.FullName, typeof(T).FullName));
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        /// <summary>
        /// The execution state of the system's controller when started: a running one is given back as it is.
        /// </summary>
        protected static async Task<RobControllerExecutionState> StateOfAFreshStart(string systemPath) =>
            await (await RobControllerConnection.Connect((await RobVcFactory.StartVC(systemPath)).SystemId)).Rapid.GetControllerExecutionState();

        protected static string UnpackRoot => RpkInstallDelete.UnpackedRPKLocations.First().FullName;

        /// <summary>
        /// Writes a distribution's manifest, named by its id and version, into dir.
        /// </summary>
        protected static string Manifest(string dir, string id, string name, string version, string content = "") =>
            Write(Path.Combine(dir, $"{id}_{version}.rmf"),
                $"<product id='{id}' name='{name}' version='{version}' versionName='{name} {version}' description='{name} {version}'>{content}</product>");

        /// <summary>
        /// Lays an installed package holding one distribution: manifest, archive and licences.
        /// </summary>
        protected string Packed(string id, string name, string version, string content = "", params string[] licenses)
        {
            var dir = Path.Combine(Packages, $"{name}_{version}");
            var rmf = Manifest(dir, id, name, version, content + $"<package id='{name}.rpk' platforms='Platform32;Controller'/>");
            MakeRpk(Path.Combine(dir, name + ".rpk"), Payloads,
                ("base", $"{name}_{version}/base.txt", "rc"), ("ctrl", $"{name}_{version}/ctrl.txt", "vc"));
            foreach (var license in licenses)
                Write(Path.Combine(dir, license), License("S-" + license));
            return rmf;
        }

        /// <summary>
        /// Lays an RW5 media folder, named by its title and version, in parent; gives the folder.
        /// </summary>
        protected static string Media(string parent, string title, string type, string version, int signature) =>
            Path.GetDirectoryName(Write(Path.Combine(parent, title + "_" + version, "media.xml"),
                $"<Media><Title>{title}</Title><Type>{type}</Type><Version>{version}</Version><Signatures><Signature>{signature}</Signature></Signatures></Media>"));

        protected static string Payloads = "<rpk_manifest><res>{0}</res></rpk_manifest>";

        protected static string License(string serial, string features = "") => $"<license serial='{serial}'>{features}</license>";

        /// <summary>
        /// Writes an archive: a tar with META-INF/MANIFEST.XML (manifest, {0} filled with the
        /// payloads' entries) and a payload .tar.gz per (id, entry name, platform).
        /// </summary>
        protected static void MakeRpk(string path, string manifest, params (string id, string entry, string platform)[] payloads)
        {
            var entries = payloads.Select(p => $"<payload id='{p.id}'><platforms><platform>{p.platform}</platform></platforms></payload>");
            using (var tar = new TarOutputStream(File.Create(path), Encoding.UTF8))
            {
                AddEntry(tar, "META-INF/MANIFEST.XML", Encoding.UTF8.GetBytes(string.Format(manifest, string.Concat(entries))));
                foreach (var p in payloads)
                {
                    var gz = new MemoryStream();
                    using (var gzip = new GZipOutputStream(gz))
                    using (var inner = new TarOutputStream(gzip, Encoding.UTF8))
                        AddEntry(inner, p.entry, Encoding.UTF8.GetBytes(p.id));
                    AddEntry(tar, p.id + ".tar.gz", gz.ToArray());
                }
            }
        }

        private static void AddEntry(TarOutputStream tar, string name, byte[] data)
        {
            var entry = TarEntry.CreateTarEntry(name);
            entry.Size = data.Length;
            tar.PutNextEntry(entry);
            tar.Write(data, 0, data.Length);
            tar.CloseEntry();
        }

        protected static async Task<RpkInfo> Find(string id, string version) => (await RpkStore.GetAllAsync(id, version)).Single();
    }
}
