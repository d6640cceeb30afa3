/*
 * Tests the template catalogue. They cover listing compatible template groups for a media version,
 * building feature lists from a model name or a mechanical group, and matching model names to
 * groups by pattern. They also cover resolving configuration files and checking version ranges.
 * Two tests write their own TemplateSystemsGandalf.xml under Tmp and read it in a fresh
 * application domain through OtherCatalogue, so the catalogue loaded there stays inside that
 * domain. The other tests use the data directory the test run already has.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DRAVEVIOInternal.GUISupport;
using RobotStudio.Services.RobApi;
using RobotStudio.Services.Systems.Gandalf;
using RobotStudio.Services.Systems.TemplateSystems;
using Xunit;
using Templates = RobotStudio.Services.Systems.TemplateSystems.TemplateSystems;

namespace RobotStudio.Services.Systems.Tests
{
    public class TemplateTests : TestBase
    {
        /// <summary>
        /// Shorthand for a major.minor version, so V(7, 10) stands for 7.10.
        /// </summary>
        private static RobMediaVersion V(int major, int minor) => new RobMediaVersion(major, minor);

        /// <summary>
        /// Builds a media description from an RpkInfo that carries only a version and, if a path is
        /// given, an unpacked folder. Tests that read nothing from disk leave the folder null.
        /// </summary>
        private static RobotWareInfo Gandalf(RobMediaVersion version, string path = null) =>
            new RobotWareInfo(new RpkInfo { Version = version, UnpackedDirectory = path == null ? null : new DirectoryInfo(path) });

        /// <summary>
        /// Renders each feature as "FeatureId@Robot", so one expected string checks both the id and
        /// the robot number, as in "Motion R1000@2".
        /// </summary>
        private static string[] Names(IEnumerable<DRAVEVIO.Robotics.RIM.Feature> features) => features.Select(f => f.FeatureId + "@" + f.Robot).ToArray();

        [Fact]
        public void GandalfGallery_ListsVisibleGroupsAndTemplatesInRange()
        {
            // For 7.10 the test expects exactly one visible group holding exactly one template;
            // Single fails on any other count.
            var groups = Templates.GetCompatibleTemplates(Gandalf(V(7, 10))).ToList();

            var template = (TemplateSystemGandalf)groups.Single().Systems.Single();
            Assert.Equal("Single robot system", template.Caption);
            Assert.Equal("Single_robot_system", template.DefaultSystemName);
            // The template's features mix base features with the model's motion feature, all for
            // robot 1.
            Assert.Equal(new[] { "RobotWare Base@1", "English@1", "Motion R1000@1" }, Names(template.Features));
            // At 6.5 a different template is returned, so the version ranges in the catalogue
            // choose between templates.
            Assert.Equal("Legacy robot system", Templates.GetCompatibleTemplates(Gandalf(V(6, 5))).Single().Systems.Single().Caption);
        }

        [Fact]
        public void RW5Gallery_ListsTemplatesOfTheMediaSignatures()
        {
            // Writes a media.xml with version 5.15 and signature 10 into this test's own media
            // pool, so GetAllMedias finds only this one.
            Media(RobInstall.MediaPool, "RW", "RobotWare", "5.15", 10);
            var media = new RobotWareInfo(RobInstall.GetAllMedias().Single());

            var templates = Templates.GetCompatibleTemplates(media).Single().Systems.Cast<TemplateSystemRW5>().ToList();

            Assert.Equal(new[] { "Handling system", "Basic system" }, templates.Select(t => t.Caption));
            // With signature 10, the first template's Key is expected to be "10;".
            Assert.Equal("10;", templates[0].Key);
            // With null instead of a media, the single group holds three templates, and only the
            // second one is a paint template.
            var all = Templates.GetCompatibleTemplates(null).Single().Systems.Cast<TemplateSystemRW5>();
            Assert.Equal(new[] { false, true, false }, all.Select(t => t.IsPaint));
        }

        [Fact]
        public void FeaturesFromModelName_UseItsValuesConditionsAndVersions()
        {
            // The robot number 3 is stamped on every feature built from the template; one model
            // name expands to three features.
            Assert.Equal(new[] { "Positioner 2 axes@3", "Heavy duty@3", "Positioner interface@3" },
                Names(TemplateSystemsGandalf.GetFeaturesFromTemplate(V(7, 2), "P2_150", true, 3)));
            // When no robot number is passed, the features get robot 1.
            Assert.Equal(new[] { "Positioner 4 axes@1" }, Names(TemplateSystemsGandalf.GetFeaturesFromTemplate(V(7, 1), "P4_99", true)));
            // An unknown model name gives an empty list, not an exception.
            Assert.Empty(TemplateSystemsGandalf.GetFeaturesFromTemplate(V(7, 1), "Unknown", true));
        }

        [Fact]
        public void FeaturesFromMechanicalGroup_UseItsSizeAndCollectOverrides()
        {
            // Receives the override names that are reported while the features are built.
            var overrides = new List<string>();

            // Two equal model names form a group of size 2, and that size selects the twin
            // feature.
            var features = TemplateSystemsGandalf.GetFeaturesFromTemplate(V(7, 0), new[] { "P3_10", "P3_10" }, true, 2, overrides);

            Assert.Equal(new[] { "Twin positioner 3 axes@2" }, Names(features));
            Assert.Equal(new[] { "Positioner 3 axes", "Single station" }, overrides);
            // A group mixing different models is refused with ArgumentException.
            Assert.Throws<ArgumentException>(() => TemplateSystemsGandalf.GetFeaturesFromTemplate(V(7, 0), new[] { "P3_10", "P4_10" }, true, 1, overrides));
        }

        [Fact]
        public void SystemFeatures_ComeFromTheBaseTemplateForTheFirstRobotOnly()
        {
            Assert.Equal(new[] { "RobotWare Base@1", "English@1" }, Names(TemplateSystemsGandalf.GetFeaturesFromBaseTemplate(V(7, 0), "System")));
            // For a model name only the model's own feature comes back, with nothing from the base
            // template, both for robot 2 and with the false flag.
            Assert.Equal(new[] { "Motion R1000@2" }, Names(TemplateSystemsGandalf.GetFeaturesFromTemplate(V(7, 0), "R1000_5", true, 2)));
            Assert.Equal(new[] { "Motion R1000@1" }, Names(TemplateSystemsGandalf.GetFeaturesFromTemplate(V(7, 0), "R1000_5", false)));
        }

        [Fact]
        public void ModelsAndGroups_AreFoundByPattern()
        {
            // The same model has a template at 7.9 but none at 8.0, so the version range applies
            // here too.
            Assert.True(TemplateSystemsGandalf.ModelHasTemplate(V(7, 9), "R1000_5"));
            Assert.False(TemplateSystemsGandalf.ModelHasTemplate(V(8, 0), "R1000_5"));
            // A bare prefix of a model name does not match, and neither does a blank name.
            Assert.False(TemplateSystemsGandalf.ModelHasTemplate(V(7, 0), "R1000"));
            Assert.False(TemplateSystemsGandalf.ModelHasTemplate(V(7, 0), " "));
            Assert.Equal("Positioner", TemplateSystemsGandalf.GetGroupChildType("P1_5"));
            Assert.Equal("Robot", TemplateSystemsGandalf.GetGroupChildType("R500"));
            // A model that matches no group gives an empty string, not null.
            Assert.Equal("", TemplateSystemsGandalf.GetGroupChildType("X1"));
        }

        /// <summary>
        /// Derives from MarshalByRefObject so InOtherDomain can create it in a new domain and call
        /// it through a proxy. Each method first points ApiConfiguration.DataDirectory at the given
        /// folder, so the catalogue is read from there inside that domain.
        /// </summary>
        public class OtherCatalogue : MarshalByRefObject
        {
            public string GroupChildType(string dataDirectory, string modelName)
            {
                RobotStudio.API.Internal.ApiConfiguration.DataDirectory = dataDirectory;
                try
                {
                    return TemplateSystemsGandalf.GetGroupChildType(modelName);
                }
                catch (InvalidOperationException e)
                {
                    // The message goes back as a plain string, so the caller compares text instead
                    // of catching an exception thrown across the domain boundary.
                    return e.Message;
                }
            }

            public string[] GalleryAndBaseFeatures(string dataDirectory)
            {
                RobotStudio.API.Internal.ApiConfiguration.DataDirectory = dataDirectory;
                // The written catalogue has one gallery template; its features are joined with
                // those that base template "B" gives directly.
                var template = (TemplateSystemGandalf)Templates.GetCompatibleTemplates(Gandalf(V(7, 0))).Single().Systems.Single();
                return Names(template.Features.Concat(TemplateSystemsGandalf.GetFeaturesFromBaseTemplate(V(7, 0), "B")));
            }
        }

        [Fact]
        public void GroupChildType_RefusesAModelInSeveralGroups()
        {
            // "M.*" sits in a group with childType Robot, and "M1|N" sits in a group with no
            // childType. M1 matches both groups, M2 only the first and N only the second.
            Write(Tmp + "/Template Systems/TemplateSystemsGandalf.xml", "<Templates><Group childType='Robot'><Template><ModelNames><ModelName>M.*</ModelName>" +
                "</ModelNames></Template></Group><Group><Template><ModelNames><ModelName>M1|N</ModelName></ModelNames></Template></Group></Templates>");

            // Passing the current configuration file gives the new domain the same settings as the
            // test run.
            InOtherDomain<OtherCatalogue>(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, other =>
            {
                Assert.Equal("A model name should not appear in several groups.", other.GroupChildType(Tmp, "M1"));
                Assert.Equal("Robot", other.GroupChildType(Tmp, "M2"));
                // N is found in a group without a childType attribute, which yields an empty
                // string.
                Assert.Equal("", other.GroupChildType(Tmp, "N"));
            });
        }

        [Fact]
        public void GalleryAndBaseTemplate_TakeAttributesWithoutAModelName()
        {
            // Attribute n holds "2*3" and is used as {n} in a feature name. The elements have no
            // minVer or maxVer, so they pass any version check.
            Write(Tmp + "/Template Systems/TemplateSystemsGandalf.xml", "<Templates><Group visibleInGallery='true'><Template displayName='T'>" +
                "<Attribute key='n' value='2*3'/><Feature name='F{n}'/><Inherits baseTemplate='B'/></Template></Group>" +
                "<BaseTemplates><BaseTemplate name='B'><Attribute key='m' value='x'/><Feature name='G{m}'/></BaseTemplate></BaseTemplates></Templates>");

            InOtherDomain<OtherCatalogue>(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, other =>
                Assert.Equal(new[] { "F6@1", "Gx@1", "Gx@1" }, other.GalleryAndBaseFeatures(Tmp)));
        }

        [Fact]
        public void ConfigurationFiles_ResolveInTheLibraryAndTheRobotWare()
        {
            var library = (AppConfiguration.DRAVEVIOLibraryDirectory = Tmp + "/library");
            var rw = Gandalf(V(6, 5), Tmp + "/rw");
            // R500 gets two numbered files, R500_M7DM1.cfg and R500_M8DM1.cfg; only the M7 one is
            // expected in the result.
            var numbered = Write(Tmp + "/rw/utility/R500/R500_M7DM1.cfg", "");
            Write(Tmp + "/rw/utility/R500/R500_M8DM1.cfg", "");

            // X1 belongs to no group and adds no file. P1_5 resolves to Positioner.cfg in the
            // library folder, although the test never creates that file.
            var files = TemplateSystemsGandalf.GetCfgFilesFromTemplate(new[] { "R500", "X1", "P1_5" }, rw, 1).Select(f => f.FullPath);
            // For task 2, R1000_5 resolves to the library's R1000_Task2.cfg.
            var task2 = TemplateSystemsGandalf.GetCfgFilesFromTemplate(new[] { "R1000_5" }, Gandalf(V(7, 0)), 2).Single().FullPath;

            Assert.Equal(new[] { numbered, Path.Combine(library, "Positioner.cfg") }, files);
            Assert.Equal(Path.Combine(library, "R1000_Task2.cfg"), task2);
            // ToList enumerates the result, so an exception raised during enumeration is also
            // caught by Assert.Throws.
            Assert.Throws<ArgumentException>(() => TemplateSystemsGandalf.GetCfgFilesFromTemplate(new[] { "R500" }, rw, 2).ToList());
        }

        [Fact]
        public void CheckVersion_IsHalfOpen()
        {
            // The range is half open: minVer is inside, maxVer is outside, so 6.0 passes, 7.0
            // fails and 5.9 fails.
            var element = XElement.Parse("<T minVer='6.0' maxVer='7.0'/>");

            Assert.True(SystemHelper.CheckVersion(element, V(6, 0)));
            Assert.False(SystemHelper.CheckVersion(element, V(7, 0)));
            Assert.False(SystemHelper.CheckVersion(element, V(5, 9)));
            // An element without version attributes accepts any version.
            Assert.True(SystemHelper.CheckVersion(new XElement("T"), V(1, 0)));
            // A version text that cannot be parsed throws ApplicationException instead of counting
            // as out of range.
            Assert.Throws<ApplicationException>(() => SystemHelper.CheckVersion(XElement.Parse("<T maxVer='new'/>"), V(6, 0)));
        }
    }
}
