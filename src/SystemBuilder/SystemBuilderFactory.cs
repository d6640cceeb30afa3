/*
 * Picks the system builder to use: the Gandalf builder for RobotWare flagged as Gandalf, for
 * Gandalf templates, or for existing systems at RobotWare 6.0 or later, and the RW5 builder in
 * every other case.
 */
using RobotStudio.Services.RobApi;
using RobotStudio.Services.Systems.TemplateSystems;

namespace RobotStudio.Services.Systems.SystemBuilder
{
    public static class SystemBuilderFactory
    {
        public static ISystemBuilder GetSystemBuilder(RobotWareInfo rw)
        {
            // A null RobotWareInfo falls through to the RW5 builder.
            if (rw != null && rw.IsGandalf)
                return new SystemBuilderGandalf();
            return new SystemBuilderRW5();
        }

        public static ISystemBuilder GetSystemBuilderForTemplate(TemplateSystems.TemplateSystem template)
        {
            if (template is TemplateSystemGandalf)
                return new SystemBuilderGandalf();
            return new SystemBuilderRW5();
        }

        public static ISystemBuilder GetSystemBuilderForSystem(string systemPath)
        {
            var si = SystemHelper.GetSystemInfo(systemPath);
            // Returns null instead of a builder when no system info is found at the path, so
            // callers must check the result.
            if (si == null)
                return null;
            // Version 6.0 itself selects the Gandalf builder.
            if (si.RobotWareVersion >= new RobMediaVersion(6, 0))
                return new SystemBuilderGandalf();
            return new SystemBuilderRW5();
        }
    }
}
