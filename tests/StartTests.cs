/*
 * Create the plugin's component on a fresh GameObject so its startup runs, and assert that no
 * module logs an error. The config file it writes must also hold the General section entries. Test
 * parallelisation is turned off for the assembly because these tests change shared static state
 * such as `Paths.ConfigPath` and the static log event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using SyvoNor;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyvoNor.Tests
{
    public class StartTests
    {
        [Fact]
        public void AwakeInitsEveryModuleWithoutErrorAndWritesGeneralEntries()
        {
            var dir = Path.Combine(Path.GetTempPath(), "syvonor-start-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Points config output at a new temp directory so the file read below is the one this
            // run wrote.
            Paths.ConfigPath = dir;
            var errors = new List<string>();
            Action<LogLevel, string, string> onLog = (level, source, msg) => { if (level == LogLevel.Error) errors.Add(source + ": " + msg); };
            // `Logged` is a static event, so the `finally` block unsubscribes to keep later tests
            // from adding to this list.
            ManualLogSource.Logged += onLog;
            try
            {
                var go = new GameObject("plugin");
                // Adding the component runs its `Awake`, which is where the modules start up.
                var plugin = go.AddComponent<WorldPlugin>();
                Assert.Empty(errors);
                Assert.DoesNotContain(Debug.Lines, l => l != null && l.StartsWith("ERROR"));
                var cfg = File.ReadAllText(plugin.Config.ConfigFilePath);
                Assert.Contains("[General]", cfg);
                Assert.Contains("Enabled = true", cfg);
                Assert.Contains("StarSystem = ", cfg);
            }
            finally { ManualLogSource.Logged -= onLog; }
        }
    }
}
