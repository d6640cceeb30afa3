/*
 * Reads controller system and backup folders, restores a backup onto a virtual controller, and
 * checks version and media prerequisites. GetBackupInfo accepts a folder only if it holds
 * BACKINFO/version.xml, then reads its system.xml through GetSystemInfo, whose RobotWare version
 * feeds CheckBackupCompatibility. RestoreBackup starts a virtual controller from a system folder,
 * stops RAPID, restores under execution mastership and shuts the controller down, releasing
 * whatever it had started if a step throws. CheckVersion is the min/max version gate the template
 * code also uses, and EnsureUsedMedia reports the first media folder it can neither find nor
 * rebuild from a package.
 */
namespace RobotStudio.Services.Systems
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Xml.Linq;
    using DRAVEVIO.Robotics.RobotStudio;
    using DRAVEVIO.Robotics.RobotStudio.Diagnostics;
    using RobotStudio.Services.RobApi;
    using RobotStudio.Services.Systems.Gandalf;

    public static class SystemHelper
    {
        /// <summary>
        /// Returns null when BACKINFO/version.xml is absent, so a plain system folder that has a
        /// system.xml is not taken for a backup.
        /// </summary>
        public static SystemInfo GetBackupInfo(string backupPath)
        {
            if (!File.Exists(Path.Combine(backupPath, "BACKINFO", "version.xml")))
                return null;

            return GetSystemInfo(backupPath);
        }

        /// <summary>
        /// Returns null when system.xml is missing, when it has no SystemName element, or when no
        /// Media entry is named RobotWare; a missing UsedMedia element or a Media without a name
        /// attribute throws instead.
        /// </summary>
        public static SystemInfo GetSystemInfo(string systemPath)
        {
            var systemXml = Path.Combine(systemPath, "system.xml");

            if (!File.Exists(systemXml)) return null;

            var systemInfo = new SystemInfo();

            var systemDoc = XDocument.Load(systemXml);

            var systemName = systemDoc.Root.Element("SystemName");

            if (systemName == null)
                return null;

            systemInfo.SystemName = systemName.Value;

            var rwMedia = systemDoc.Root.Element("UsedMedia").Elements("Media").Where(e => e.Attribute("name").Value == "RobotWare").FirstOrDefault();

            if (rwMedia == null)
                return null;

            // The TryParse result is not checked, so an unparsable version string still yields a
            // SystemInfo.
            RobMediaVersion.TryParse(rwMedia.Attribute("version").Value, out systemInfo.RobotWareVersion);
            systemInfo.RobotWarePath = rwMedia.Attribute("path").Value;

            return systemInfo;
        }

        /// <summary>
        /// False when no RobotWare is given or the path is not a readable backup; otherwise
        /// RobotWareHelper compares the backup's RobotWare version with the target's.
        /// </summary>
        public static bool CheckBackupCompatibility(string backupPath, RobotWareInfo robotWareInfo)
        {
            if (robotWareInfo == null)
                return false;

            var backupInfo = GetBackupInfo(backupPath);

            if (backupInfo == null)
                return false;

            return RobotWareHelper.CheckVersionCompatibility(backupInfo.RobotWareVersion, robotWareInfo.Version);
        }

        /// <summary>
        /// The virtual controller is stopped again after a successful restore, so the method leaves
        /// nothing running whether it succeeds or fails.
        /// </summary>
        public static async Task RestoreBackup(string systemPath, string backupPath)
        {
            // systemId and conn record what has been started; each is reset to null once released
            // so the catch block only cleans up what is still open.
            string systemId = null;
            RobControllerConnection conn = null;
            try
            {
                systemId = (await RobVcFactory.StartVC(systemPath)).SystemId;
                conn = await RobControllerConnection.Connect(systemId);
                await conn.Login(RobCredentials.DefaultLocal);
                // Set before the mastership request below so that request follows this policy.
                conn.Mastership.Policy = RobMastershipPolicy.RequestWithSWAP;
                RobControllerExecutionState execState = await conn.Rapid.GetControllerExecutionState();
                // The restore only runs with RAPID stopped; the stop keeps the program pointer,
                // and the state is polled every 200 ms until it reports Stopped, with no time
                // limit.
                if (execState != RobControllerExecutionState.Stopped)
                {
                    await conn.Rapid.StopExecution(RobStopMode.CycleKeepPP);
                    while (execState != RobControllerExecutionState.Stopped)
                    {
                        await Task.Delay(200);
                        execState = await conn.Rapid.GetControllerExecutionState();
                    }
                }
                await conn.Mastership.ExecuteWithResourceAsync(RobMastershipResource.Execution, () =>
                {
                    return conn.GetRobServices().RestoreAsync(backupPath);
                });
                // The connection is disposed before the controller it belongs to is stopped.
                await conn.DisposeAsync();
                conn = null;
                await RobVcFactory.StopVC(systemId, true);
                systemId = null;
            }
            catch
            {
                // cleanup in case of premature exit
                if (conn != null)
                {
                    // Cleanup failures are logged and swallowed so that the original exception is
                    // what the rethrow below passes on.
                    try { await conn.DisposeAsync(); }
                    catch (Exception e2) { ApplicationLogger.LogException(e2, verbose: false); }
                }
                if (systemId != null)
                {
                    try { await RobVcFactory.StopVC(systemId, true); }
                    catch (Exception e2) { ApplicationLogger.LogException(e2, verbose: false); }
                }
                throw;
            }
        }

        /// <summary>
        /// Treats minVer as inclusive and maxVer as exclusive: with minVer 7.0 and maxVer 7.5,
        /// version 7.0 passes and 7.5 fails. An absent attribute sets no bound; an unparsable one
        /// throws ApplicationException.
        /// </summary>
        public static bool CheckVersion(XElement elem, RobMediaVersion rwVer)
        {
            var minVer = elem.Attribute("minVer");
            if (minVer != null)
            {
                RobMediaVersion ver;
                if (!RobMediaVersion.TryParse(minVer.Value, out ver))
                    throw new ApplicationException("Invalid version attribute in template file: " + minVer.Value);
                if (rwVer < ver)
                    return false;
            }

            var maxVer = elem.Attribute("maxVer");
            if (maxVer != null)
            {
                RobMediaVersion ver;
                if (!RobMediaVersion.TryParse(maxVer.Value, out ver))
                    throw new ApplicationException("Invalid version attribute in template file: " + maxVer.Value);
                if (rwVer >= ver)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Returns "name version" for the first Media entry whose folder is missing and could not
        /// be rebuilt, or null when all are present or when anything throws, since every exception
        /// is logged and swallowed.
        /// </summary>
        public static async Task<string> EnsureUsedMedia(string systemPath)
        {
            try
            {
                string systemXml = Path.Combine(systemPath, "system.xml");
                // The rw6system.xml marker decides whether a missing media folder may be recovered
                // by unpacking an installed package.
                bool isRW6 = File.Exists(Path.Combine(systemPath, "rw6system.xml"));
                var systemDoc = XDocument.Load(systemXml);
                foreach (var media in systemDoc.Root.Element("UsedMedia").Elements("Media"))
                {
                    var mediaPath = media.Attribute("path").Value;
                    if (Directory.Exists(mediaPath) == false)
                    {
                        var missing = true;
                        var mediaName = media.Attribute("name").Value;
                        var mediaVersion = media.Attribute("version").Value;

                        if (isRW6)
                        {
                            // Check if media exists as an rpk
                            var info = ( await RpkStore.GetAllAsync(null, mediaVersion)).FirstOrDefault(r => r.IsPackageComponentAvailable && string.Equals(r.ProductInformation.ProductIdentity.Name, mediaName));
                            if (info != null)
                            {
                                try
                                {
                                    // Unpacks into the expected media path, split into parent
                                    // folder and folder name; a failed unpack is only logged and
                                    // leaves the media counted as missing.
                                    await RpkInstallDelete.Unpack(info, null, Path.GetDirectoryName(mediaPath), Path.GetFileName(mediaPath));
                                    missing = false;
                                }
                                catch (UnauthorizedAccessException uae)
                                {
                                    Logger.AddMessage(new LogMessage(uae.Message, LogMessageSeverity.Error));
                                }
                                catch (Exception e)
                                {
                                    ApplicationLogger.LogException(e);
                                }
                            }
                        }

                        if (missing)
                        {
                            return $"{mediaName} {mediaVersion}";
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ApplicationLogger.LogException(e);
            }
            return null;
        }



        public static bool IsSolutionVc(this RobControllerConnection conn)
        {
            // True only for a virtual controller whose system folder lies under the active
            // solution folder, compared without regard to case; a sibling folder whose name
            // begins with the solution folder's does not count.
            return (conn != null) &&
                (conn.ControllerInfo.Type == RobCtrlType.VirtualController) &&
                (!string.IsNullOrEmpty(Solution.ActiveSolutionFolder)) &&
                (conn.ControllerInfo.VCSystemPath.StartsWith(Solution.ActiveSolutionFolder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Filled by GetSystemInfo; the fields are public so TryParse can write RobotWareVersion
    /// through its out parameter.
    /// </summary>
    public class SystemInfo
    {
        public RobMediaVersion RobotWareVersion;
        public string SystemName;
        public string RobotWarePath;
    }

    public class RobotWareMissingException : Exception
    {
        public RobotWareMissingException() : base()
        {}
    }

    public class MissingMediaException : Exception
    {
        public string MediaName { get; private set; }

        /// <summary>
        /// Keeps the name of the media that could not be found beside the message.
        /// </summary>
        public MissingMediaException(string message, string mediaName, Exception innerException)
            : base(message, innerException)
        {
            this.MediaName = mediaName;
        }
    }

    public class MissingProductException : Exception
    {
        public string ProductName { get; private set; }

        /// <summary>
        /// Keeps the name of the product that could not be found beside the message.
        /// </summary>
        public MissingProductException(string message, string productName, Exception innerException)
            : base(message, innerException)
        {
            this.ProductName = productName;
        }
    }
}
