/*
 * Finds and loads the virtual license for a product distribution. GetVirtualLicense first looks
 * for the file named by VirtualLicenseFormat next to the package component and then in the
 * unpacked directory. If neither exists, it logs a warning and searches the same directories for
 * any .rlf file, preferring a likely virtual one. If that search also fails it throws
 * ArgumentException; otherwise it parses the file through LoadLicense.
 */
using System;
using System.IO;
using System.Linq;
using DRAVEVIO.Robotics.RIM;
using DRAVEVIO.Robotics.RobotStudio;

namespace RobotStudio.Services.Systems.Gandalf
{
	/// <summary>
	/// Helper class for loading license files
	/// </summary>
	public class LicenseHelper
	{
		#region Virtual Licenses

		/// <summary>
		/// {0} is the product id, so id "X" gives "virtual.X.rlf".
		/// </summary>
		private const string VirtualLicenseFormat = "virtual.{0}.rlf";

		public static LicenseInformation GetVirtualLicense(RpkInfo productDistribution)
		{
			string licenseFileName = GetVirtualLicenseFileName(productDistribution);

			string licenseFilePath = GetLicenseFromStandardPaths(productDistribution, licenseFileName);

			// An empty path means neither source directory was available; only then, or when the
			// file is absent, does the fallback search run.
			if (string.IsNullOrEmpty(licenseFilePath) || !File.Exists(licenseFilePath))
			{
				Logger.AddMessage(new LogMessage(string.Format(Resource.MissingVirtualLicense, licenseFileName), LogMessageSeverity.Warning));
				licenseFilePath = ResolveMissingVirtualLicense(productDistribution);

				if (string.IsNullOrEmpty(licenseFilePath) || !File.Exists(licenseFilePath))
				{
					throw new ArgumentException("Could not find a virtual license file");
				}
				else
				{
					Logger.AddMessage(new LogMessage(string.Format(Resource.FoundAlternativeVirtualLicense, licenseFilePath), LogMessageSeverity.Information));
				}

			}

			// The result can be null when the file exists but fails to parse, because LoadLicense
			// logs the error instead of throwing.
			return LoadLicense(licenseFilePath);
		}

		private static string GetVirtualLicenseFileName(RpkInfo productDistribution)
		{
			return string.Format(VirtualLicenseFormat, productDistribution.ProductInformation.Id);
		}

		private static string GetLicenseFromStandardPaths(RpkInfo productDistribution, string licenseFileName)
		{
			string licenseFilePath = string.Empty;
			// The package component's directory takes precedence; the unpacked directory is only
			// tried when that path is empty or has no such file.
			if (productDistribution.IsPackageComponentAvailable)
			{
				licenseFilePath = Path.Combine(Path.GetDirectoryName(productDistribution.PackageComponent.FullPath), licenseFileName);
			}
			if (string.IsNullOrEmpty(licenseFilePath) || !File.Exists(licenseFilePath))
			{
				if (productDistribution.IsUnpacked)
				{
					licenseFilePath = Path.Combine(productDistribution.UnpackedDirectory.FullName, licenseFileName);
				}
			}
			// Returns an empty string when neither flag is set, or the last candidate path even if
			// it does not exist; the caller checks existence.
			return licenseFilePath;
		}

		private static string ResolveMissingVirtualLicense(RpkInfo productDistribution)
		{
			if (productDistribution.IsPackageComponentAvailable)
			{
				string license = ResolveMissingVirtualLicense(Path.GetDirectoryName(productDistribution.PackageComponent.FullPath));
				if (!string.IsNullOrEmpty(license))
					return license;
			}
			if (productDistribution.IsUnpacked)
			{
				string license = ResolveMissingVirtualLicense(productDistribution.UnpackedDirectory.FullName);
				if (!string.IsNullOrEmpty(license))
					return license;
			}
			return null;
		}


		private static string ResolveMissingVirtualLicense(string path)
		{
			// The order of GetFiles is up to the file system, and it decides which file wins when
			// several qualify.
			var rlfFiles = Directory.GetFiles(path, "*.rlf");
			if (!rlfFiles.Any())
				return null;

			foreach (string rlfPath in rlfFiles)
			{
				// The test is on the full lowercased path, so a directory name containing
				// "virtual" also matches.
				if (rlfPath.ToLower().Contains("virtual"))
					return rlfPath;
				// Files that do not match by name are parsed here, and each corrupt one logs a
				// warning.
				var license = LoadLicense(rlfPath);
				if (license != null && license.SerialNumber == "VIRTUAL_USE")
					return rlfPath;
			}
			// When no file matches either rule, the first .rlf is returned whatever its contents.
			return rlfFiles.First();
		}

		private static LicenseInformation LoadLicense(string licenseFilePath)
		{
			try
			{
				return new LicenseInformation(licenseFilePath);
			}
			catch (Exception ex)
			{
				// The warning carries the path and the exception message.
				Logger.AddMessage(new LogMessage(string.Format(Resource.CorruptLicenseFile, licenseFilePath, ex.Message), LogMessageSeverity.Warning));
			}
			return null;
		}
		#endregion
	}
}
