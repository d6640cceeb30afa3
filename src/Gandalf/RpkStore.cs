/*
 * Lists RPK media from two sources: RPK components of installed extension packages, and unpacked
 * folders under the configured unpack locations. Both searches read each candidate's manifest and
 * filter by product id and version string; a null id or an empty version means no filter.
 * GetAllAsync then cross-links the packed and unpacked copies that share id and version. Each
 * packed entry gets its unpacked folder and each unpacked entry gets its package component.
 * Finally it merges both lists without duplicates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DRAVEVIO.Robotics.RobotStudio;
using DRAVEVIO.Robotics.RobotStudio.Diagnostics;
using RobotStudio.API.Internal.ExtensionManagement;
using RobotStudio.Services.RobApi;

namespace RobotStudio.Services.Systems.Gandalf
{
    public static class RpkStore
    {
        public static Task<IEnumerable<RpkInfo>> GetAllAsync(string productId)
        {
            return GetAllAsync(productId, null);
        }

        public static async Task<IEnumerable<RpkInfo>> GetAllAsync(string productId, string productVersion)
        {
            var packed = (await FindPackedAsync(productId, productVersion)).OrderBy(p => p.Version);
            var unpacked = (await FindUnpackedAsync(productId, productVersion)).OrderBy(p => p.Version);

            // Both passes mutate the RpkInfo objects held in the lists. The sorts only reorder
            // references to them, so the union below returns the updated objects.
            UpdateUnpackedDirectory(packed, unpacked);
            UpdatePackedDirectory(packed, unpacked);

            // Union relies on RpkInfo.Equals and GetHashCode, so a media found both ways appears
            // once, as its unpacked object, which now also carries the package component. Unpacked
            // entries come first.
            return unpacked.Union(packed);
        }

        private static void UpdateUnpackedDirectory(IEnumerable<RpkInfo> packed, IEnumerable<RpkInfo> unpacked)
        {
            foreach (var rpkPacked in packed)
            {
                // Matches on id and version; if several unpacked folders match, the last one
                // enumerated wins.
                var found = unpacked.Where(rpkUnpacked => rpkUnpacked.Equals(rpkPacked));
                foreach (var rpkUnpacked in found)
                {
                    rpkPacked.UnpackedDirectory = rpkUnpacked.UnpackedDirectory;
                }
            }
        }

        private static void UpdatePackedDirectory(IEnumerable<RpkInfo> packed, IEnumerable<RpkInfo> unpacked)
        {
            foreach (var rpkUnpacked in unpacked)
            {
                var found = packed.Where(rpkPacked => rpkPacked.Equals(rpkUnpacked));
                foreach (var rpkPacked in found)
                {
                    rpkUnpacked.PackageComponent = rpkPacked.PackageComponent;
                }
            }
        }

        internal static async Task<IEnumerable<RpkInfo>> FindUnpackedAsync(string productId, string productVersion)
        {
            var result = new List<RpkInfo>();
            foreach (var loc in RpkInstallDelete.UnpackedRPKLocations)
            {
                foreach (var subfold in loc.GetDirectories())
                {
                    if (subfold.Name.EndsWith("__DELETED"))
                    {
                        continue;
                    }

                    // Each manifest file in a folder yields its own entry, and all of them share
                    // that folder as their UnpackedDirectory.
                    foreach (var rmfQuick in subfold.GetFiles("*.rmf"))
                    {
                        if (RpkInstallDelete.PollSentinel(Path.GetFileNameWithoutExtension(rmfQuick.Name)))
                        {
                            continue;
                        }

                        var mc = new ManifestCache();
                        var manifest = await mc.GetManifestAsync(rmfQuick.FullName);

                        // The version filter compares the raw manifest string, not the parsed
                        // version, so "7.10" does not match "7.10.0".
                        if (manifest == null || (productId != null && manifest.Id != productId) || (!string.IsNullOrEmpty(productVersion) && manifest.Version != productVersion))
                        {
                            continue;
                        }

                        // Version is null when the manifest version fails to parse; such entries
                        // are still added.
                        var rpk = new RpkInfo
                                      {
                                          UnpackedDirectory = subfold, Version = GetVersion(manifest.Id, manifest.Version), VersionName = manifest.VersionName, Id = manifest.Id
                                      };
                        result.Add(rpk);
                    }
                }
            }

            return result;
        }

        internal static async Task<IEnumerable<RpkInfo>> FindPackedAsync(string productId, string productVersion)
        {
            var result = new List<RpkInfo>();
            foreach (var p in ExtensionManager.Instance.Packages)
            {
                foreach (var rpkComponent in p.Components.Where(c => c.ComponentType == PackageComponentType.RPK))
                {
                    if (!File.Exists(rpkComponent.FullPath))
                    {
                        continue;
                    }

                    var mc = new ManifestCache();
                    var manifest = await mc.GetManifestAsync(rpkComponent.FullPath);

                    if (manifest == null || (productId != null && manifest.Id != productId) || (!string.IsNullOrEmpty(productVersion) && manifest.Version != productVersion))
                    {
                        continue;
                    }

                    var rpk = new RpkInfo
                                  {
                                      PackageComponent = rpkComponent, Version = GetVersion(manifest.Id, manifest.Version), VersionName = manifest.VersionName, Id = manifest.Id
                                  };
                    result.Add(rpk);
                }
            }
            return result;
        }

        private static RobMediaVersion GetVersion(string id, string version)
        {
            try
            {
                var v = Version.Parse(version);
                // The fourth part is derived from the build number, e.g. 7.10.2034 becomes
                // 7.10.2034.2; a missing build counts as 0.
                var build = Math.Max(v.Build, 0);
                // Any fourth part in the manifest string is discarded in favour of the derived
                // one.
                v = new Version(v.Major, v.Minor, build, build / 1000);

                return new RobMediaVersion(v);
            }
            catch (Exception ex)
            {
                // The exception goes to the application log and an error naming the product id
                // goes to the message log; the caller then gets a null version.
                ApplicationLogger.LogExceptionOnce(ex, false);
                Logger.AddMessage(new LogMessage(string.Format(Resource.InvalidVersion, id), LogMessageSeverity.Error));
            }

            return null;
        }
    }
}
