/*
 * Checks how SystemHelper reads a system folder and a backup, how it restores a backup into a
 * controller, and how it tells whether a virtual controller lies inside the active solution
 * folder. It also checks how SystemBuilderFactory picks a builder. Test systems are bare
 * system.xml files built by SystemXml and System, and RobotWare descriptions come from Gandalf, so
 * each case differs from the next in one part only.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using DRAVEVIO.Robotics.RobotStudio;
using RobotStudio.Services.RobApi;
using RobotStudio.Services.Systems.Gandalf;
using RobotStudio.Services.Systems.SystemBuilder;
using RobotStudio.Services.Systems.TemplateSystems;
using Xunit;

namespace RobotStudio.Services.Systems.Tests
{
    public class SystemHelperTests : TestBase
    {
        /// <summary>
        /// Writes the content inside a System root at Tmp/name/system.xml and returns that folder.
        /// </summary>
        private string SystemXml(string name, string content) => Path.GetDirectoryName(Write(Path.Combine(Tmp, name, "system.xml"), $"<System>{content}</System>"));

        /// <summary>
        /// Tool is listed before RobotWare, so a reader that took the first media would report /t
        /// instead of /rw.
        /// </summary>
        private string System(string name, string robotWareVersion) =>
            SystemXml(name, $"<SystemName>{name}</SystemName><UsedMedia><Media name='Tool' version='1.0' path='/t'/>" +
                $"<Media name='RobotWare' version='{robotWareVersion}' path='/rw'/></UsedMedia>");

        /// <summary>
        /// Version(major, minor, build) has no revision, and RobMediaVersion keeps it as 0.
        /// </summary>
        private static RobotWareInfo Gandalf(int major, int minor, int build) => new RobotWareInfo(new RpkInfo { Version = new RobMediaVersion(new Version(major, minor, build)) });

        [Fact]
        public void GetSystemInfo_ReadsNameAndRobotWare_OrGivesNull()
        {
            // Equality holds even though both versions are built without a revision, since each
            // stores it as 0.
            var info = SystemHelper.GetSystemInfo(System("Cell1", "7.10.1"));

            Assert.Equal(("Cell1", new RobMediaVersion(new Version(7, 10, 1)), "/rw"), (info.SystemName, info.RobotWareVersion, info.RobotWarePath));
            // Null comes back for a folder without system.xml, for a file without SystemName, and
            // for one without a RobotWare media.
            Assert.Null(SystemHelper.GetSystemInfo(Tmp));
            Assert.Null(SystemHelper.GetSystemInfo(SystemXml("NoName", "<UsedMedia><Media name='RobotWare' version='7.1' path='/rw'/></UsedMedia>")));
            Assert.Null(SystemHelper.GetSystemInfo(SystemXml("NoRobotWare", "<SystemName>N</SystemName><UsedMedia/>")));
        }

        [Fact]
        public void BackupCompatibility_NeedsTheSameMajorAndMinorVersion()
        {
            // A system.xml alone is not a backup. GetBackupInfo gives null and no RobotWare is
            // compatible until BACKINFO/version.xml exists, even as an empty element.
            var backup = System("Backup", "7.10.1");
            Assert.Null(SystemHelper.GetBackupInfo(backup));
            Assert.False(SystemHelper.CheckBackupCompatibility(backup, Gandalf(7, 10, 1)));
            Write(backup + "/BACKINFO/version.xml", "<Version/>");

            Assert.Equal("Backup", SystemHelper.GetBackupInfo(backup).SystemName);
            // Only major and minor count: 7.10.3 suits a 7.10.1 backup, 7.2.1 does not, and a null
            // RobotWare never does.
            Assert.True(SystemHelper.CheckBackupCompatibility(backup, Gandalf(7, 10, 3)));
            Assert.False(SystemHelper.CheckBackupCompatibility(backup, Gandalf(7, 2, 1)));
            Assert.False(SystemHelper.CheckBackupCompatibility(backup, null));
        }

        [Fact]
        public async Task RestoreBackup_RestoresIntoAStoppedControllerAndReleasesIt()
        {
            var system = System("Cell1", "7.10.1");
            Write(Tmp + "/backup/RAPID/main.mod", "MODULE main");

            // The backup lands in RESTORE under the system, and the controller runs again after a
            // fresh start.
            await SystemHelper.RestoreBackup(system, Tmp + "/backup");

            Assert.True(File.Exists(system + "/RESTORE/RAPID/main.mod"));
            Assert.Equal(RobControllerExecutionState.Running, await StateOfAFreshStart(system));
            // A missing backup folder throws, and the controller must still start running
            // afterward, so the failure does not leave it stopped.
            await Assert.ThrowsAsync<DirectoryNotFoundException>(() => SystemHelper.RestoreBackup(system, Tmp + "/none"));
            Assert.Equal(RobControllerExecutionState.Running, await StateOfAFreshStart(system));
        }

        [Fact]
        public async Task IsSolutionVc_NeedsAVirtualControllerInTheSolutionFolder()
        {
            var system = System("Cell1", "7.10.1");
            var vc = await RobControllerConnection.Connect((await RobVcFactory.StartVC(system)).SystemId);

            // An upper-cased folder still matches, so the comparison ignores case. A connection
            // made from the system path rather than the virtual controller's id gives false, as do
            // a null connection and a folder the system is not in.
            Solution.ActiveSolutionFolder = Tmp.ToUpperInvariant();
            Assert.True(vc.IsSolutionVc());
            Assert.False((await RobControllerConnection.Connect(system)).IsSolutionVc());
            Assert.False(((RobControllerConnection)null).IsSolutionVc());
            Solution.ActiveSolutionFolder = Tmp + "/other";
            Assert.False(vc.IsSolutionVc());
        }

        [Fact]
        public void SystemBuilderFactory_ChoosesTheGeneration()
        {
            // RobotWare 7.0 gets the Gandalf builder and no RobotWare gets the RW5 one. For an
            // existing system its RobotWare version decides, with 6.0 already Gandalf and 5.61
            // RW5, and a folder without system.xml gives null.
            Assert.IsType<SystemBuilderGandalf>(SystemBuilderFactory.GetSystemBuilder(Gandalf(7, 0, 0)));
            Assert.IsType<SystemBuilderRW5>(SystemBuilderFactory.GetSystemBuilder(null));
            Assert.IsType<SystemBuilderGandalf>(SystemBuilderFactory.GetSystemBuilderForTemplate(new TemplateSystemGandalf()));
            Assert.IsType<SystemBuilderRW5>(SystemBuilderFactory.GetSystemBuilderForTemplate(new TemplateSystemRW5()));
            Assert.IsType<SystemBuilderGandalf>(SystemBuilderFactory.GetSystemBuilderForSystem(System("Six", "6.0")));
            Assert.IsType<SystemBuilderRW5>(SystemBuilderFactory.GetSystemBuilderForSystem(System("Five", "5.61")));
            Assert.Null(SystemBuilderFactory.GetSystemBuilderForSystem(Tmp));
        }
    }
}
