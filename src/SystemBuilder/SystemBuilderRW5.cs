/*
 * Creates, copies and rebuilds RobotWare 5 controller systems through RobInstall. Template
 * creation takes the given RobotWare media or the newest media compatible with the template's
 * signature. It then generates a virtual key, creates the system, adds a drive module and hands
 * the system path to an optional callback. Backup creation reads keys from the backup's system.xml
 * and resolves media for keys with signature 1001 or 1002, locally or by download from a connected
 * real controller. It then builds the system and optionally restores the backup.
 */
using RobotStudio.Services.RobApi;
using RobotStudio.Services.Systems.TemplateSystems;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using System.Xml.Linq;

namespace RobotStudio.Services.Systems.SystemBuilder
{
    /// <summary>
    /// System builder for RobotWare 5.
    /// </summary>
    public class SystemBuilderRW5 : ISystemBuilder
    {
        /// <summary>
        /// Fails with ArgumentException before any RobInstall call if the target folder already
        /// exists.
        /// </summary>
        public async Task CreateSystemFromTemplateAsync(TemplateSystem template, string systemPath, RobotWareInfo robotWareInfo, Action<object> optionsCallback)
        {
            if (Directory.Exists(systemPath))
            {
                throw new ArgumentException("Directory already exists.");
            }

            var templateRW5 = template as TemplateSystemRW5;

            // A supplied robotWareInfo wins, but if its media is null the call still throws
            // RobotWareMissingException; no fallback lookup is made.
            var robotWare = (robotWareInfo != null ? robotWareInfo.RobInstallMedia : await GetRobotwareForTemplate(templateRW5))
                ?? throw new RobotWareMissingException();

            // Order matters: the key is generated from the media, the system is created with that
            // key, and the drive module is then added using the template's key.
            var path = await RobInstall.GenerateVirtualKey(robotWare.Path, templateRW5.IsPaint, RobInstallKeyType.Virtual);
            await RobInstall.CreateSystem(systemPath, path, robotWare.Path);
            await RobInstall.AddDriveModule(systemPath, templateRW5.Key, 1);

            if (optionsCallback != null)
            {
                optionsCallback(systemPath);
            }
        }

        public Task CopySystemAsync(string systemPath, string newSystemPath)
        {
            return RobInstall.CopySystem(systemPath, newSystemPath);
        }

        /// <summary>
        /// Passes no connection, so missing media is only searched for locally and never
        /// downloaded.
        /// </summary>
        public async Task CreateSystemFromBackupAsync(SystemFromBackupSpecification specification)
        {
            var specRW5 = specification as SystemFromBackupSpecificationRW5;

            await CreateSystemFromBackup(specification.SystemPath, specification.BackupPath, specRW5.RobotWareInfo.RobInstallMedia.Path, specRW5.AdditionalMediaPath, null);

            if (specification.RestoreBackup)
            {
                await SystemHelper.RestoreBackup(specification.SystemPath, specification.BackupPath);
            }
        }
        
        /// <summary>
        /// Same as the overload above, but the connection lets missing media be downloaded from a
        /// real controller.
        /// </summary>
        public async Task CreateSystemFromBackupAsync(SystemFromBackupSpecification specification, RobControllerConnection conn)
        {
            var specRW5 = specification as SystemFromBackupSpecificationRW5;

            await CreateSystemFromBackup(specification.SystemPath, specification.BackupPath, specRW5.RobotWareInfo.RobInstallMedia.Path, specRW5.AdditionalMediaPath, conn);

            if (specification.RestoreBackup)
            {
                await SystemHelper.RestoreBackup(specification.SystemPath, specification.BackupPath);
            }
        }

        /// <summary>
        /// Collects every Key element at any depth of system.xml into an array; throws if the file
        /// is missing or malformed.
        /// </summary>
        public static IEnumerable<string> GetKeysFromBackup(string backupDir)
        {
            var doc = XDocument.Load(Path.Combine(backupDir, "system.xml"));

            return doc.Descendants("Key").Select(elem => elem.Value).ToArray();
        }

        /// <summary>
        /// Only keys with signature 1001 or 1002 contribute media paths. Any lookup or download
        /// failure becomes a MissingMediaException naming the program, and the system is not
        /// created.
        /// </summary>
        public static async Task CreateSystemFromBackup(string systemPath, string backupDir, string robotWarePath, string mediaDownloadDir, RobControllerConnection connectionForDownload)
        {
            var keys = GetKeysFromBackup(backupDir);
            var additionalOptions = new List<string>();
            var keysInfo = await RobInstall.GetKeystringInfos(keys);
            foreach (var keyInfo in keysInfo)
            {
                if (keyInfo.SignatureNo == 1001 || keyInfo.SignatureNo == 1002)
                {
                    RobInstallMedia media;
                    try
                    {
                        media = await FindOrDownloadMedia(keyInfo, mediaDownloadDir, connectionForDownload);
                    }
                    catch (Exception ex)
                    {
                        throw new MissingMediaException($"Failed to locate/download media for '{keyInfo.ProgramName}'", keyInfo.ProgramName, ex);
                    }
                    additionalOptions.Add(media.Path);
                }
            }

            await RobInstall.CreateSystemFromBackup(systemPath, backupDir, robotWarePath, additionalOptions.ToArray());
        }

