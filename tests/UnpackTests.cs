/*
 * Tests how installed packages are unpacked. They cover the default folder layout, reusing a
 * finished folder and redoing one flagged by a sentinel file, and the installer path used when app
 * settings turn the custom unpacker off. They also cover RpkUnpacker's choice of packages and
 * entries, the custom unpack location option, deleting unpacked components, and EnsureUsedMedia.
 * Packages come from TestBase.Packed: each archive holds a "base" payload for platform rc and a
 * "ctrl" payload for vc, inside this test's own folders.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DRAVEVIO.Robotics.RIM;
using DRAVEVIO.Robotics.RobotStudio;
using RobotStudio.API.Internal.ExtensionManagement;
using RobotStudio.Services.Systems.Gandalf;
using Xunit;

namespace RobotStudio.Services.Systems.Tests
{
    public class UnpackTests : TestBase
    {
        [Fact]
        public async Task Unpack_FillsTheDefaultFolder_ReusesItAndRedoesAHalfDoneOne()
        {
            Packed("tool", "Tool", "1.0.0", "", "x.rlf");
            var progress = new List<double>();

            var dir = await RpkInstallDelete.Unpack(await Find("tool", null), progress.Add);

            var root = UnpackRoot;
            Assert.Equal(Path.Combine(root, "Tool_1.0.0"), dir);
            // Only the rc payload's base.txt is expected, not ctrl.txt, together with the manifest
            // and the licence file.
            Assert.Equal(new[] { "base.txt", "tool_1.0.0.rmf", "x.rlf" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(f => f));
            // A sibling folder named after the unpack folder plus "_db" holds product_db.xml.
            Assert.True(File.Exists(Path.Combine(root, "Tool_1.0.0_db", "product_db.xml")));
            // With a single archive, progress is reported once, as 1.0.
            Assert.Equal(new[] { 1.0 }, progress);

            // The marker shows that a second Unpack returns the existing folder without rebuilding
            // it.
            Write(Path.Combine(dir, "marker"), "");
            Assert.Equal(dir, await RpkInstallDelete.Unpack(await Find("tool", null), null));
            Assert.True(File.Exists(Path.Combine(dir, "marker")));

            // A sentinel named after the id and version in the root marks the unpack as
            // unfinished. IsUnpacked turns false, and the next Unpack rebuilds the folder (the
            // marker is gone) and removes the sentinel.
            Write(Path.Combine(root, "tool_1.0.0.sentinel"), "");
            Assert.False((await Find("tool", "1.0.0")).IsUnpacked);
            await RpkInstallDelete.Unpack(await Find("tool", null), null);
            Assert.False(File.Exists(Path.Combine(dir, "marker")));
            Assert.True(File.Exists(Path.Combine(dir, "base.txt")));
            Assert.False(File.Exists(Path.Combine(root, "tool_1.0.0.sentinel")));
            // A target parent and folder name given explicitly replace the default location.
            Assert.Equal(Path.Combine(Tmp, "t", "N"), await RpkInstallDelete.Unpack(await Find("tool", null), null, Tmp + "/t", "N"));
        }

        /// <summary>
        /// Runs in its own domain so the app config there can switch the custom unpacker off.
        /// PackagesDirectory is set inside that domain, and the tasks are awaited with Result
        /// because the remote call is synchronous.
        /// </summary>
        public class InstallerRun : MarshalByRefObject
        {
            public string Unpack(string packages, string id)
            {
                ExtensionManager.Instance.PackagesDirectory = packages;
                return RpkInstallDelete.Unpack(RpkStore.GetAllAsync(id).Result.Single(), null).Result;
            }
        }

        [Fact]
        public void Unpack_UsesTheInstallerWhenTheCustomUnpackerIsOff()
        {
            Packed("tool", "Tool", "1.0.0", "", "x.rlf");
            Packed("broken", "Broken", "1.0.0");
            // A file at the path where Broken's folder would go makes its unpack fail.
            Write(Path.Combine(UnpackRoot, "Broken_1.0.0"), "a file where the folder goes");
            var config = Write(Tmp + "/app.config",
                "<configuration><appSettings><add key='UseCustomRPKUnpacker' value='False'/></appSettings></configuration>");
            InOtherDomain<InstallerRun>(config, run =>
            {
                var dir = run.Unpack(Packages, "tool");

                // The installer path is expected to leave the manifest and the licence but no
                // base.txt.
                Assert.Equal(new[] { "tool_1.0.0.rmf", "x.rlf" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(f => f));
                Assert.ThrowsAny<Exception>(() => run.Unpack(Packages, "broken"));
            });
        }

        [Fact]
        public async Task Unpacker_TakesThePlatformsPayloadsOnlyAndStaysInsideTheTarget()
        {
            var src = Tmp + "/dist";
            var rmf = Manifest(src, "multi", "Multi", "2.0.0",
                "<package id='a.rpk' platforms='Platform32'/><package id='b.rpk' platforms='Platform32;Controller'/><package id='c.rpk' platforms='Controller'/>");
            // A name of 126 characters, longer than the 100-character name field of a plain tar
            // header.
            var longName = "T/" + new string('n', 120) + ".txt";
            // p3's entry name tries to climb out of the target folder with "..".
            MakeRpk(src + "/a.rpk", Payloads, ("p1", longName, "rc"), ("p2", "T/p2.txt", "vc"), ("p3", "../outside.txt", "rc"));
            // b.rpk's manifest is not valid XML; its q1.txt is still expected in the output.
            MakeRpk(src + "/b.rpk", "broken", ("q1", "T/q1.txt", "vc"));
            MakeRpk(src + "/c.rpk", Payloads, ("r1", "T/r1.txt", "rc"));
            Write(src + "/l.rlf", License("1"));
            var progress = new ConcurrentQueue<double>();
            // A longer file already sits where q1.txt goes; the later check for exactly "q1" shows
            // it is overwritten, not kept or left with trailing text.
            Write(Tmp + "/out/T/q1.txt", "an older and longer q1.txt");

            // Only a and b list Platform32, so c.rpk's r1.txt must not appear. With true, the
            // existing Tmp/out/T is accepted.
            await RpkUnpacker.Unpack(rmf, progress.Enqueue, CancellationToken.None, Tmp + "/out", true, PlatformType.Platform32, "T");

            Assert.Equal(new[] { "l.rlf", "multi_2.0.0.rmf", longName.Substring(2), "q1.txt" }, Directory.GetFiles(Tmp + "/out/T").Select(Path.GetFileName).OrderBy(f => f));
            Assert.Equal(new[] { "T", "T_db" }, Directory.GetFileSystemEntries(Tmp + "/out").Select(Path.GetFileName).OrderBy(f => f));
            Assert.False(File.Exists(Tmp + "/outside.txt"));
            Assert.Equal("q1", File.ReadAllText(Tmp + "/out/T/q1.txt"));
            // Progress counts bytes of the archives read, so c is left out. If a were 3000 bytes
            // and b 1000, progress would be 0.75 and then 1.0; the test accepts either archive
            // first.
            var sizes = new[] { new FileInfo(src + "/a.rpk").Length, new FileInfo(src + "/b.rpk").Length };
            Assert.Equal(2, progress.Count);
            Assert.Equal(1.0, progress.Max());
            Assert.Contains(progress.Min(), sizes.Select(s => s / (double)sizes.Sum()));
            Assert.Equal(2, Directory.GetDirectories(Tmp + "/out/T_db").Length);
            // The call's task is discarded, so the IOException must be thrown synchronously; false
            // refuses the T folder that already exists.
            Assert.Throws<IOException>(() => { _ = RpkUnpacker.Unpack(rmf, null, CancellationToken.None, Tmp + "/out", false, PlatformType.Platform32, "T"); });
        }

        [Fact]
        public async Task CustomLocation_IsListedAndUsedWhenTheOptionIsOn()
        {
            Packed("tool", "Tool", "1.0.0");
            var custom = Tmp + "/custom";

            RpkInstallDelete.SetCustomUnpackedPackageLocation(custom);

            Assert.Equal(custom, RpkInstallDelete.GetCustomUnpackedPackageLocation());
            // The custom location is listed after the default one.
            Assert.Equal(new[] { UnpackRoot, custom }, RpkInstallDelete.UnpackedRPKLocations.Select(d => d.FullName));
            Options.SetValue("RobotStudio", "Directories.UnpackPacksToCustomLocation", true);
            // Only once the option is on does Unpack target the custom folder.
            Assert.Equal(Path.Combine(custom, "Tool_1.0.0"), await RpkInstallDelete.Unpack(await Find("tool", null), null));
            Assert.True((await Find("tool", null)).IsUnpacked);
            RpkInstallDelete.ClearCustomUnpackedPackageLocation();
            Assert.Null(RpkInstallDelete.GetCustomUnpackedPackageLocation());
            Assert.Single(RpkInstallDelete.UnpackedRPKLocations);
        }

        [Fact]
        public async Task TryDeleteComponents_RemovesUnpackedFolders_UnlessAControllerRuns()
        {
            Packed("tool", "Tool", "1.0.0");
            await RpkInstallDelete.Unpack(await Find("tool", null), null);
            // A folder in app data named after the package is expected to be removed along with
            // the unpacked one.
            var side = Directory.CreateDirectory(Path.Combine(Tmp, "appdata", "DRAVEVIO Industrial IT", "Robotics IT", "RobInstallManager", "Tool_1.0.0")).FullName;
            var components = ExtensionManager.Instance.Packages.SelectMany(p => p.Components).ToList();
            // Copies /bin/sleep as RobVC, so a process with that name runs for 30 seconds and
            // makes TryDeleteComponents refuse.
            File.Copy("/bin/sleep", Tmp + "/RobVC");
            using (var vc = Process.Start(Tmp + "/RobVC", "30"))
            {
                Assert.False(RpkInstallDelete.TryDeleteComponents(components));
                // Killing the process and waiting for its exit ensures it has ended before the
                // second attempt.
                vc.Kill();
                vc.WaitForExit();
            }

            Assert.True(RpkInstallDelete.TryDeleteComponents(components));

            Assert.Empty(Directory.GetFileSystemEntries(UnpackRoot));
            Assert.False(Directory.Exists(side));
        }

        [Fact]
        public async Task EnsureUsedMedia_UnpacksAMissingMediaOfAnRW6System()
        {
            Packed(RobotWareId, "RobotWare", "7.10.0");
            var rwPath = Tmp + "/media6/RobotWare_7.10.0";
            // The system lists two used media: one at rwPath, which is not unpacked yet, and Tool
            // at Tmp/none, which has no installed package.
            var system = Write(Tmp + "/sys/system.xml", "<System><UsedMedia><Media name='RobotWare' version='7.10.0' path='" + rwPath +
                "'/><Media name='Tool' version='1.0.0' path='" + Tmp + "/none'/></UsedMedia></System>");
            // With rw6system.xml present, missing media with an installed package get unpacked to
            // their listed path.
            Write(Tmp + "/sys/rw6system.xml", "");

            // The result names, as "name version", the one media it could not provide.
            Assert.Equal("Tool 1.0.0", await SystemHelper.EnsureUsedMedia(Tmp + "/sys"));
            Assert.True(File.Exists(rwPath + "/base.txt"));

            Directory.CreateDirectory(Tmp + "/none");
            // Once every listed path exists, the result is null.
            Assert.Null(await SystemHelper.EnsureUsedMedia(Tmp + "/sys"));
            Directory.Delete(rwPath, true);
            File.Delete(Tmp + "/sys/rw6system.xml");
            // Without rw6system.xml the missing folder is not unpacked again and is reported
            // instead.
            Assert.Equal("RobotWare 7.10.0", await SystemHelper.EnsureUsedMedia(Tmp + "/sys"));
            // A folder with no system files gives null.
            Assert.Null(await SystemHelper.EnsureUsedMedia(Tmp + "/nothing"));
        }
    }
}
