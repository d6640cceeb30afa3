/*
 * Builds an index from feature id to the stored media whose manifest lists that feature, limited
 * to one version string, and answers feature lookups from it. Instances come only from
 * CreateAsync, which fills the index before returning one.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using DRAVEVIO.Robotics.RIM;

namespace RobotStudio.Services.Systems.Gandalf
{
    public class RpkFinder
    {
        private Dictionary<string, List<RpkInfo>> _productsByFeature;

        private RpkFinder()
        {
        }

        public static async Task<RpkFinder> CreateAsync(string version)
        {
            var finder = new RpkFinder();

            // A null product id means no id filter, so only the version restricts the products.
            var products = (await RpkStore.GetAllAsync(null, version));

            // Reading every product manifest runs on a thread-pool task.
            finder._productsByFeature = await Task.Run(() =>
            {
                var dic = new Dictionary<string, List<RpkInfo>>();
                foreach (var product in products)
                {
                    foreach (var fea in ProductManifestReader.ProductManifestFileReader(product.ProductInformation.ProductManifestStream).FeaturesInfo)
                    {
                        if (dic.TryGetValue(fea.Id, out var list))
                        {
                            list.Add(product);
                        }
                        else
                        {
                            dic.Add(fea.Id, new List<RpkInfo> { product });
                        }
                    }
                }

                return dic;
            });

            return finder;
        }

        public List<RpkInfo> GetProducts(string featureId)
        {
            if (!_productsByFeature.TryGetValue(featureId, out var prs))
            {
                // For an unknown feature this returns a new empty list that is not stored; for a
                // known feature it returns the indexed list itself.
                prs = new List<RpkInfo>();
            }

            return prs;
        }
    }
}
