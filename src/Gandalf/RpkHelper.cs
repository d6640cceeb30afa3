/*
 * Caches the identity of product manifests (id, version and version name) as small XML files. It
 * also unpacks and deletes RPK packages in a shared unpack folder, which is either a fixed
 * RobotWare folder under local application data or a custom folder stored in the registry.
 * GetManifestAsync reads the cache first, falls back to parsing the manifest, and then writes the
 * cache. Unpack serializes unpacking across processes with a named mutex. It marks an unpack in
 * progress with a ".sentinel" file that is removed only after success, so a leftover sentinel
 * tells a later call that the folder is incomplete and must be rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using DRAVEVIO.Robotics.RIM;
using DRAVEVIO.Robotics.RobotStudio.Diagnostics;
using DRAVEVIOInternal.GUISupport;
using RobotStudio.API.Internal;
using RobotStudio.API.Internal.ExtensionManagement;
using DRAVEVIO.Robotics.RobotStudio;
using System.Configuration;
using Microsoft.Win32;

namespace RobotStudio.Services.Systems.Gandalf
{
    class ManifestCache
    {
        /// <summary>
        /// Part of the cache folder path, so changing this value gives a fresh, empty cache folder.
        /// </summary>
        const string version = "v2";
        static string CacheDirectory { get { return Path.Combine(AppConfiguration.LocalAppDataDirectory, "ManifestCache", version); } }

        /// <summary>
        /// Runs before any cache read or write, so the folder exists when GetManifestAsync builds
        /// paths in it.
        /// </summary>
        static ManifestCache()
        {
            ApiConfiguration.EnsureDirectory(CacheDirectory, true);
        }

        /// <summary>
        /// The cache key is only the file name with ".xml" as its extension, so ...\A\prod.rmf and
        /// ...\B\prod.rmf both map to prod.xml and share one entry. Returns null only when the
        /// manifest itself cannot be loaded; that error is logged.
        /// </summary>
        public async Task<CachedManifest> GetManifestAsync(string manifestPath)
        {
            var basename = Path.GetFileName(manifestPath);
            var xmlname = Path.ChangeExtension(basename, ".xml");
            var cachePath = Path.Combine(CacheDirectory, xmlname);

            var cm = await CachedManifest.LoadFromCacheAsync(cachePath);
            if (cm == null)
            {
                try
                {
                    cm = await CachedManifest.LoadFromManifestAsync(manifestPath);
                }
                catch(Exception ex)
                {
                    ApplicationLogger.LogException(ex);
                    return null;
                }
                // Reached only after a fresh load; WriteToCache logs and swallows its own errors,
                // so a failed write never changes the result.
                cm.WriteToCache(cachePath);
            }
            return cm;
        }
    }

    class CachedManifest
    {
        public string Id { get; private set; }
        public string Version { get; private set; }
        public string VersionName { get; private set; }

        public static async Task<CachedManifest> LoadFromManifestAsync(string manifestPath)
        {
            // ProductInformation is constructed on a pool thread so the awaiting caller is not
            // blocked while the manifest is read.
            var pi = await Task.Run(() => new ProductInformation(manifestPath)); //load in background thread
            return new CachedManifest { Id = pi.Id, VersionName = pi.VersionName, Version = pi.ProductIdentity.Version };
        }

        /// <summary>
        /// Returns null when the file is absent or unreadable. A bad cache file is deleted
        /// (malformed XML, or a missing attribute causing a NullReferenceException), so the next
        /// GetManifestAsync rebuilds it from the manifest.
        /// </summary>
        public static async Task<CachedManifest> LoadFromCacheAsync(string cachePath)
        {
            if (File.Exists(cachePath))
            {
                try
                {
                    var doc = await Task.Run(() => XDocument.Load(cachePath)); //load in background thread
                    return new CachedManifest { Id = doc.Root.Attribute("id").Value, VersionName = doc.Root.Attribute("versionName").Value, Version = doc.Root.Attribute("version").Value };
                }
                catch (Exception ex)
                {
                    ApplicationLogger.LogException(ex, false);
                    File.Delete(cachePath);
                    return null;
                }
            }
            return null;
        }

        public void WriteToCache(string cachePath)
        {
            var xml = new XElement(new XElement("product",
                                                new XAttribute("id", Id),
                                                new XAttribute("versionName", VersionName),
                                                new XAttribute("version", Version)));
            try
            {
                xml.Save(cachePath);
            }
            catch(Exception ex)
            {
                ApplicationLogger.LogExceptionOnce(ex, false);
            }
        }
    }

    /// <summary>
    /// Synchronous, uncached counterpart of CachedManifest.LoadFromManifestAsync that returns only
    /// the id and version.
    /// </summary>
    public static class RmfHelper
    {
        public static void GetRmfInfo(string path, out string id, out string version)
        {
            var pi = new ProductInformation(path);
            id = pi.Id;
            version = pi.ProductIdentity.Version;
        }
    }

    /// <summary>
    /// Helper class for dealing with Gandalf's Rpk interface.
    /// </summary>
    public class RpkInstallDelete
    {
        /// <summary>
        /// The default folder is always first and is created if missing. The registry folder is
        /// added only when set and non-blank. Unlike RPKUnpackingDestination, this ignores the
        /// UnpackPacksToCustomLocation option.
        /// </summary>
        public static IEnumerable<DirectoryInfo> UnpackedRPKLocations
        { 
            get {
                var res = new List<DirectoryInfo>();

                var def = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"DRAVEVIO Industrial IT\Robotics IT\RobotWare"));
                if (!def.Exists) def.Create();
                res.Add(def);

                var custom = GetCustomUnpackedPackageLocation();
                if (!string.IsNullOrWhiteSpace(custom))
                {
                    var c = new DirectoryInfo(custom);
                    if (!c.Exists) c.Create();
                    res.Add(c);
                }

                return res;
            }
        }

        /// <summary>
        /// Each get opens a new Mutex object on the same named kernel mutex, so callers must
        /// release and dispose their own instance. A name without a "Global\" prefix is shared by
        /// processes in the same Windows session.
        /// </summary>
        private static Mutex UnpackMutex
        { get { return new Mutex(false, @"RobotStudio.Services.Systems.RpkInstallDelete.UnpackMutex"); } }

        /// <summary>
        /// Returns false without changing anything while any process named RobVC runs. Each
        /// component maps to "&lt;destination&gt;\&lt;ProductIdentity&gt;". Only existing folders
        /// are kept, and duplicates are removed case-insensitively.
        /// </summary>
        public static bool TryDeleteComponents(IEnumerable<PackageComponent> components)
        {
            if (Process.GetProcessesByName("RobVC").Any()) return false;

            var deleteDirs = components
                .Select(c => new ProductInformation(c.FullPath))
                .Select(pi => pi.ProductIdentity.ToString())
                .Select(n => Path.Combine(RPKUnpackingDestination.FullName, n))
                .Where(d => Directory.Exists(d))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // try rename directories
            var allOk = true;
            // All folders are renamed with a "__DELETED" suffix before any is deleted. If the
            // rename at index i fails, indices 0..i-1 are moved back. Example: with three folders
            // and a failure on the second, the first is restored and the third is never touched.
            for (var i = 0; i < deleteDirs.Count; ++i)
            {
                try { Directory.Move(deleteDirs[i], deleteDirs[i] + "__DELETED"); }
                catch { allOk = false; for (var n = 0; n < i; ++n) { try { Directory.Move(deleteDirs[n] + "__DELETED", deleteDirs[n]); } catch { } }; break; }
            }

            if (!allOk) return false;

            // try delete directories
            foreach (var d in deleteDirs)
            {
                // delete
                try { FileServices.DeleteDirectory(d + "__DELETED", true); }
                catch { }

                // remove other directories
                foreach (var otherLoc in new[]{
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\DRAVEVIO Industrial IT\\Robotics IT\\RobInstallManager\\" + Path.GetFileName(d),
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\DRAVEVIO Industrial IT\\Robotics IT\\RobotWare\\" + Path.GetFileName(d) + "_db"})
                    if (Directory.Exists(otherLoc))
                    try { Directory.Delete(otherLoc, true); }
                    catch (Exception ex) { ApplicationLogger.LogException(ex, false); }
            }
            // True only means every rename succeeded; the deletions above are best effort and
            // their errors are ignored or logged.
            return true;
        }

        /// <summary>
        /// Unpacks each product that has no unpacked copy yet, using its first packed RPK. Returns
        /// the parent folder of the last unpack performed, or null if every product was already
        /// unpacked.
        /// </summary>
        internal static async Task<string> UnpackProductsAsync(IEnumerable<ProductInformation> products, Action<double> progress, Action<string> nextDistribution)
        {
            // Overwritten on each unpack, so only the last unpacked product's parent folder is
            // returned.
            string unpackParent = null;
            foreach (var prod in products)
            {
                var unpacked = await RpkStore.FindUnpackedAsync(prod.Id, prod.ProductIdentity.Version);
                if (unpacked.Count() == 0)
                {
                    var rpks = await RpkStore.FindPackedAsync(prod.Id, prod.ProductIdentity.Version);
                    // First throws InvalidOperationException when no packed RPK exists for this id
                    // and version, and that exception leaves this method.
                    var rpk = rpks.First();

                    // Called before unpacking so the caller can label the progress that follows.
                    nextDistribution(prod.ProductDescription);
                    unpackParent = Path.GetDirectoryName(await Unpack(rpk, progress));
                }
            }
            return unpackParent;
        }

        /// <summary>
        /// Runs on a pool thread. targetRoot defaults to RPKUnpackingDestination and targetName to
        /// the product identity string. Returns "&lt;targetRoot&gt;\&lt;targetName&gt;".
        /// </summary>
        public static Task<string> Unpack(RpkInfo rpk, Action<double> progress, string targetRoot = null, string targetName = null)
        {
            return Task.Run(() =>
            {
                var unpackMutex = UnpackMutex;
                // An abandoned mutex still passes ownership to this thread. The sentinel check
                // below then deals with whatever the exited holder left behind.
                try { unpackMutex.WaitOne(); }
                catch(AbandonedMutexException) { /* fine, just continue and check destination dir */ }
                try
                {
                    var packageComponent = rpk.PackageComponent;
                    var productInformation = new ProductInformation(packageComponent.FullPath);

                    if (string.IsNullOrEmpty(targetRoot))
                    {
                        targetRoot = RPKUnpackingDestination.FullName;
                    }
                    if (string.IsNullOrEmpty(targetName))
                    {
                        targetName = productInformation.ProductIdentity.ToString();
                    }
                    var dirname = Path.Combine(targetRoot, targetName);
                    // Three cases. A folder with no sentinel is already complete and returned. A
                    // sentinel means an unfinished unpack, so the partial folder is removed and
                    // rebuilt. Otherwise a sentinel is created before unpacking. The sentinel is
                    // named after the package component's name and lives in
                    // RPKUnpackingDestination, not in targetRoot.
                    if (Directory.Exists(dirname) && !PollSentinel(packageComponent))
                    {
                        return dirname; // someone else must have unpacked it so we just checked to be sure it exists.
                    }
                    else if (PollSentinel(packageComponent))
                    {
                        // the directory must be incomplete - delete it
                        if (Directory.Exists(dirname))
                        {
                            Directory.Delete(dirname, true);
                        }
                    }
                    else // no sentinel. we must unpack it
                    {
                        CreateSentinel(packageComponent);
                    }
                    // The custom unpacker is used unless the app setting equals "false" (any
                    // case), so a missing setting also selects it.
                    if (!String.Equals(ConfigurationManager.AppSettings["UseCustomRPKUnpacker"], "false", StringComparison.OrdinalIgnoreCase))
                    {
                        // Wait rethrows failures wrapped in AggregateException. DeleteSentinel is
                        // then skipped, while the finally block still releases the mutex.
                        RpkUnpacker.Unpack(packageComponent.FullPath, progress, CancellationToken.None, targetRoot,
                            genRimData: true, platform: PlatformType.Platform32, targetName: targetName).Wait();
                    }
                    else
                    { 
                        var pim = new ProductInstallationManager(targetRoot);
                        var instContext = pim.GetInstallProductContext(productInformation);
                        UnpackInternalAsync(packageComponent, pim, instContext, progress).Wait();
                    }
                    // Removed only after a successful unpack, so a crash or exception leaves the
                    // marker for the next call.
                    DeleteSentinel(packageComponent);

                    return dirname;
                }
                finally { unpackMutex.ReleaseMutex(); unpackMutex.Dispose(); }
            });
        }

        /// <summary>
        /// Writes the key's default value under HKEY_CURRENT_USER, creating the key if needed.
        /// </summary>
        public static void SetCustomUnpackedPackageLocation(string path)
        {
            var unpackKey = Registry.CurrentUser.CreateSubKey(@"Software\DRAVEVIO\Robotics IT\UnpackedDistributionPackages");
            unpackKey.SetValue(null, path);
            unpackKey.Close();
        }

        /// <summary>
        /// Removes the whole key tree and ignores any error, including a missing key.
        /// </summary>
        public static void ClearCustomUnpackedPackageLocation()
        {
            try
            {
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\DRAVEVIO\Robotics IT\UnpackedDistributionPackages", false);
            }
            catch { }
        }

        /// <summary>
        /// Returns null when the key is missing or its default value is empty or not a string.
        /// </summary>
        public static string GetCustomUnpackedPackageLocation()
        {
            var unpackKey = Registry.CurrentUser.OpenSubKey(@"Software\DRAVEVIO\Robotics IT\UnpackedDistributionPackages");
            if (unpackKey != null)
            {
                var dir = unpackKey.GetValue(null) as string;
                unpackKey.Close();
                if (!string.IsNullOrEmpty(dir)) return dir;
            }
            return null;
        }

        /// <summary>
        /// The custom folder is used only when the option is on and the registry value is
        /// non-blank; otherwise the default RobotWare folder is used. It is re-read and created if
        /// missing on every access.
        /// </summary>
        internal static DirectoryInfo RPKUnpackingDestination
        {
            get
            {
                var useCustomLoc = (bool)Options.GetValue("RobotStudio", "Directories.UnpackPacksToCustomLocation");

                var customDir = GetCustomUnpackedPackageLocation();

                var path = (useCustomLoc && !string.IsNullOrWhiteSpace(customDir))
                    ? customDir
                    : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\DRAVEVIO Industrial IT\Robotics IT\RobotWare";

                var d = new DirectoryInfo(path);
                if (!d.Exists)
                    d.Create();
                return d;
            }
        }

        private static void CreateSentinel(PackageComponent pc)
        {
            var sentinel = GetSentinelPath(pc);
            if (!File.Exists(sentinel))
            {
                // The using block closes the handle at once, so the empty file can later be
                // deleted by any process.
                using (File.Create(sentinel)) { };
            }
        }

        /// <summary>
        /// Makes up to 5 attempts and ignores errors. Each attempt waits 100 ms before deleting and
        /// 1 s afterwards, so even a first-try success costs about 1.1 s and the worst case is
        /// about 5.5 s. If the file survives, the next Unpack treats the folder as incomplete.
        /// </summary>
        private static void DeleteSentinel(PackageComponent pc)
        {
            var sentinel = GetSentinelPath(pc);
            int retries = 0;
            while (File.Exists(sentinel) && retries < 5)
            {
                try
                {
                    Thread.Sleep(100);
                    File.Delete(sentinel);
                }
                catch (Exception)
                {
                    
                }
                retries++;
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Lets other code check whether an unpack is in progress; packageId must equal the
        /// PackageComponent name used when the sentinel was created.
        /// </summary>
        internal static bool PollSentinel(string packageId)
        {
            return File.Exists(GetSentinelPath(packageId));
        }
        private static bool PollSentinel(PackageComponent pc)
        {
            return File.Exists(GetSentinelPath(pc));
        }

        private static string GetSentinelPath(PackageComponent pc)
        {
            return GetSentinelPath(pc.Name);
        }
        private static string GetSentinelPath(string packageId)
        {
            // Example: a package named X gives "<destination>\X.sentinel", next to the unpack
            // folders.
            return Path.Combine(RPKUnpackingDestination.FullName, packageId + ".sentinel");
        }

        /// <summary>
        /// Reports progress as a fraction only when the polled integer changes, for example 42
        /// becomes 0.42. Installation runs on a pool thread, and failures are logged and rethrown.
        /// </summary>
        static async Task UnpackInternalAsync(PackageComponent packageComponent, ProductInstallationManager productInstallationManager, InstallProductContext installContext, Action<double> progress)
        {
            // create a timer so we can poll for install progress. This is only necessary if the consumer has requested progress (i.e. if the progress callback is not null)
            var timer = new System.Timers.Timer();
            if (progress != null)
            {
                int oldvalue = -1;
                timer.Elapsed += (sender, e) =>
                    {
                        // The Elapsed handler runs on pool threads, and oldvalue is shared by all
                        // of them through the closure.
                        var newvalue = productInstallationManager.PollOnInstallationProgress();
                        if (newvalue != oldvalue)
                        {
                            progress(newvalue / 100.0);
                            oldvalue = newvalue;
                        }
                    };
                // Unpack runs this on a pool thread with no dispatcher, so a pool timer polls.
                timer.Interval = 1; // poll every 1ms
                timer.Start();
            }

            try
            {
                await Task.Run(() =>
                {
                    var targetDir = Path.GetDirectoryName(packageComponent.FullPath);
                    productInstallationManager.PrepareInstallation(installContext, targetDir);
                    productInstallationManager.Install(installContext);
                });
            }
            catch(Exception ex)
            {
                // Install failures are logged and passed on, so the sentinel stays and the caller
                // learns that unpacking failed.
                ApplicationLogger.LogException(ex);
                throw;
            }
            finally
            {
                // Stops polling whether installation succeeds or throws, so no progress is
                // reported after this method ends.
                timer.Stop();
            }
        }
    }
}
