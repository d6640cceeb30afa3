/*
 * Holds the inputs for building a system from a backup, and the RW5 and Gandalf variants add their
 * media.
 */
using System.Collections.Generic;
using System.IO;

namespace RobotStudio.Services.Systems.SystemBuilder
{
    public class SystemFromBackupSpecification
    {
        public string SystemName;
        public string SystemParentPath;
        public string BackupPath;
        public bool RestoreBackup;

        public string SystemPath
        {
            get => Path.Combine(SystemParentPath, SystemName);
            // Splits a path into name and parent; for example "C:\Sys\Robot1" gives "Robot1" and
            // "C:\Sys".
            set
            {
                var di = new DirectoryInfo(value);
                SystemName = di.Name;
                SystemParentPath = di.Parent.FullName;
            }
        }
    }

    public class SystemFromBackupSpecificationRW5 : SystemFromBackupSpecification
    {
        public RobotWareInfo RobotWareInfo;
        public string AdditionalMediaPath;
    }

    public class SystemFromBackupSpecificationGandalf : SystemFromBackupSpecification
    {
        public IEnumerable<Gandalf.RpkInfo> Products;
    }
}
