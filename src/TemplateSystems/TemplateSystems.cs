/*
 * Returns groups of template systems matched to the RobotWare kind. Gandalf RobotWare gets Gandalf
 * groups, and anything else, including null, gets RW5 groups.
 */
using DRAVEVIO.Robotics.RobotStudio;
using RobotStudio.Services.RobApi;
using System.Collections.Generic;

namespace RobotStudio.Services.Systems.TemplateSystems
{
    public class TemplateGroup
    {
        /// <summary>
        /// Starts as an empty list so that groups can be filled directly.
        /// </summary>
        public List<TemplateSystem> Systems = new List<TemplateSystem>();
    }

    public static class TemplateSystems
    {
        public static IEnumerable<TemplateGroup> GetCompatibleTemplates(RobotWareInfo robotWareInfo)
        {
            if (robotWareInfo != null && robotWareInfo.IsGandalf)
                return TemplateSystemsGandalf.GetGroups(robotWareInfo);
            return TemplateSystemsRW5.GetGroups(robotWareInfo);
        }
    }
}
