/*
 * Checks system creation for the newer RobotWare generation: building from a template, refusing an
 * unknown RobotWare, feature selection under requires and excludes rules, and building, restoring
 * and copying a system from a backup. The constructor installs UiContext, so the builder runs with
 * a synchronization context on the test thread. Each test packs RobotWare and products with the
 * base class's helpers before calling the builder. Results are read back from the created folder's
 * system.xml, from SystemHelper and from the shared Log text.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using DRAVEVIO.Robotics.RIM;
using RobotStudio.Services.RobApi;
using RobotStudio.Services.Systems.Gandalf;
using RobotStudio.Services.Systems.SystemBuilder;
using Xunit;
using Templates = RobotStudio.Services.Systems.TemplateSystems.TemplateSystems;

namespace RobotStudio.Services.Systems.Tests
{
    public class GandalfBuilderTests : TestBase
    {
        /// <summary>
        /// Rules for the feature tests: B needs A, C cannot stand with A, D needs E (which no rule
        /// defines), and L has no rule but is limited by the license in the selection test.
        /// </summary>
        private const string Rules = "<feature id='A'/><feature id='B' requires='A'/><feature id='C' excludes='A'/><feature id='D' requires='E'/><feature id='L'/>";

        /// <summary>
        /// The builder reports progress to the caller's context, as a UI thread has one.
        /// </summary>
        private class UiContext : SynchronizationContext
        {
            /// <summary>
            /// Runs the callback through the base class's queue, but first installs this context on
            /// the thread that runs it. That way anything the callback posts or awaits comes back
            /// to a UiContext rather than to no context.
            /// </summary>
            public override void Post(SendOrPostCallback callback, object state) =>
                base.Post(_ => { SetSynchronizationContext(this); callback(state); }, null);
        }

        /// <summary>
        /// xUnit builds a new instance for every test, so each test starts with its own UiContext
        /// on the current thread.
        /// </summary>
        public GandalfBuilderTests()
        {
            SynchronizationContext.SetSynchronizationContext(new UiContext());
        }

        private static Feature[] F(params string[] ids) => ids.Select(id => new Feature(id, 1)).ToArray();

        /// <summary>
        /// Keeps document order, so assertions on the result also check the order in which features
        /// were written.
        /// </summary>
        private static string[] Features(string systemDir) =>
            XDocument.Load(systemDir + "/system.xml").Descendants("Feature").Select(f => (string)f.Attribute("id")).ToArray();

        /// <summary>
        /// Two RobotWare versions are packed, each with a virtual license, and the first build asks
        /// for 7.10.0 explicitly. The callback receives the new ControllerSystem, and the log must
        /// show that both the RobotWare and the products were unpacked.
        /// </summary>
        [Fact]
        public async Task CreateSystemFromTemplate_BuildsTheSystemWithTheGivenOrNewestRobotWare()
        {
            Packed(RobotWareId, "RobotWare", "7.2.0", "", "virtual." + RobotWareId + ".rlf");
            Packed(RobotWareId, "RobotWare", "7.10.0", "", "virtual." + RobotWareId + ".rlf");
            var rw = new RobotWareInfo(await Find(RobotWareId, "7.10.0"));
            var template = Templates.GetCompatibleTemplates(rw).Single().Systems.Single();
            ControllerSystem seen = null;

            // The path is given with backslashes and later read with forward slashes, so both must
            // name the same folder.
            await SystemBuilderFactory.GetSystemBuilder(rw).CreateSystemFromTemplateAsync(template, Tmp + "\\Cell1", rw, s => seen = (ControllerSystem)s);

            Assert.Equal(new[] { "RobotWare Base", "English", "Motion R1000" }, seen.SelectedSettings.Features.Select(f => f.FeatureId));
            Assert.Equal("S-virtual." + RobotWareId + ".rlf", seen.GetLicenses().Single().SerialNumber);
            Assert.Contains("Unpacking RobotWare 7.10.0", Log.ToString());
            Assert.Contains("Unpacking products", Log.ToString());
            var info = SystemHelper.GetSystemInfo(Tmp + "/Cell1");
            Assert.Equal(("Cell1", 10), (info.SystemName, info.RobotWareVersion.Minor));
            Assert.True(File.Exists(info.RobotWarePath + "/base.txt"));
            Assert.Equal(new[] { "RobotWare Base", "English", "Motion R1000" }, Features(Tmp + "/Cell1"));

            // With no RobotWare given, the build must end on the same unpacked 7.10 folder, so the
            // newest is taken and its unpacked copy is reused; the trailing separator is accepted.
            await new SystemBuilderGandalf().CreateSystemFromTemplateAsync(template, Tmp + "\\Cell2\\", null, null);
            Assert.Equal(info.RobotWarePath, SystemHelper.GetSystemInfo(Tmp + "/Cell2").RobotWarePath);
            // Building into an existing system folder throws.
            await Assert.ThrowsAsync<ArgumentException>(() => new SystemBuilderGandalf().CreateSystemFromTemplateAsync(template, Tmp + "\\Cell1", null, null));
        }

        /// <summary>
        /// 7.11 is not installed and no nearest version is used instead. The builder logs an error,
        /// returns without throwing and leaves no folder behind.
        /// </summary>
        [Fact]
        public async Task CreateSystem_LogsAnUnknownRobotWareAndCreatesNothing()
        {
            Packed(RobotWareId, "RobotWare", "7.10.0", "", "virtual." + RobotWareId + ".rlf");

            await new SystemBuilderGandalf().CreateSystemAsync(F("A"), Tmp + "\\Cell", new RobMediaVersion(7, 11), null);

            Assert.Contains("Error: No RobotWare of the requested version is installed.", Log.ToString());
            Assert.False(Directory.Exists(Tmp + "/Cell"));
        }

        /// <summary>
        /// B is listed before A but needs it, so selection runs in rounds: the first round inserts
        /// A while B waits, and the second inserts B, giving A, B.
        /// </summary>
        [Fact]
        public async Task SelectFeatures_InsertsInRoundsAndNamesTheFeatureItRefuses()
        {
            var dir = Path.GetDirectoryName(Packed(RobotWareId, "RobotWare", "7.10.0", Rules));
            Write(dir + "/virtual." + RobotWareId + ".rlf", License("V", "<feature id='L' count='1'/>"));
            var system = new ControllerSystem("S", "");

            SystemBuilderGandalf.PrepareSystem(system, F("B", "A"), await Find(RobotWareId, null));

            Assert.Equal(new[] { "A", "B" }, system.SelectedSettings.Features.Select(f => f.FeatureId));
            // C excludes the already selected A. SetFeature reports this as a conflict status,
            // while SelectFeatures throws with the feature's id in the message.
            Assert.Equal(SelectionStatus.Conflict, SystemBuilderGandalf.GetSettingsManager(system).SetFeature(new Feature("C", 1)).Status);
            Assert.Contains("Feaure C is conflict", Assert.Throws<Exception>(() => SystemBuilderGandalf.SelectFeatures(system, F("C"))).Message);
            // The license allows L once, so asking for it twice fails. D fails because its
            // requirement E is never offered.
            Assert.Contains("Feaure L can not be selected more times", Assert.Throws<Exception>(() => SystemBuilderGandalf.SelectFeatures(system, F("L", "L"))).Message);
            Assert.Contains("Feaure D is requiring more features", Assert.Throws<Exception>(() => SystemBuilderGandalf.SelectFeatures(system, F("D"))).Message);
        }

        /// <summary>
        /// The backup's controller.rsf names both products with their settings, and
        /// BACKINFO/license holds a license. The product list is resolved from that same backup
        /// before the build.
        /// </summary>
        [Fact]
        public async Task CreateSystemFromBackup_TakesProductsLicencesAndOptionsFromTheBackup()
        {
            Packed(RobotWareId, "RobotWare", "7.10.0", Rules);
            Packed("tool", "Tool", "7.10.0", "<feature id='T' requires='A'/>");
            var backup = Tmp + "/backup";
            Write(backup + "/BACKINFO/controller.rsf", $"<Controller><Product id='{RobotWareId}'><Setting id='A' robot='1'/></Product>" +
                "<Product id='tool'><Setting id='T' robot='2'/></Product></Controller>");
            Write(backup + "/BACKINFO/license/l.rlf", License("from backup"));
            var spec = new SystemFromBackupSpecificationGandalf
            {
                SystemPath = Tmp + "/Restored",
                BackupPath = backup,
                RestoreBackup = true,
                Products = await RpkDependencyResolver.ResolveProductDistributionsAsync(backup, await Find(RobotWareId, null)),
            };
            Assert.True(SystemBuilderGandalf.IsGandalfBackup(backup));
            // Tmp has no BACKINFO/controller.rsf, so it is not taken as such a backup.
            Assert.False(SystemBuilderGandalf.IsGandalfBackup(Tmp));

            await new SystemBuilderGandalf().CreateSystemFromBackupAsync(spec);

            var system = XDocument.Load(Tmp + "/Restored/system.xml");
            // Media follow the product order and each path must exist, so every distribution has
            // been unpacked. T requires A, and both come from the backup in that order.
            Assert.Equal(new[] { "RobotWare", "Tool" }, system.Descendants("Media").Select(m => (string)m.Attribute("name")));
            Assert.True(system.Descendants("Media").All(m => Directory.Exists((string)m.Attribute("path"))));
            Assert.Equal(new[] { "A", "T" }, Features(Tmp + "/Restored"));
            Assert.Equal("from backup", (string)system.Descendants("License").Single().Attribute("serial"));
            // With RestoreBackup set, the backup is copied into RESTORE inside the new system.
            Assert.True(File.Exists(Tmp + "/Restored/RESTORE/BACKINFO/controller.rsf"));

            // Same spec, new folder, no restore. The media paths must match the first system's, so
            // unpacked distributions are shared, and the controller must run after a fresh start
            // with no RESTORE folder present.
            spec.SystemPath = Tmp + "/Again";
            spec.RestoreBackup = false;
            await new SystemBuilderGandalf().CreateSystemFromBackupAsync(spec, null);
            Assert.Equal(system.Descendants("Media").Select(m => (string)m.Attribute("path")),
                XDocument.Load(Tmp + "/Again/system.xml").Descendants("Media").Select(m => (string)m.Attribute("path")));
            Assert.Equal(RobControllerExecutionState.Running, await StateOfAFreshStart(Tmp + "/Again"));
            Assert.False(Directory.Exists(Tmp + "/Again/RESTORE"));

            // Copying keeps the system.xml text identical.
            await new SystemBuilderGandalf().CopySystemAsync(Tmp + "/Again", Tmp + "/Copy");
            Assert.Equal(File.ReadAllText(Tmp + "/Again/system.xml"), File.ReadAllText(Tmp + "/Copy/system.xml"));
        }
    }
}
