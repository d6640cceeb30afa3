/*
 * Builds paths to controller configuration files in one of two ways. One uses the library
 * directory with a name and a task number; the other finds a file in a RobotWare utility subfolder
 * that contains one of three fixed strings.
 */
using DRAVEVIOInternal.GUISupport;
using System;
using System.IO;
using System.Linq;

namespace RobotStudio.Services.Systems.TemplateSystems
{
    public class ConfigurationFile
    {
        public string FullPath { get; private set; }

        /// <summary>
        /// The constructor is private, so instances come only from ResolveAndCreate.
        /// </summary>
        private ConfigurationFile() { }

        public static ConfigurationFile ResolveAndCreate(string name, int taskNumber)
        {
            var path = Path.Combine(AppConfiguration.DRAVEVIOLibraryDirectory, name);

            // Task 1 gets no suffix: the name "Cfg" gives "Cfg.cfg" for task 1 and "Cfg_Task3.cfg"
            // for task 3.
            if (taskNumber == 1)
                path = $"{path}.cfg";
            else
                path = $"{path}_Task{taskNumber}.cfg";

            return new ConfigurationFile {FullPath = path };
        }

        public static ConfigurationFile ResolveAndCreate(string name, int number, RobotWareInfo rw)
        {
            // number indexes this array, so only 0 to 2 are valid. First throws when no file in
            // the folder contains the chosen string.
            var sign = new[] { "M7DM1", "M8DM1", "M9DM1" };
            var path = Path.Combine(rw.Path, "utility", name);
            var file = Directory.EnumerateFiles(path).First(f => f.Contains(sign[number]));
            return new ConfigurationFile { FullPath = Path.Combine(path, file) };
        }
    }
}
