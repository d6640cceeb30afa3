/*
 * Resolves one stored media per product id for a target RobotWare, with the ids read from a
 * backup's controller.rsf or passed in directly. For each id it loads all media of that product
 * and keeps those whose dependency on the RobotWare's product admits the RobotWare version. It
 * then picks one of those. The RobotWare id maps straight to the given RobotWare. One unresolvable
 * id aborts everything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace RobotStudio.Services.Systems.Gandalf
{
    public class RpkDependencyResolver
    {
        public static Task<IEnumerable<RpkInfo>> ResolveProductDistributionsAsync(string backupPath, RpkInfo robotWare)
        {
            string controllerRsfPath = Path.Combine(backupPath, "BACKINFO\\controller.rsf");
            if (!File.Exists(controllerRsfPath))
            {
                // A backup without BACKINFO\controller.rsf gives an ArgumentException with no
                // message.
                throw new ArgumentException();
            }
            // Every Product element at any depth contributes its id attribute. The file is loaded
            // here, but the attributes are read lazily as the loop enumerates.
            var productIds = from p in XDocument.Load(controllerRsfPath).Descendants("Product") select p.Attribute("id").Value;
            return ResolveProductDistributionsAsync(robotWare, productIds);
        }

        public static async Task<IEnumerable<RpkInfo>> ResolveProductDistributionsAsync(RpkInfo robotWare, IEnumerable<string> productIds)
        {
            var foundProducts = new List<RpkInfo>();

            foreach (string id in productIds)
            {
                // Do not try to get in the robotware feature.
                if (id == "abb.robotics.robotware")
                {
                    foundProducts.Add(robotWare);
                    continue;
                }
                IEnumerable<RpkInfo> products = await GetCompatibleProductsAsync(robotWare, id);
                // Candidates are sorted ascending, so this takes the lowest version at or above
                // the RobotWare version, else the highest below it. For example, with candidates
                // 7.8, 7.12 and 7.14 and RobotWare 7.10, 7.12 is chosen; with RobotWare 7.16, 7.14
                // is chosen.
                RpkInfo found = products.FirstOrDefault(p => p.Version >= robotWare.Version) ?? products.LastOrDefault();
                if (found == null)
                {
                    // Thrown at the first failing id, so products already found are discarded.
                    throw new CouldNotFindCompatibleProductException(id, robotWare);
                }
                foundProducts.Add(found);
            }
            return foundProducts;
        }

        private static async Task<IEnumerable<RpkInfo>> GetCompatibleProductsAsync(RpkInfo referenceProduct, string productId)
        {
            var products = (await RpkStore.GetAllAsync(productId)).OrderBy(x => x.Version);
            // The filter is deferred, so the compatibility checks run again for both
            // FirstOrDefault and LastOrDefault.
            return products.Where(p => IsCompatibleProduct(referenceProduct, p));
        }

        private static bool IsCompatibleProduct(RpkInfo referenceProduct, RpkInfo product)
        {
            string referenceId = referenceProduct.ProductInformation.Id;
            var deps = product.ProductInformation.ProductDependencyInfo.Where(x => x.Id == referenceId).ToArray();
            // A product that declares no dependency on the reference product counts as compatible
            // with any version of it.
            if (!deps.Any())
            {
                return true;
            }
            foreach (var dep in deps)
            {
                Version.TryParse(EnsureVersionStringPartCount(dep.MaxVersion, 4), out Version maxVersion);
                Version.TryParse(EnsureVersionStringPartCount(dep.MinVersion, 4), out Version minVersion);
                var referenceVersion = new Version(referenceProduct.Version.Major, referenceProduct.Version.Minor, referenceProduct.Version.Build, referenceProduct.Version.Revision);

                // Each dependency entry is tested on its own, and one satisfied entry is enough.
                // An entry with neither bound parsed never matches.
                if (maxVersion == null && minVersion != null && referenceVersion >= minVersion)
                {
                    return true;
                }
                if (minVersion == null && maxVersion != null && referenceVersion <= maxVersion)
                {
                    return true;
                }
                if (minVersion != null && maxVersion != null && referenceVersion >= minVersion && referenceVersion <= maxVersion)
                {
                    return true;
                }
            }
            return false;
        }

        private static string EnsureVersionStringPartCount(string version, int count)
        {
            // Only appends, so a string that already has count or more parts comes back unchanged.
            while (version.Split('.').Length < count)
            {
                version += ".0";
            }
            return version;
        }
    }
}