        /// <summary>
        /// A signature of -1 means it is read from the template's key instead.
        /// </summary>
        private async Task<RobInstallMedia> GetRobotwareForTemplate(TemplateSystemRW5 template)
        {
            var signature = template.Signature;

            if (signature == -1)
            {
                var info = await RobInstall.GetKeystringInfo(template.Key);
                signature = (int)info.SignatureNo;
            }

            return GetLatestCompatibleRobotWare(signature);
        }

        /// <summary>
        /// Returns the highest-version media of type "RobotWare" whose signatures include the given
        /// one, or null if none match.
        /// </summary>
        private static RobInstallMedia GetLatestCompatibleRobotWare(int signature)
        {
            return RobInstall.GetAllMedias().Where(m => m.Type == "RobotWare" && m.Signatures.Contains(signature)).OrderBy(m=>m.Version).LastOrDefault();
        }

        /// <summary>
        /// Searches installed media together with the download folder, matching the title
        /// case-insensitively and preferring the highest version.
        /// </summary>
        private static RobInstallMedia FindMedia(string programName, string mediaDownloadDir)
        {
            // select most recent media
            return RobInstall.GetAllMedias().Concat(RobInstall.GetAllMedias(mediaDownloadDir)).
                       Where(m => string.Equals(m.Title, programName, StringComparison.InvariantCultureIgnoreCase))
                       .OrderByDescending(m => m.Version).FirstOrDefault();
        }

        /// <summary>
        /// Media is downloaded only if it is not found locally, a download folder is given, and a
        /// connection to a non-virtual controller exists. Only the first storage device is listed,
        /// and the first entry whose name starts with the program name is taken.
        /// </summary>
        private static async Task<RobInstallMedia> FindOrDownloadMedia(KeyStringInfo key, string mediaDownloadDir, RobControllerConnection connectionForDownload)
        {
            // RobInstall returns empty ProgramName if the Key is a RobInstall option key
            if (key.ProgramName == "")
            {
                throw new ArgumentException("key.ProgramName cannot be empty.");
            }

            // See if we have the media locally
            var media = FindMedia(key.ProgramName, mediaDownloadDir);

            // Download the media from connected controller if found
            if (media == null && mediaDownloadDir != null && connectionForDownload != null && connectionForDownload.ControllerInfo.Type != RobCtrlType.VirtualController)
            {
                // See if the media exists on controller
                string mediapoolName = string.Empty;
                var drives = await connectionForDownload.GetStorageDevices();
                if (drives.Length > 0)
                {
                    var items = await connectionForDownload.FileTransfer.ListDirectory(drives[0].DeviceName);
                    foreach (var item in items)
                    {
                        if (item.Name.StartsWith(key.ProgramName, StringComparison.InvariantCultureIgnoreCase))
                        {
                            mediapoolName = item.Name;
                            break;
                        }
                    }
                }

                // If the media exists on the controller, copy it to the desktop and search for it again
                if (!string.IsNullOrEmpty(mediapoolName))
                {
                    Directory.CreateDirectory(mediaDownloadDir);
                    // TrimEnd prevents a doubled separator when the device name already ends in
                    // "/".
                    var mediaPath = $"{drives[0].DeviceName.TrimEnd('/')}/{mediapoolName}";
                    // The media lands in "<mediaDownloadDir>\<entry name>", which FindMedia
                    // includes on the repeated search.
                    await connectionForDownload.FileTransfer.GetDirectory(mediaPath, Path.Combine(mediaDownloadDir, mediapoolName));
                    media = FindMedia(key.ProgramName, mediaDownloadDir);
                }
            }

            // If media still not found, we give up
            if (media == null)
            {
                // Reached when the media is neither local nor found and copied from the
                // controller.
                throw new ApplicationException("Could not find or download media");
            }

            return media;
        }
        /// <summary>
        /// Remove Readonly Attributes with respect to given path
        /// </summary>
        /// <param name="path">Path containing files in readonly attributes.</param>
        private static void RemoveReadOnlyAttribute(string path)
        {
            if (Directory.Exists(path))
            {
                var di = new DirectoryInfo(path);
                di.Attributes = FileAttributes.Normal;
                var filesInPath = Directory.GetFileSystemEntries(path);
                foreach (var filePath in filesInPath)
                {
                    if (Directory.Exists(filePath))
                    {
                        RemoveReadOnlyAttribute(filePath);
                    }
                    else
                    {
                        new FileInfo(filePath).Attributes = FileAttributes.Normal;
                    }
                }
            }
        }


    }
}
