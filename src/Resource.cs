/*
 * Fixed English texts for messages, each a get-only property that returns one literal. Texts
 * holding {0}, {1} or {2} are composite format strings, to be filled with as many arguments as
 * their highest placeholder index plus one.
 */
namespace RobotStudio.Services.Systems
{
    /// <summary>
    /// The library's user-facing texts.
    /// </summary>
    internal static class Resource
    {
        internal static string NoRobotWare => "No RobotWare of the requested version is installed.";
        internal static string UnpackingProducts => "Unpacking products";
        internal static string UnpackingFormat => "Unpacking {0}";
        internal static string MissingVirtualLicense => "The virtual license {0} is missing.";
        internal static string FoundAlternativeVirtualLicense => "Using the license {0} instead.";
        internal static string CorruptLicenseFile => "The license file {0} is corrupt: {1}";
        /// <summary>
        /// Needs three format arguments: string.Format with fewer throws a FormatException.
        /// </summary>
        internal static string NoCompatibleProductDistribution => "No distribution of {0} is compatible with {1} {2}.";
        internal static string InvalidVersion => "The product {0} has an invalid version.";
    }
}
