/*
 * Creates a uniquely named temp folder when the module loads and exports it as GODOT_USER_DIR.
 * Tests run one at a time because all of them share that folder and the global audio and window
 * state.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BlockMerger.Tests
{
    /// <summary>Points user:// at a fresh temporary folder before any test runs.</summary>
    internal static class TestSetup
    {
        public static string UserDir;

        [ModuleInitializer]
        internal static void Init()
        {
            UserDir = Path.Combine(Path.GetTempPath(), "blockmerger-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(UserDir);
            Environment.SetEnvironmentVariable("GODOT_USER_DIR", UserDir);
        }
    }
}
