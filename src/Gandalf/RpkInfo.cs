using System;
using System.IO;
using System.Linq;
using DRAVEVIO.Robotics.RIM;
using DRAVEVIO.Robotics.RobotStudio.Diagnostics;
using RobotStudio.API.Internal.ExtensionManagement;
using RobotStudio.Services.RobApi;

namespace RobotStudio.Services.Systems.Gandalf
{
    /// <summary>
    /// Basic information of a RobotWare installation media (*.rpk).
    /// </summary>
    public class RpkInfo
    {
        private ProductInformation _productInformation;

        /// <summary>
        /// Gets the package component (null if not packed).
        /// </summary>
        public PackageComponent PackageComponent { get; set; }

        /// <summary>
        /// Gets the unpacked directory (null if not unpacked).
        /// </summary>
        public DirectoryInfo UnpackedDirectory { get; set; }

        /// <summary>
        /// Gets the RobotWare version.
        /// </summary>
        public RobMediaVersion Version { get; set; }

        /// <summary>
        /// Gets the product id.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Gets the version name.
        /// </summary>
        public string VersionName { get; set; }

        /// <summary>
        /// Gets if unpacked.
        /// </summary>
        public bool IsUnpacked
        {
            get
            {
                return UnpackedDirectory != null;
            }
        }

        /// <summary>
        /// Gets if the package component exists.
        /// </summary>
        public bool IsPackageComponentAvailable
        {
            get
            {
                return PackageComponent != null;
            }
        }

        /// <summary>
        /// Gets the product information.
        /// </summary>
        public ProductInformation ProductInformation
        {
            get
            {
                if (_productInformation == null)
                {
                    if (IsUnpacked)
                    {
                        // Loaded lazily and cached; an unpacked directory wins over the package
                        // file, and only its first *.rmf manifest is used, so the directory must
                        // hold at least one.
                        _productInformation = new ProductInformation(UnpackedDirectory.GetFiles("*.rmf").First().FullName);
                    }
                    else
                    {
                        // Reached only when not unpacked, so PackageComponent must then be set or
                        // this throws.
                        _productInformation = new ProductInformation(PackageComponent.FullPath);
                    }
                }

                return _productInformation;
            }
        }

        public override string ToString()
        {
            return string.Format("{0} {1} ({2})", Id, Version, IsUnpacked ? "Unpacked" : "Packed");
        }

        public override bool Equals(object obj)
        {
            var rpk = obj as RpkInfo;
            return Equals(rpk);
        }

        public bool Equals(RpkInfo rpk)
        {
            if (rpk == null)
            {
                return false;
            }
            // Identity is product id plus version only, so a packed and an unpacked copy of the
            // same release compare equal; this is what lets RpkStore pair them up.
            return Id == rpk.Id && Version == rpk.Version;
        }

        public override int GetHashCode()
        {
            // Id must be non-null here; an unreadable version is null and hashes as 0.
            int hash1 = Id.GetHashCode();
            int hash2 = Version?.GetHashCode() ?? 0;
            return (hash1 ^ hash2).GetHashCode();
        }
    }
}
