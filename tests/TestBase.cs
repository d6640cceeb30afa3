using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RobotStudio.Services.Systems.Tests
{
    /// <summary>
    /// Gives every test run its own application-data folder and a fresh temporary folder per test.
    /// </summary>
    public abstract class TestBase
    {
        static TestBase()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", NewDir());
        }

        protected readonly string Tmp = NewDir();

        protected static string NewDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "systests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        protected static string Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }
    }
}
