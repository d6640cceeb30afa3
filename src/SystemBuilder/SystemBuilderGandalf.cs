/*
 * Builds virtual controller systems for Gandalf RobotWare, either from a template's feature list
 * or from a backup folder. Both paths create a ControllerSystem, add licenses and products to it,
 * then select features through a SettingsManager, which retries features whose prerequisites are
 * not yet selected. Required product packages are then unpacked, with progress posted back to the
 * synchronization context captured at the start. RobInstallManager then creates the virtual
 * controller under the system's parent folder. The backup path also starts the new controller and
 * can restore the backup into it.
 */
using DRAVEVIO.Robotics.RIM;
using DRAVEVIO.Robotics.RobotStudio;
using DRAVEVIOInternal.GUISupport;
using RobotStudio.Services.RobApi;
using RobotStudio.Services.Systems.Gandalf;
using RobotStudio.Services.Systems.TemplateSystems;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace RobotStudio.Services.Systems.SystemBuilder
{
    public class SystemBuilderGandalf : ISystemBuilder
    {
        /// <summary>
        /// Rejects an existing target folder, then uses the given RobotWare or, when none is given,
        /// the latest Gandalf RobotWare. The template is cast directly, so it must be a
        /// TemplateSystemGandalf.
        /// </summary>
        public async Task CreateSystemFromTemplateAsync(TemplateSystem template, string systemPath,
            RobotWareInfo robotWareInfo, Action<object> optionsCallback)
        {
            if (Directory.Exists(systemPath))
                throw new ArgumentException("Directory already exists.");

            RpkInfo rw;
            if (robotWareInfo != null)
                rw = robotWareInfo.RpkInfo;
            else
                rw = await GandalfRobotWareManager.GetLatestGandalfRobotWareAsync();
            await CreateSystemAsync(((TemplateSystemGandalf) template).Features, systemPath, rw.Version, optionsCallback);
        }

        /// <summary>
        /// Resolves the RobotWare for the version, then builds and fills the controller system. The
        /// caller can adjust the system through the callback, and then the products are unpacked
        /// and the controller is created on a worker thread.
        /// </summary>
        public async Task CreateSystemAsync(IEnumerable<Feature> options, string systemPath, RobMediaVersion robotWareVersion,
            Action<object> optionsCallback)
        {
            var gandalfRobotWareInfo = await GandalfRobotWareManager.GetRobotWareAsync(robotWareVersion);
            // Missing RobotWare is logged, and the method returns without creating anything or
            // throwing.
            if (gandalfRobotWareInfo == null)
            {
                Logger.AddMessage(new LogMessage(Resource.NoRobotWare, LogMessageSeverity.Error));
                return;
            }

            // The last non-empty segment between backslashes is the system name, so "C:\Sys\Abc\"
            // gives "Abc".
            var systemName = systemPath.Split(new[] { "\\" }, StringSplitOptions.RemoveEmptyEntries).Last();
            // The name is cut from the end after any trailing backslash: "C:\Sys\Abc\" gives "C:\Sys\".
            var systemLocation = systemPath.Remove(systemPath.TrimEnd('\\').Length - systemName.Length);

            var controllerSystem = new ControllerSystem(systemName, String.Empty);
            PrepareSystem(controllerSystem, options, gandalfRobotWareInfo);

            // The callback runs after features are selected and before unpacking, so any products
            // it adds to the system are the ones unpacked and installed.
            optionsCallback?.Invoke(controllerSystem);

            var unpackedPath = await UnpackRequiredProductsAsync(controllerSystem);
            // A null unpack result falls back to the parent of the RobotWare's already-unpacked
            // directory.
            if (unpackedPath == null)
                unpackedPath = gandalfRobotWareInfo.UnpackedDirectory.Parent.FullName;
            var robInstallManager = new RobInstallManager();
            // Creation runs on the thread pool so the calling thread is not blocked.
            await Task.Run(() => robInstallManager.CreateVirtualController(controllerSystem, systemLocation, unpackedPath));
        }

        /// <summary>
        /// Unpack RPK files for the given system.
        /// </summary>
        /// <returns>Parent path to unpacked folders</returns>
        public static async Task<string> UnpackRequiredProductsAsync(ControllerSystem controllerSystem)
        {
            return await UnpackRequiredProductsAsync(controllerSystem.GetProducts());
        }

        /// <summary>
        /// Progress reports are posted to the context captured at call time. The progress pane is
        /// overridden only on the first report, so a run that reports nothing never touches or
        /// resets the bar.
        /// </summary>
        private static async Task<string> UnpackRequiredProductsAsync(IEnumerable<ProductInformation> products)
        {
            var progressStarted = false;
            var syncCtx = SynchronizationContext.Current;
            Action<double> progress = (p) =>
            {
                syncCtx.Post(_ =>
                {
                    if (!progressStarted)
                    {
                        progressStarted = true;
                        ProgressPane.OverrideProgressBar(Resource.UnpackingProducts, false);
                    }
                    ProgressPane.OnProgress(p);
                }, null);
            };

            var unpackParent = await RpkInstallDelete.UnpackProductsAsync(products, progress,
                (msg) => Logger.AddMessage(string.Format(Resource.UnpackingFormat, msg)));
            // The bar is reset only if an earlier posted report has set the flag.
            if (progressStarted)
                ProgressPane.ResetProgressBar();
            return unpackParent;
        }

        /// <summary>
        /// Seeds the system with one virtual license and the RobotWare product, both taken from the
        /// same RpkInfo, before any features are selected.
        /// </summary>
        public static void PrepareSystem(ControllerSystem controllerSystem, IEnumerable<Feature> options, RpkInfo robotWareInfo)
        {
            var license = LicenseHelper.GetVirtualLicense(robotWareInfo);

            var licenses = new List<LicenseInformation>();
            licenses.Add(license);

            var products = new List<ProductInformation>();
            products.Add(robotWareInfo.ProductInformation);

            PrepareSystemInternal(controllerSystem, options, licenses, products);
        }

        /// <summary>
        /// Licenses and products go in before features because feature selection builds its
        /// SettingsManager from what the system already holds.
        /// </summary>
        private static void PrepareSystemInternal(ControllerSystem controllerSystem, IEnumerable<Feature> options,
            IEnumerable<LicenseInformation> licenses, IEnumerable<ProductInformation> products)
        {
            foreach (var license in licenses)
                controllerSystem.AddLicense(license);

            foreach (var product in products)
                AddProduct(controllerSystem, product);

            // A null option list leaves SelectedSettings untouched.
            if (options != null)
                SelectFeatures(controllerSystem, options);
        }

        /// <summary>
        /// Creates a manager from the system's products and licenses and replays any features
        /// already selected, so that new selections are checked against them.
        /// </summary>
        public static SettingsManager GetSettingsManager(ControllerSystem controllerSystem)
        {
            var settingsManager = new SettingsManager(controllerSystem.GetProducts(), controllerSystem.GetLicenses());
            if (controllerSystem.SelectedSettings != null)
                InsertFeatures(controllerSystem.SelectedSettings.Features, settingsManager);

            return settingsManager;
        }

        /// <summary>
        /// Adds the features on top of the current selection and stores the combined result back on
        /// the system.
        /// </summary>
        public static void SelectFeatures(ControllerSystem controllerSystem, IEnumerable<Feature> features)
        {
            var settingsManager = GetSettingsManager(controllerSystem);
            InsertFeatures(features, settingsManager);
            controllerSystem.SelectedSettings = settingsManager.GetSettings;
        }

        /// <summary>
        /// Inserts features in repeated passes so their order does not matter. For example, with B
        /// requiring A and input [B, A], pass one skips B and inserts A, pass two inserts B, and
        /// pass three has nothing left and stops. Conflicts and license-count overruns throw at
        /// once.
        /// </summary>
        private static void InsertFeatures(IEnumerable<Feature> features, SettingsManager settingsManager)
        {
            var remaining = new List<Feature>(features);
            bool insertedAny;
            do
            {
                insertedAny = false;
                var couldNotInsert = false;
                // Iterates a copy because features that succeed are removed from the list inside
                // the loop.
                foreach (var feature in remaining.ToArray())
                {
                    // Any status not listed here, including success, falls through to removal and
                    // counts as inserted.
                    switch (settingsManager.SetFeature(feature).Status)
                    {
                        case SelectionStatus.ConstraintMissing:
                            couldNotInsert = true;
                            continue;
                        case SelectionStatus.Conflict:
                            throw new Exception("Feaure " + feature.FeatureId + " is conflict with already selected features");
                        case SelectionStatus.LicenseCountExceeded:
                            throw new Exception("Feaure " + feature.FeatureId + " can not be selected more times than defined in the license");

                    }
                    remaining.Remove(feature);
                    insertedAny = true;
                }
                // Throws only when a pass made no progress while a feature was still blocked, and
                // names the first blocked feature. An empty remaining list leaves both flags false
                // and ends the loop.
                if (couldNotInsert && !insertedAny)
                    throw new Exception("Feaure " + remaining.First().FeatureId + " is requiring more features.");
            } while (insertedAny);
        }

        /// <summary>
        /// A backup counts as Gandalf when its BACKINFO folder holds controller.rsf, which is the
        /// file AddOptionsFromBackup later reads.
        /// </summary>
        public static bool IsGandalfBackup(string backupPath)
        {
            var controllerConfiguration = Path.Combine(backupPath, @"BACKINFO\controller.rsf");
            return File.Exists(controllerConfiguration);
        }

        public async Task CreateSystemFromBackupAsync(SystemFromBackupSpecification specification, RobControllerConnection conn)
        {
            await CreateSystemFromBackupAsync(specification);
        }

        /// <summary>
        /// Builds the system from the specification's products plus the licenses and settings read
        /// from the backup. It then creates the controller, starts it online and, if requested,
        /// restores the backup into it.
        /// </summary>
        public async Task CreateSystemFromBackupAsync(SystemFromBackupSpecification specification)
        {
            var gandalfSpecification = specification as SystemFromBackupSpecificationGandalf;
            var controllerSystem = new ControllerSystem(specification.SystemName, String.Empty);
            // Products and licenses must be added first, because AddOptionsFromBackup feeds the
            // system's current licenses and products into its SettingsManager.
            AddProducts(gandalfSpecification, controllerSystem);
            AddLicensesFromBackup(specification.BackupPath, controllerSystem);
            AddOptionsFromBackup(specification.BackupPath, controllerSystem);

            var unpackedPath = await UnpackRequiredProductsAsync(controllerSystem);
            // Without an unpack result, the already-unpacked store copy of the first listed
            // product supplies the path. First throws if either the product list or the store
            // lookup is empty.
            if (unpackedPath == null)
            {
                var rpkToUnpack = gandalfSpecification.Products.First();
                var unpackedRpks = await RpkStore.FindUnpackedAsync(rpkToUnpack.ProductInformation.Id, rpkToUnpack.ProductInformation.ProductIdentity.Version);
                unpackedPath = unpackedRpks.First().UnpackedDirectory.Parent.FullName;
            }

                var robInstallManager = new RobInstallManager();
            await Task.Run(() => robInstallManager.CreateVirtualController(controllerSystem, specification.SystemParentPath, unpackedPath));

            // The controller is started online before any restore, and both use the same system
            // path.
            await RobVcFactory.StartVC(specification.SystemPath, VCStartType.Online);
            
            if (specification.RestoreBackup)
                await SystemHelper.RestoreBackup(specification.SystemPath, specification.BackupPath);
        }

        private static void AddProducts(SystemFromBackupSpecificationGandalf specification, ControllerSystem controllerSystem)
        {
            var products = specification.Products;
            foreach (var product in products)
                AddProduct(controllerSystem, product.ProductInformation);
        }

        private static void AddLicensesFromBackup(string backupPath, ControllerSystem controllerSystem)
        {
            // Every file in BACKINFO\license becomes a license, and a missing folder makes
            // GetFiles throw.
            var licensesPath = Path.Combine(backupPath, @"BACKINFO\license");
            var licenses = Directory.GetFiles(licensesPath);
            foreach (var license in licenses)
                controllerSystem.AddLicense(new LicenseInformation(license));
        }

        private void AddOptionsFromBackup(string backupPath, ControllerSystem controllerSystem)
        {
            // Settings are inserted product by product into one shared manager. A setting can
            // therefore rely on settings from earlier Product elements, but a dependency on a
            // later one makes InsertFeatures throw.
            var rsfDoc = XDocument.Load(Path.Combine(backupPath, @"BACKINFO\controller.rsf"));
            var products = rsfDoc.Descendants("Product");
            var settingsManager = new SettingsManager();
            settingsManager.AddLicense(controllerSystem.GetLicenses());
            settingsManager.AddProduct(controllerSystem.GetProducts());
            foreach (var product in products)
                SelectOptions(product, settingsManager);
            controllerSystem.SelectedSettings = settingsManager.GetSettings;
        }

        /// <summary>
        /// Reads each Setting's id and robot attributes. A missing attribute or a non-numeric robot
        /// value throws.
        /// </summary>
        private void SelectOptions(XElement product, SettingsManager settingsManager)
        {
            var features = new List<Feature>();
            var featureNodes = product.Descendants("Setting");
            foreach (var option in featureNodes)
            {
                var featureId = option.Attribute("id").Value;
                var robot = int.Parse(option.Attribute("robot").Value);
                var feature = new Feature(featureId, robot);
                features.Add(feature);
            }
            InsertFeatures(features, settingsManager);
        }

        /// <summary>
        /// Copying is handed entirely to RobInstall.
        /// </summary>
        public async Task CopySystemAsync(string existingSystemPath, string newSystemPath)
        {
            await RobInstall.CopySystem(existingSystemPath, newSystemPath);
        }

        /// <summary>
        /// Add product to controller.
        /// </summary>
        public static void AddProduct(ControllerSystem controllerSystem, ProductInformation product)
        {
            var products = controllerSystem.GetProducts();

            if (products.Any())
            {
                var extractedFolder = new DirectoryInfo(products.First().ProductPayloadPath).Parent.FullName;
                var extractedFolderNew = new DirectoryInfo(product.ProductPayloadPath).Parent.FullName;

                extractedFolder.Equals(extractedFolderNew, StringComparison.OrdinalIgnoreCase);
            }
            controllerSystem.AddProduct(product);
        }

    }
}
