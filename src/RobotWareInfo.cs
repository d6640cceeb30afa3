namespace RobotStudio.Services.Systems
{
    using RobotStudio.Services.RobApi;
    using RobotStudio.Services.Systems.Gandalf;

    /// <summary>
    /// A RobotWare to build systems with: a Gandalf distribution or an RW5 installation media.
    /// </summary>
    public class RobotWareInfo
    {
        public RobotWareInfo(RpkInfo rpkInfo)
        {
            RpkInfo = rpkInfo;
        }

        public RobotWareInfo(RobInstallMedia robInstallMedia)
        {
            RobInstallMedia = robInstallMedia;
        }

        public bool IsGandalf => RpkInfo != null;

        public RpkInfo RpkInfo { get; }

        public RobInstallMedia RobInstallMedia { get; }

        public RobMediaVersion Version => IsGandalf ? RpkInfo.Version : RobInstallMedia.Version;

        /// <summary>
        /// The unpacked folder of a Gandalf RobotWare, the media folder of an RW5 one.
        /// </summary>
        public string Path => IsGandalf ? RpkInfo.UnpackedDirectory?.FullName : RobInstallMedia.Path;
    }

    public static class RobotWareHelper
    {
        /// <summary>
        /// A backup fits a RobotWare of the same major and minor version.
        /// </summary>
        public static bool CheckVersionCompatibility(RobMediaVersion backupVersion, RobMediaVersion robotWareVersion)
        {
            return backupVersion.Major == robotWareVersion.Major && backupVersion.Minor == robotWareVersion.Minor;
        }
    }
}
