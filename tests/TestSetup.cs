/*
 * Runs once when the test assembly loads and points XDG_DATA_HOME at a new temporary folder, so
 * each run starts with empty local data.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    internal static class TestSetup
    {
        /// <summary>Every test run gets a fresh local data folder.</summary>
        [ModuleInitializer]
        internal static void Init()
        {
            var data = Path.Combine(Path.GetTempPath(), "adstack-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(data);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        }
    }
}
