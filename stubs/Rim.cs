// Stand-in for the host application's installation library (RIM): product manifests, licences,
// controller systems, feature selection, the virtual controller installer and the product
// installer. Its file formats are its own, in XML:
//   manifest *.rmf: <product id name version versionName description> holding
//                   <dependency id minVersion maxVersion/>, <feature id requires excludes/> and
//                   <package id platforms/> (id = archive file name, platforms split by ';')
//   licence *.rlf:  <license serial> holding <feature id count/>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace DRAVEVIO.Robotics.RIM
{
    public enum PlatformType { Platform32, Controller }

    public class ProductIdentity
    {
        public string Name { get; internal set; }

        public string Version { get; internal set; }

        /// <summary>
        /// The name of the product's unpack folder.
        /// </summary>
        public override string ToString() => Name + "_" + Version;
    }

    public class ProductDependencyInfo
    {
        public string Id { get; internal set; }

        public string MinVersion { get; internal set; }

        public string MaxVersion { get; internal set; }
    }

    public class ProductInformation
    {
        public ProductInformation(string manifestPath)
        {
            var root = XDocument.Load(manifestPath).Root;
            if (root.Name != "product")
                throw new InvalidDataException("Not a product manifest: " + manifestPath);
            ManifestPath = manifestPath;
            Id = (string)root.Attribute("id");
            VersionName = (string)root.Attribute("versionName");
            ProductDescription = (string)root.Attribute("description");
            ProductIdentity = new ProductIdentity { Name = (string)root.Attribute("name"), Version = (string)root.Attribute("version") };
            ProductPayloadPath = Path.GetDirectoryName(manifestPath);
            ProductDependencyInfo = root.Elements("dependency").Select(d => new ProductDependencyInfo
            {
                Id = (string)d.Attribute("id"),
                MinVersion = (string)d.Attribute("minVersion") ?? "",
                MaxVersion = (string)d.Attribute("maxVersion") ?? "",
            }).ToList();
        }

        public string Id { get; }

        public string VersionName { get; }

        public string ProductDescription { get; }

        public ProductIdentity ProductIdentity { get; }

        /// <summary>
        /// The folder of the manifest.
        /// </summary>
        public string ProductPayloadPath { get; }

        public IEnumerable<ProductDependencyInfo> ProductDependencyInfo { get; }

        public Stream ProductManifestStream => new MemoryStream(File.ReadAllBytes(ManifestPath));

        internal string ManifestPath { get; }
    }

    public class FeatureInfo
    {
        public string Id { get; internal set; }

        internal string[] Requires { get; set; }

        internal string[] Excludes { get; set; }
    }

    public class RobotPackage
    {
        /// <summary>
        /// The archive's file name.
        /// </summary>
        public string Id { get; internal set; }

        public List<PlatformType> SupportedPlatForms { get; internal set; }
    }

    public class RobotPackageDetails
    {
        public List<RobotPackage> robotPackage = new List<RobotPackage>();
    }

    public class PackageInfo
    {
        public Dictionary<string, RobotPackageDetails> robotPackageDetails = new Dictionary<string, RobotPackageDetails>();
    }

    public class ProductManifestReader
    {
        public IEnumerable<FeatureInfo> FeaturesInfo { get; private set; }

        public PackageInfo PackageInfo { get; private set; }

        public static ProductManifestReader ProductManifestFileReader(Stream manifest)
        {
            using (manifest)
            {
                var root = XDocument.Load(manifest).Root;
                var reader = new ProductManifestReader
                {
                    FeaturesInfo = root.Elements("feature").Select(f => new FeatureInfo
                    {
                        Id = (string)f.Attribute("id"),
                        Requires = SplitList((string)f.Attribute("requires")),
                        Excludes = SplitList((string)f.Attribute("excludes")),
                    }).ToList(),
                    PackageInfo = new PackageInfo(),
                };
                foreach (var p in root.Elements("package"))
                {
                    var package = new RobotPackage
                    {
                        Id = (string)p.Attribute("id"),
                        SupportedPlatForms = SplitList((string)p.Attribute("platforms"))
                            .Select(s => (PlatformType)Enum.Parse(typeof(PlatformType), s)).ToList(),
                    };
                    reader.PackageInfo.robotPackageDetails[package.Id] = new RobotPackageDetails { robotPackage = { package } };
                }
                return reader;
            }
        }

        private static string[] SplitList(string text) =>
            (text ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToArray();
    }

    public class LicenseInformation
    {
        public LicenseInformation(string path)
        {
            var root = XDocument.Load(path).Root;
            if (root.Name != "license" || root.Attribute("serial") == null)
                throw new InvalidDataException("Not a license file: " + path);
            SerialNumber = (string)root.Attribute("serial");
            FeatureCounts = root.Elements("feature").ToDictionary(f => (string)f.Attribute("id"), f => (int)f.Attribute("count"));
        }

        public string SerialNumber { get; }

        internal Dictionary<string, int> FeatureCounts { get; }
    }

    public class Feature
    {
        public Feature(string featureId, int robot)
        {
            FeatureId = featureId;
            Robot = robot;
        }

        public string FeatureId { get; }

        public int Robot { get; }
    }

    public class SystemSettings
    {
        public IEnumerable<Feature> Features { get; internal set; }
    }

    public class ControllerSystem
    {
        private readonly List<ProductInformation> _products = new List<ProductInformation>();
        private readonly List<LicenseInformation> _licenses = new List<LicenseInformation>();

        public ControllerSystem(string name, string description)
        {
            Name = name;
        }

        public string Name { get; }

        public SystemSettings SelectedSettings { get; set; }

        public void AddLicense(LicenseInformation license) => _licenses.Add(license);

        public void AddProduct(ProductInformation product) => _products.Add(product);

        public IEnumerable<ProductInformation> GetProducts() => _products.ToList();

        public IEnumerable<LicenseInformation> GetLicenses() => _licenses.ToList();
    }

    public enum SelectionStatus { Selected, ConstraintMissing, Conflict, LicenseCountExceeded }

    public class FeatureSelection
    {
        public SelectionStatus Status { get; internal set; }
    }

    /// <summary>
    /// Selects features under the rules of the products' manifests (requires, excludes) and the
    /// counts that the licences give.
    /// </summary>
    public class SettingsManager
    {
        private readonly List<FeatureInfo> _rules = new List<FeatureInfo>();
        private readonly List<LicenseInformation> _licenses = new List<LicenseInformation>();
        private readonly List<Feature> _selected = new List<Feature>();

        public SettingsManager()
        {
        }

        public SettingsManager(IEnumerable<ProductInformation> products, IEnumerable<LicenseInformation> licenses)
        {
            AddProduct(products);
            AddLicense(licenses);
        }

        public void AddProduct(IEnumerable<ProductInformation> products)
        {
            foreach (var product in products)
                _rules.AddRange(ProductManifestReader.ProductManifestFileReader(product.ProductManifestStream).FeaturesInfo);
        }

        // A licence that could not be read reaches here as null and gives nothing.
        public void AddLicense(IEnumerable<LicenseInformation> licenses) => _licenses.AddRange(licenses.Where(l => l != null));

        public SystemSettings GetSettings => new SystemSettings { Features = _selected.ToList() };

        public FeatureSelection SetFeature(Feature feature)
        {
            var selectedIds = new HashSet<string>(_selected.Select(f => f.FeatureId));
            var rules = _rules.Where(r => r.Id == feature.FeatureId).ToList();
            var counts = _licenses.Where(l => l.FeatureCounts.ContainsKey(feature.FeatureId)).Select(l => l.FeatureCounts[feature.FeatureId]).ToList();

            var status = SelectionStatus.Selected;
            if (rules.Any(r => r.Requires.Any(id => !selectedIds.Contains(id))))
                status = SelectionStatus.ConstraintMissing;
            else if (rules.Any(r => r.Excludes.Any(selectedIds.Contains)))
                status = SelectionStatus.Conflict;
            else if (counts.Any() && _selected.Count(f => f.FeatureId == feature.FeatureId) >= counts.Sum())
                status = SelectionStatus.LicenseCountExceeded;
            else
                _selected.Add(feature);
            return new FeatureSelection { Status = status };
        }
    }

    /// <summary>
    /// Stand-in for the virtual controller installer: writes the system's description.
    /// </summary>
    public class RobInstallManager
    {
        public void CreateVirtualController(ControllerSystem system, string location, string unpackedPath)
        {
            var systemDir = Path.Combine(location, system.Name);
            Directory.CreateDirectory(systemDir);
            new XDocument(new XElement("System",
                new XElement("SystemName", system.Name),
                new XElement("UsedMedia", system.GetProducts().Select(p => new XElement("Media",
                    new XAttribute("name", p.ProductIdentity.Name),
                    new XAttribute("version", p.ProductIdentity.Version),
                    new XAttribute("path", Path.Combine(unpackedPath, p.ProductIdentity.ToString()))))),
                new XElement("Features", (system.SelectedSettings?.Features ?? Enumerable.Empty<Feature>()).Select(f =>
                    new XElement("Feature", new XAttribute("id", f.FeatureId), new XAttribute("robot", f.Robot)))),
                new XElement("Licenses", system.GetLicenses().Where(l => l != null).Select(l =>
                    new XElement("License", new XAttribute("serial", l.SerialNumber))))))
                .Save(Path.Combine(systemDir, "system.xml"));
            File.WriteAllText(Path.Combine(systemDir, "rw6system.xml"), "");
        }
    }

    public class InstallProductContext
    {
        internal ProductInformation Product { get; set; }

        internal string SourceDirectory { get; set; }
    }

    /// <summary>
    /// Stand-in for the product installer: installing lays the product's folder, with its manifest
    /// and licences, under the destination.
    /// </summary>
    public class ProductInstallationManager
    {
        private readonly string _destination;
        private int _progress;

        public ProductInstallationManager(string destination)
        {
            _destination = destination;
        }

        public InstallProductContext GetInstallProductContext(ProductInformation product) => new InstallProductContext { Product = product };

        public void PrepareInstallation(InstallProductContext context, string sourceDirectory) => context.SourceDirectory = sourceDirectory;

        public void Install(InstallProductContext context)
        {
            var target = Path.Combine(_destination, context.Product.ProductIdentity.ToString());
            Directory.CreateDirectory(target);
            var files = Directory.GetFiles(context.SourceDirectory, "*.rlf").Concat(new[] { context.Product.ManifestPath });
            foreach (var file in files)
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
            _progress = 100;
        }

        public int PollOnInstallationProgress() => _progress;
    }
}
