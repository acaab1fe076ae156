using System;
using System.IO;
using CardReader.Application;
using Xunit;

// The library keeps its settings and logger in static members and works relative to the current
// directory, so the tests run one after the other.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CardReader.Tests
{
    /// <summary>
    /// Gives each test a fresh working directory with the shipped files it names copied in, and
    /// the settings that a host started there reads (the library keeps them for the process).
    /// </summary>
    internal static class WorkDir
    {
        public static string Enter(params string[] shippedFiles)
        {
            string dir = Path.Combine(Path.GetTempPath(), "cardreader-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            foreach (string file in shippedFiles)
            {
                string target = Path.Combine(dir, file);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(Path.Combine(AppContext.BaseDirectory, file), target);
            }
            Environment.CurrentDirectory = dir;
            Application_Values_CardReader.Initialize(true);
            return dir;
        }
    }
}
