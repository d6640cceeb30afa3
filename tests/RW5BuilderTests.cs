/*
 * Checks system creation for the older RobotWare 5 generation, where media are folders created
 * with Media, mostly in RobInstall.MediaPool, and a system lists its media and keys in system.xml.
 * Tests build from templates or from a backup and compare the media and keys written. They also
 * cover the failures when the RobotWare or an add-on media cannot be found.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using RobotStudio.Services.RobApi;
using RobotStudio.Services.Systems.SystemBuilder;
using RobotStudio.Services.Systems.TemplateSystems;
using Xunit;
using Templates = RobotStudio.Services.Systems.TemplateSystems.TemplateSystems;

namespace RobotStudio.Services.Systems.Tests
{
    public class RW5BuilderTests : TestBase
    {
        private static string[] UsedMedia(string systemDir) =>
            XDocument.Load(systemDir + "/system.xml").Descendants("Media").Select(m => m.Attribute("name").Value + " " + m.Attribute("version").Value).ToArray();

        /// <summary>
        /// A key without a driveModule attribute adds nothing, since concatenating a null string
        /// gives the key alone. So 10; stays "10;", while the same key with driveModule 1 gives
        /// "10;1".
        /// </summary>
        private static string[] Keys(string systemDir) =>
            XDocument.Load(systemDir + "/system.xml").Descendants("Key").Select(k => k.Value + (string)k.Attribute("driveModule")).ToArray();

        [Fact]
        public async Task CreateSystemFromTemplate_UsesTheGivenOrNewestFittingRobotWare()
        {
            // GetAllMedias runs before the other media are created, so Single finds only 5.15.
            var rw515 = new RobotWareInfo(RobInstall.GetAllMedias(Path.GetDirectoryName(Media(RobInstall.MediaPool, "RW", "RobotWare", "5.15", 10))).Single());
            Media(RobInstall.MediaPool, "RW", "RobotWare", "5.16", 10);
            var paintWare = Media(RobInstall.MediaPool, "PW", "RobotWare", "5.20", 20);
            // Templates offered when no RobotWare is given, keyed by caption.
            var templates = Templates.GetCompatibleTemplates(null).Single().Systems.ToDictionary(t => t.Caption);
            string created = null;

            // The progress callback gets the new system's path as a string here, not a system
            // object.
            await SystemBuilderFactory.GetSystemBuilder(rw515).CreateSystemFromTemplateAsync(templates["Handling system"], Tmp + "/A", rw515, p => created = (string)p);
            // Without a RobotWare, Basic system gets 5.16, the newer RW media, not the 5.20 PW
            // media. Paint system then uses the PW media, and its keys start with that media's
            // number, 20.
            await new SystemBuilderRW5().CreateSystemFromTemplateAsync(templates["Basic system"], Tmp + "/B", null, null);
            await new SystemBuilderRW5().CreateSystemFromTemplateAsync(templates["Paint system"], Tmp + "/C", null, null);

            Assert.Equal(Tmp + "/A", created);
            Assert.Equal(new[] { "RobotWare 5.15.0.0" }, UsedMedia(Tmp + "/A"));
            Assert.Equal(new[] { "10;", "10;1" }, Keys(Tmp + "/A"));
            Assert.Equal(new[] { "RobotWare 5.16.0.0" }, UsedMedia(Tmp + "/B"));
            Assert.Equal(new[] { "20;Paint", "20;1" }, Keys(Tmp + "/C"));
            // Building into an existing folder throws.
            await Assert.ThrowsAsync<ArgumentException>(() => new SystemBuilderRW5().CreateSystemFromTemplateAsync(templates["Basic system"], Tmp + "/A", null, null));
            // Once the PW media is deleted, Paint system has no RobotWare to build on.
            Directory.Delete(paintWare, true);
            await Assert.ThrowsAsync<RobotWareMissingException>(() => new SystemBuilderRW5().CreateSystemFromTemplateAsync(templates["Paint system"], Tmp + "/D", null, null));
        }

        /// <summary>
        /// The backup keys name ArcWare and SpotWare. ArcWare is in the pool twice, as 1.0 and as
        /// the 1.1 folder created as arcware, while SpotWare exists only in the controller folder.
        /// </summary>
        [Fact]
        public async Task CreateSystemFromBackup_FindsOrDownloadsTheAddOnMedia()
        {
            var rw = new RobotWareInfo(RobInstall.GetAllMedias(Path.GetDirectoryName(Media(RobInstall.MediaPool, "RW", "RobotWare", "5.15", 10))).Single());
            Media(RobInstall.MediaPool, "ArcWare", "Option", "1.0", 0);
            var arcWare = Media(RobInstall.MediaPool, "arcware", "Option", "1.1", 0);
            Media(Tmp + "/controller", "SpotWare", "Option", "2.0", 0);
            var backup = Tmp + "/backup";
            Write(backup + "/system.xml", "<System><Keys><Key>10;</Key><Key>1001;ArcWare</Key><Key>1002;SpotWare</Key><Key>5;Other</Key></Keys></System>");
            var spec = new SystemFromBackupSpecificationRW5 { SystemPath = Tmp + "/A", BackupPath = backup, RobotWareInfo = rw, AdditionalMediaPath = Tmp + "/downloads", RestoreBackup = true };

            await new SystemBuilderRW5().CreateSystemFromBackupAsync(spec, await RobControllerConnection.Connect(Tmp + "/controller"));

            var media = XDocument.Load(Tmp + "/A/system.xml").Descendants("Media").Select(m => (string)m.Attribute("path"));
            // The 1.1 folder is chosen despite the different letter case, and SpotWare is copied
            // from the controller into AdditionalMediaPath. The key 5;Other adds no media.
            Assert.Equal(new[] { rw.Path, arcWare, Tmp + "/downloads/SpotWare_2.0" }, media);
            Assert.True(File.Exists(Tmp + "/downloads/SpotWare_2.0/media.xml"));
            Assert.Equal(Keys(backup), Keys(Tmp + "/A"));
            Assert.True(File.Exists(Tmp + "/A/RESTORE/system.xml"));

            // Without a controller, SpotWare is now found in the downloads folder, so the media
            // match system A.
            spec.SystemPath = Tmp + "/B";
            await new SystemBuilderRW5().CreateSystemFromBackupAsync(spec);
            Assert.Equal(UsedMedia(Tmp + "/A"), UsedMedia(Tmp + "/B"));
            // With the downloads deleted and no controller, the build fails and names the missing
            // media.
            Directory.Delete(Tmp + "/downloads", true);
            spec.SystemPath = Tmp + "/C";
            var missing = await Assert.ThrowsAsync<MissingMediaException>(() => new SystemBuilderRW5().CreateSystemFromBackupAsync(spec));
            Assert.Equal("SpotWare", missing.MediaName);
            // The virtual controller started from system A does not supply SpotWare either.
            var virtualController = await RobControllerConnection.Connect((await RobVcFactory.StartVC(Tmp + "/A")).SystemId);
            await Assert.ThrowsAsync<MissingMediaException>(() => SystemBuilderRW5.CreateSystemFromBackup(Tmp + "/D", backup, rw.Path, Tmp + "/downloads", virtualController));

            // Copying keeps the keys.
            await new SystemBuilderRW5().CopySystemAsync(Tmp + "/A", Tmp + "/Copy");
            Assert.Equal(Keys(Tmp + "/A"), Keys(Tmp + "/Copy"));
        }
    }
}
