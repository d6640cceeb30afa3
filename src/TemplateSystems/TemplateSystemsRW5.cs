/*
 * Reads RW5 template definitions from TemplateSystems.xml once, in the static constructor, and
 * yields them group by group. Only templates whose signature the given RobotWare media supports
 * are kept.
 */
using RobotStudio.Services.RobApi;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using RobotStudio.API.Internal;

namespace RobotStudio.Services.Systems.TemplateSystems
{
    public class TemplateSystemRW5 : TemplateSystem
    {
        public string Key;
        public int Signature;
        public bool IsPaint;
    }

    internal class TemplateSystemsRW5
    {
        /// <summary>
        /// The document is loaded once per process. A load failure surfaces as a
        /// TypeInitializationException on first use of the class.
        /// </summary>
        static XDocument _templateDoc;

        static TemplateSystemsRW5()
        {
            _templateDoc = XDocument.Load(Path.Combine(ApiConfiguration.DataDirectory, "Template Systems",
                "TemplateSystems.xml"));
        }

        internal static IEnumerable<TemplateGroup> GetGroups(RobotWareInfo robotWare = null)
        {
            foreach (var group in _templateDoc.Root.Elements("Group"))
            {
                var templateGroup = new TemplateGroup();
                foreach (var node in group.Elements("Template"))
                {
                    var sig = int.Parse(node.Element("Signature").Value);
                    // Signature -1 marks a template usable with any RobotWare, and a null
                    // RobotWare turns filtering off. Otherwise the signature must be in the
                    // media's signature list.
                    if (sig == -1 || robotWare == null || robotWare.RobInstallMedia.Signatures.Contains(sig))
                    {
                        // The default system name is the display name made valid for a system
                        // name, and any Paint element marks the template as paint.
                        var template = new TemplateSystemRW5
                        {
                            Caption = node.Attribute("displayName").Value,
                            DefaultSystemName = RobInstall.MakeValidSystemName(node.Attribute("displayName").Value),
                            Key = node.Element("Key").Value,
                            Signature = sig,
                            IsPaint = node.Element("Paint") != null,
                        };
                        templateGroup.Systems.Add(template);
                    }
                }
                // Groups are yielded even when filtering has left them empty. The sequence is
                // lazy, so the filtering runs again on each enumeration.
                yield return templateGroup;
            }
        }


    }
}
