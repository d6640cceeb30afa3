/*
 * Base for selectable template systems, where ToString returns the caption as display text.
 */
namespace RobotStudio.Services.Systems.TemplateSystems
{
	public abstract class TemplateSystem
	{
		public string Caption;

		public string DefaultSystemName;

        public override string ToString()
		{
			return Caption;
		}
	}
}
