/*
 * Declares asynchronous operations to create a system from a template or from a backup
 * specification, either alone or with a controller connection, and to copy an existing system to a
 * new path.
 */
using System;
using RobotStudio.Services.Systems.TemplateSystems;
using System.Threading.Tasks;
using RobotStudio.Services.RobApi;

namespace RobotStudio.Services.Systems.SystemBuilder
{
    public interface ISystemBuilder
    {
        Task CreateSystemFromTemplateAsync(TemplateSystem template, string systemPath, RobotWareInfo robotWareInfo = null, Action<Object> optionsCallback = null);
        Task CreateSystemFromBackupAsync(SystemFromBackupSpecification specification);
        Task CreateSystemFromBackupAsync(SystemFromBackupSpecification specification, RobControllerConnection conn);
        Task CopySystemAsync(string existingSystemPath, string newSystemPath);
    }
}
