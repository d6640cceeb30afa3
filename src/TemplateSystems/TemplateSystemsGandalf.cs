/*
 * Serves the template-system catalogue read once from TemplateSystemsGandalf.xml in the data
 * directory. Model names are matched against ModelName patterns through RegexHelper, which also
 * yields placeholder values. GetFeatures walks a Template or BaseTemplate element, substituting
 * {key} placeholders, skipping elements whose condition is false or whose version range excludes
 * the RobotWare, and recursing into Inherits. The public members build gallery groups, feature
 * lists, configuration file lists and group child types from that one document.
 */
namespace RobotStudio.Services.Systems.TemplateSystems
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;
    using DRAVEVIO.Robotics.Math;
    using DRAVEVIO.Robotics.RIM;
    using Configuration;
    using RobotStudio.Services.RobApi;
    using RobotStudio.API.Internal;

    public class TemplateSystemGandalf : TemplateSystem
    {
        public List<Feature> Features;
    }

    public static class TemplateSystemsGandalf
    {
        /// <summary>
        /// The single document every member queries.
        /// </summary>
        private static XDocument _templates;

        /// <summary>
        /// Loaded in the static constructor, so a missing or malformed file makes the first use of
        /// any member throw TypeInitializationException.
        /// </summary>
        static TemplateSystemsGandalf()
        {
            _templates = XDocument.Load(Path.Combine(ApiConfiguration.DataDirectory, "Template Systems", "TemplateSystemsGandalf.xml") );
        }

        /// <summary>
        /// An iterator, so nothing is read until the result is enumerated. Only groups whose
        /// visibleInGallery is exactly "true" are listed, and a group whose templates are all
        /// excluded by version is still yielded, empty.
        /// </summary>
        internal static IEnumerable<TemplateGroup> GetGroups(RobotWareInfo robotWare)
        {
            var templateGroups = (from x in _templates.Element("Templates").Elements("Group")
                                  where x.Attribute("visibleInGallery").Value == "true"
                                  select x);

            foreach (var templateGroup in templateGroups)
            {
                TemplateGroup group = new TemplateGroup();

                foreach (var template in templateGroup.Elements("Template"))
                {
                    if (SystemHelper.CheckVersion(template, robotWare.Version) == false)
                        continue;

                    string templateSystemName = template.Attribute("displayName").Value;
                    string defaultSystemName = RobInstall.MakeValidSystemName(templateSystemName);

                    // Features are gathered without a model name, so only values set by the
                    // template's own Attribute elements fill its placeholders.
                    var gandalfTemplateSystem = new TemplateSystemGandalf
                        {
                            Caption = templateSystemName,
                            DefaultSystemName = defaultSystemName,
                            Features = GetFeatures(robotWare.Version, template, true, null, null).ToList()
                        };

                    group.Systems.Add(gandalfTemplateSystem);
                }

                yield return group;
            }
        }

        /// <summary>
        /// Returns the childType of the one group with a ModelName pattern matching the model, or
        /// an empty string when no group matches or the attribute is absent; a match in two groups
        /// throws.
        /// </summary>
        public static string GetGroupChildType(string modelName)
        {
            var matchingGroups = (from g in _templates.Element("Templates").Elements("Group")
                   where g.Descendants("ModelName").Any(templateModelName => ModelNameMatch(templateModelName.Value, modelName))
                   select g);

            // The query is evaluated again for each Count and First call.
            if (matchingGroups.Count() == 0)
                return "";

            if (matchingGroups.Count() > 1)
                throw new InvalidOperationException("A model name should not appear in several groups.");

            var childTypeAttribute = matchingGroups.First().Attribute("childType");
            if (childTypeAttribute == null)
                return "";
            
            return childTypeAttribute.Value;
        }

        /// <summary>
        /// Uses the first BaseTemplate with exactly that name and throws InvalidOperationException
        /// when none exists; features are gathered for robot 1 with no starting replacements.
        /// </summary>
        public static IEnumerable<Feature> GetFeaturesFromBaseTemplate(RobMediaVersion rwVersion, string name)
        {
            var element = (from x in _templates.Root.Element("BaseTemplates").Elements("BaseTemplate")
                           where x.Attribute("name").Value == name
                           select x).First();
            return GetFeatures(rwVersion, element, true, null, null);
        }

        /// <summary>
        /// replacements is shared and changed in place: values set by Attribute elements are seen
        /// by later siblings, by inherited base templates and by the caller's dictionary when one
        /// was passed. overrides, when given, collects the semicolon-separated overrides of each
        /// added Feature.
        /// </summary>
        private static IEnumerable<Feature> GetFeatures(RobMediaVersion rwVersion, XElement element,
            bool includeInheritedFeatures, Dictionary<string, string> replacements, IList<string> overrides, int robotNumber = 1, int multiplicity = 1)
        {
            var features = new List<Feature>();

            if (element == null)
                return features;
            // Callers without a model name pass no replacements; Attribute elements still add theirs.
            replacements = replacements ?? new Dictionary<string, string>();

            // non robot specific system level features are only added with the first robot
            if ((element.Attribute("type")?.Value == "system") && (robotNumber != 1))
                return features;

            // Children are handled in document order, so an Attribute only affects the elements
            // after it.
            foreach (var e in element.Elements())
            {
                var conditionAttribute = e.Attribute("condition");
                if (conditionAttribute != null)
                {
                    // Placeholders are substituted before the condition is parsed; a false
                    // condition skips the element whatever its kind.
                    var le = new LogicExpression(EvalReplacements(conditionAttribute.Value, replacements), true);
                    if (le.Evaluate() == false)
                        continue;
                }

                if (e.Name == "Attribute")
                {
                    var key = e.Attribute("key").Value;
                    var value = EvalReplacements(e.Attribute("value").Value, replacements);
                    // A value that forms a valid, non-simple arithmetic expression is stored as
                    // its evaluated result in invariant culture; any other value is stored as the
                    // substituted text.
                    var me = new MathExpression(value);
                    if (me.IsSimple == false && me.IsValid)
                        replacements[key] = me.Evaluate().ToString(CultureInfo.InvariantCulture);
                    else
                        replacements[key] = value;
                }

                if (e.Name == "Feature")
                {
                    if (SystemHelper.CheckVersion(e, rwVersion) == false)
                        continue;

                    // A Feature without multiplicity applies to any mechanism count; one with it
                    // is added only when it equals the count passed in, so multiplicity="2" is
                    // taken for a group of two identical model names and skipped for one. A
                    // non-integer value throws FormatException.
                    int? multiplicityAttr = e.Attribute("multiplicity") == null ? (int?)null : int.Parse(e.Attribute("multiplicity").Value);

                    if ((multiplicityAttr == multiplicity) || (multiplicityAttr == null))
                    {
                        string name = EvalReplacements(e.Attribute("name").Value, replacements);
                        // Each feature records the robot number it was gathered for.
                        features.Add(new Feature(name, robotNumber));

                        if (overrides != null)
                        {
                            var overridesAttr = e.Attribute("overrides");
                            if (overridesAttr != null)
                                overrides.AddRange(overridesAttr.Value.Split(new[] { ';' }).Select(f => EvalReplacements(f, replacements)));
                        }
                    }
                }

                if (includeInheritedFeatures)
                {
                    if (e.Name == "Inherits")
                    {
                        // Base templates are looked up by name in the same document; every match
                        // is merged and none is ignored. They recurse with the same replacements,
                        // overrides, robot number and multiplicity, so a system-type base template
                        // is also dropped for robots after the first.
                        var baseTemplates =
                            from baseTemplate in
                                element.Document.Element("Templates").Element("BaseTemplates").Elements("BaseTemplate")
                            where baseTemplate.Attribute("name").Value == e.Attribute("baseTemplate").Value
                            select baseTemplate;

                        foreach (var ele in baseTemplates)
                        {
                            features.AddRange(GetFeatures(rwVersion, ele, true, replacements, overrides, robotNumber, multiplicity));
                        }
                    }
                }
            }

            return features;
        }

        /// <summary>
        /// Replaces every {key} with its value, one pass per dictionary entry; a null dictionary
        /// leaves the string unchanged. With "n" mapped to "2", "Robot{n}" becomes "Robot2".
        /// </summary>
        private static string EvalReplacements(string s, Dictionary<string, string> replacements)
        {
            if (replacements != null)
            {
                foreach (var r in replacements)
                {
                    s = s.Replace("{" + r.Key + "}", r.Value);
                }
            }
            return s;
        }

        /// <summary>
        /// Gathers features at multiplicity 1 without collecting overrides; an unknown model yields
        /// an empty list because GetFeatures returns early on a null element.
        /// </summary>
        public static IEnumerable<Feature> GetFeaturesFromTemplate(RobMediaVersion rwVersion, string modelName, bool includeInheritedFeatures, int robotNumber = 1)
        {
            Dictionary<string, string> replacements;
            var element = GetTemplateFromModelName(modelName, out replacements);
            return GetFeatures(rwVersion, element, includeInheritedFeatures, replacements, null, robotNumber, 1);
        }

        /// <summary>
        /// mechGroup must hold copies of one model name, else ArgumentException, and an empty one
        /// makes First throw; its count becomes the multiplicity, so ["M", "M"] selects features
        /// marked multiplicity 2.
        /// </summary>
        public static IEnumerable<Feature> GetFeaturesFromTemplate(RobMediaVersion rwVersion, IEnumerable<string> mechGroup, bool includeInheritedFeatures, int robotNumber, IList<string> overrides)
        {
            if (mechGroup.Distinct().Count() > 1) throw new ArgumentException();
            // Note: We currently only use the first attribute in the mechgroup
            // The other attributes have no connection and/or we do not yet have a valid use case
            var modelName = mechGroup.First();
            var multiplicity = mechGroup.Count();

            Dictionary<string, string> replacements;
            var element = GetTemplateFromModelName(modelName, out replacements);
            return GetFeatures(rwVersion, element, includeInheritedFeatures, replacements, overrides, robotNumber, multiplicity);
        }

        /// <summary>
        /// Unlike GetTemplateFromModelName, this honours each template's version range; blank names
        /// are rejected before any lookup.
        /// </summary>
        public static bool ModelHasTemplate(RobMediaVersion rwVersion, string modelName)
        {
            if (string.IsNullOrWhiteSpace(modelName))
                return false;

            // Check if model name is considered a template system model name
            return (from x in _templates.Element("Templates").Elements("Group").Elements("Template")
                    where SystemHelper.CheckVersion(x, rwVersion)
                    where x.Element("ModelNames").Elements().Any(f => ModelNameMatch(f.Value, modelName))
                    select x).Any();
        }

        /// <summary>
        /// For each model name, finds templates with a matching ModelName and at least one
        /// ConfigurationFile in the version range, then takes the first such file across them in
        /// document order; names without such a template are dropped.
        /// </summary>
        public static IEnumerable<ConfigurationFile> GetCfgFilesFromTemplate(IEnumerable<string> modelNames, RobotWareInfo robotWare, int taskNumber)
        {
            var configurationFilesStrings = (from name in modelNames
                                             let templates = (from t in _templates.Element("Templates").Elements("Group").Elements("Template")
                                                              where t.Descendants("ModelName").Any(tName => ModelNameMatch(tName.Value, name)) &&
                                                              (from e in t.Elements("ConfigurationFile")
                                                               where SystemHelper.CheckVersion(e, robotWare.Version)
                                                               select e).Count() > 0
                                                              select t)
                                             select templates.Count() > 0
                                                 ? templates.Elements("ConfigurationFile")
                                                     .Where(e => SystemHelper.CheckVersion(e, robotWare.Version))
                                                     .Select(e => new
                                                     {
                                                         location = e.Attribute("location").Value,
                                                         name = e.Attribute("name").Value
                                                     }).First()
                                                 : null).Where(e => e != null);

            // n is captured by the lambda, which runs only when the result is enumerated, so it
            // numbers RobotWare files in enumeration order.
            int n = 0;
            return configurationFilesStrings.Select(p =>
            {
                // RobotWare files are allowed only in task 1 and are numbered by n; library files
                // are resolved for the given task; any other location throws
                // InvalidOperationException.
                if (p.location == "robotware")
                {
                    if (taskNumber != 1)
                        throw new ArgumentException("All mechanisms using cfg in RobotWare must be in first task.");
                    return ConfigurationFile.ResolveAndCreate(p.name, n++, robotWare);
                }
                if (p.location == "library")
                    return ConfigurationFile.ResolveAndCreate(p.name, taskNumber);
                throw new InvalidOperationException();
            });
        }

        /// <summary>
        /// Returns the first template in document order with a ModelName pattern matching the
        /// model, with the values RegexHelper captured from it; no version check is made. With no
        /// match, replacements is null and null is returned.
        /// </summary>
        private static XElement GetTemplateFromModelName(string modelName, out Dictionary<string, string> replacements)
        {
            foreach (var template in _templates.Element("Templates").Elements("Group").Elements("Template"))
            {
                foreach (var templateModelName in template.Element("ModelNames").Elements())
                {
                    if (RegexHelper.Match(templateModelName.Value, modelName, out replacements))
                        return template;
                }
            }
            replacements = null;
            return null;
        }

        /// <summary>
        /// Matches a pattern against a name and discards any captured values.
        /// </summary>
        private static bool ModelNameMatch(string pattern, string name)
        {
            return RegexHelper.Match(pattern, name, out _);
        }
    }
}
