/*
 * Checks how installed package distributions are listed, looked up and matched. It covers the
 * store's merge of packed and unpacked copies, the RobotWare manager's ordering, the on-disk
 * manifest cache, the feature finder, the dependency resolver and the search for a virtual
 * license. Each test first lays out packages with the base class's Packed, Manifest and Write,
 * then calls the static services and checks both their results and the text gathered in Log.
 * Several tests depend on the order of their steps, since they change files on disk between calls
 * and expect the next call to notice.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using DRAVEVIOInternal.GUISupport;
using RobotStudio.Services.RobApi;
using RobotStudio.Services.Systems.Gandalf;
using Xunit;

namespace RobotStudio.Services.Systems.Tests
{
    public class DistributionTests : TestBase
    {
        private static RobMediaVersion V(string text) => RobMediaVersion.TryParse(text, out var v) ? v : null;

        /// <summary>
        /// Two packed tool versions plus an unpacked copy of 1.0.0 must give two entries, not
        /// three. The unpacked manifest joins the packed 1.0.0 entry, which then reports both
        /// flags, while 2.0.0 stays packed only.
        /// </summary>
        [Fact]
        public async Task Store_ListsPackedAndUnpackedOnce_AndLogsUnreadableVersions()
        {
            Packed("tool", "Tool", "1.0.0");
            Packed("tool", "Tool", "2.0.0");
            Manifest(Path.Combine(UnpackRoot, "Tool_1.0"), "tool", "Tool", "1.0.0");
            Packed("broken", "Broken", "x1");

            // The id filter keeps the broken package out, which is why the count is 2.
            var all = (await RpkStore.GetAllAsync("tool")).ToList();

            Assert.Equal(2, all.Count);
            var both = all.Single(r => r.Version == V("1.0.0"));
            Assert.True(both.IsUnpacked && both.IsPackageComponentAvailable);
            Assert.False(all.Single(r => r.Version == V("2.0.0")).IsUnpacked);
            // The package whose version is unreadable is still listed, exactly once, with a null
            // Version, and its id appears in the log.
            Assert.Null((await RpkStore.GetAllAsync("broken")).Single().Version);
            Assert.Contains("broken", Log.ToString());
        }

        /// <summary>
        /// With nothing installed, asking for the latest gives null rather than an exception.
        /// </summary>
        [Fact]
        public async Task RobotWareManager_SortsAndPicksVersions()
        {
            Assert.Null(await GandalfRobotWareManager.GetLatestGandalfRobotWareAsync());
            Packed(RobotWareId, "RobotWare", "7.10.0");
            Packed(RobotWareId, "RobotWare", "7.2.0");

            // Versions must sort as numbers: 7.2 comes before 7.10, which plain string order would
            // reverse.
            var all = (await GandalfRobotWareManager.GetRobotWaresAsync()).Select(r => r.Version.Minor);

            Assert.Equal(new[] { 2, 10 }, all);
            Assert.Equal(10, (await GandalfRobotWareManager.GetLatestGandalfRobotWareAsync()).Version.Minor);
            // VersionName joins the package name and its version text. 7.3.0 was never packed, so
            // the exact lookup gives null instead of a near version.
            Assert.Equal("RobotWare 7.2.0", (await GandalfRobotWareManager.GetRobotWareAsync(V("7.2.0"))).VersionName);
            Assert.Null(await GandalfRobotWareManager.GetRobotWareAsync(V("7.3.0")));
        }

        /// <summary>
        /// The first lookup writes a cache file named from the id and the version text. Editing
        /// versionName in that file and seeing the edit come back shows that later lookups read the
        /// cache, not the package.
        /// </summary>
        [Fact]
        public async Task ManifestCache_IsWrittenOnceReadBackAndRebuiltWhenBroken()
        {
            var rmf = Packed("cached", "Cached", "3.1");
            RmfHelper.GetRmfInfo(rmf, out var id, out var version);
            Assert.Equal(("cached", "3.1"), (id, version));

            await Find("cached", null);
            var cacheFile = Path.Combine(AppConfiguration.LocalAppDataDirectory, "ManifestCache", "v2", "cached_3.1.xml");
            var cached = XDocument.Load(cacheFile);
            cached.Root.SetAttributeValue("versionName", "from cache");
            cached.Save(cacheFile);
            Assert.Equal("from cache", (await Find("cached", null)).VersionName);

            // Non-XML content must not make the lookup fail. The next result carries the package's
            // own name again and the file holds a readable root with the id, so the cache was
            // rewritten.
            File.WriteAllText(cacheFile, "broken");
            await Find("cached", null);
            Assert.Equal("Cached 3.1", (await Find("cached", null)).VersionName);
            Assert.Equal("cached", (string)XDocument.Load(cacheFile).Root.Attribute("id"));
        }

        /// <summary>
        /// spot is packed in two versions but must be listed once for Welding, and a feature that
        /// no package offers gives an empty sequence.
        /// </summary>
        [Fact]
        public async Task Finder_GivesTheProductsOfAFeature()
        {
            Packed("arc", "Arc", "1.0", "<feature id='Welding'/><feature id='Seam'/>");
            Packed("spot", "Spot", "1.0", "<feature id='Welding'/>");
            Packed("spot", "Spot", "2.0", "<feature id='Welding'/>");

            var finder = await RpkFinder.CreateAsync("1.0");

            Assert.Equal(new[] { "arc", "spot" }, finder.GetProducts("Welding").Select(p => p.Id).OrderBy(i => i));
            Assert.Equal("arc", finder.GetProducts("Seam").Single().Id);
            Assert.Empty(finder.GetProducts("Unknown"));
        }

        /// <summary>
        /// Tool 7.5 and 7.12 accept RobotWare 7.0 to 7.99, 7.20 needs 8.0 or later, and old allows
        /// at most 6.99. So against RobotWare 7.10 the resolver must take tool 7.12, the newest
        /// that fits, and skip 7.20.
        /// </summary>
        [Fact]
        public async Task Resolver_PicksCompatibleVersionsFromABackup()
        {
            Packed(RobotWareId, "RobotWare", "7.10.0");
            var range = "<dependency id='" + RobotWareId + "' minVersion='7.0' maxVersion='7.99'/>";
            Packed("tool", "Tool", "7.5.0", range);
            Packed("tool", "Tool", "7.12.0", range);
            Packed("tool", "Tool", "7.20.0", "<dependency id='" + RobotWareId + "' minVersion='8.0'/>");
            Packed("old", "Old", "6.1.0", "<dependency id='" + RobotWareId + "' maxVersion='6.99'/>");
            Packed("any", "Any", "1.0.0");
            var rw = await Find(RobotWareId, null);
            var backup = Tmp + "/backup";
            Write(backup + "/BACKINFO/controller.rsf",
                $"<Controller><Product id='{RobotWareId}'/><Product id='tool'/><Product id='any'/></Controller>");

            // The result follows the backup's product order: the given RobotWare object itself
            // comes first, and old is absent because the backup does not list it.
            var found = (await RpkDependencyResolver.ResolveProductDistributionsAsync(backup, rw)).ToList();

            Assert.Same(rw, found[0]);
            Assert.Equal(12, found[1].Version.Minor);
            Assert.Equal("any", found[2].Id);
            // This uses Assert.Throws, not ThrowsAsync, so a folder without
            // BACKINFO/controller.rsf must be rejected before the method returns its task.
            Assert.Throws<ArgumentException>(() => { _ = RpkDependencyResolver.ResolveProductDistributionsAsync(Tmp, rw); });
            var error = await Assert.ThrowsAsync<CouldNotFindCompatibleProductException>(() => RpkDependencyResolver.ResolveProductDistributionsAsync(rw, new[] { "old" }));
            Assert.Equal("No distribution of old is compatible with " + RobotWareId + " 7.10.0.0.", error.Message);
        }

        /// <summary>
        /// Neither tool package declares a range and none is 7.10, so of 7.1 and 7.3 the newer one
        /// is expected.
        /// </summary>
        [Fact]
        public async Task Resolver_FallsBackToTheNewestCompatibleBelowTheRobotWare()
        {
            Packed(RobotWareId, "RobotWare", "7.10.0");
            Packed("tool", "Tool", "7.1.0");
            Packed("tool", "Tool", "7.3.0");

            var found = await RpkDependencyResolver.ResolveProductDistributionsAsync(await Find(RobotWareId, null), new[] { "tool" });

            Assert.Equal(3, found.Single().Version.Minor);
        }

        /// <summary>
        /// A virtual license file beside the package wins over the one in the unpacked folder, and
        /// once it is deleted the unpacked copy is used. Neither case logs a warning, since a file
        /// of the expected name was found each time.
        /// </summary>
        [Fact]
        public async Task VirtualLicense_IsTakenBesideThePackageThenUnpacked()
        {
            var rmf = Packed(RobotWareId, "RobotWare", "7.10.0", "", "virtual." + RobotWareId + ".rlf");
            Manifest(Path.Combine(UnpackRoot, "RobotWare_7.10.0"), RobotWareId, "RobotWare", "7.10.0");
            Write(Path.Combine(UnpackRoot, "RobotWare_7.10.0", "virtual." + RobotWareId + ".rlf"), License("unpacked"));
            var rw = await Find(RobotWareId, null);

            Assert.Equal("S-virtual." + RobotWareId + ".rlf", LicenseHelper.GetVirtualLicense(rw).SerialNumber);
            File.Delete(Path.Combine(Path.GetDirectoryName(rmf), "virtual." + RobotWareId + ".rlf"));
            Assert.Equal("unpacked", LicenseHelper.GetVirtualLicense(rw).SerialNumber);
            Assert.DoesNotContain("Warning", Log.ToString());
        }

        [Fact]
        public async Task VirtualLicense_FallsBackToAlternativesInOrder()
        {
            var dir = Path.GetDirectoryName(Packed(RobotWareId, "RobotWare", "7.10.0"));
            var rw = await Find(RobotWareId, null);
            // With no license file in the folder at all, the lookup throws.
            Assert.Throws<ArgumentException>(() => LicenseHelper.GetVirtualLicense(rw));

            // A corrupt file is logged and passed over, so b.rlf is used.
            Write(Path.Combine(dir, "a.rlf"), "not a license");
            Write(Path.Combine(dir, "b.rlf"), License("VIRTUAL_USE"));
            Assert.Equal("VIRTUAL_USE", LicenseHelper.GetVirtualLicense(rw).SerialNumber);
            Assert.Contains("license file " + Path.Combine(dir, "a.rlf") + " is corrupt", Log.ToString());

            // A file named with .virtual. is preferred to b.rlf, which is still present. Its use
            // is logged after a warning that the expected name is missing.
            Write(Path.Combine(dir, "c.virtual.rlf"), License("named virtual"));
            Assert.Equal("named virtual", LicenseHelper.GetVirtualLicense(rw).SerialNumber);
            Assert.Contains("Warning: The virtual license virtual." + RobotWareId + ".rlf is missing.", Log.ToString());
            Assert.Contains("Information: Using the license " + Path.Combine(dir, "c.virtual.rlf"), Log.ToString());

            File.Delete(Path.Combine(dir, "b.rlf"));
            File.Delete(Path.Combine(dir, "c.virtual.rlf"));
            // Only the corrupt a.rlf remains, and this gives null instead of the exception seen
            // when the folder held no license file.
            Assert.Null(LicenseHelper.GetVirtualLicense(rw));
        }
    }
}
