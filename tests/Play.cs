using System;
using System.IO;
using Example;

namespace SyvoNor.Tests
{
    /// Boots the example host (the start) on a fresh config folder, or on a given one to read a former run's saves,
    /// and plays command lines, giving back what it printed.
    public sealed class Play : IDisposable
    {
        public readonly string Dir;
        public readonly Host Host;
        private readonly StringWriter _out = new StringWriter();

        public Play(string dir = null, bool jotunn = false, bool sls = false, bool worldgen = false, string[] listed = null, string[] keys = null, params string[] presets)
        {
            Dir = dir ?? Path.Combine(Path.GetTempPath(), "syvonor-" + Guid.NewGuid().ToString("N"));
            Host = Host.Boot(Dir, jotunn, sls, worldgen, _out, listed, keys, presets);
        }

        public string Run(params string[] lines)
        {
            _out.GetStringBuilder().Clear();
            foreach (var l in lines) Host.Run(l);
            return _out.ToString();
        }

        /// The Dev Staff picker's lines that load a creature afresh: its pick is static and stays from an earlier Play.
        public static string[] Pick(string creature) => new[] { "type " + creature, "press KILL ALL", "frames 1", "press " + creature, "frames 1" };

        /// A plug-in's private static field.
        public static System.Reflection.FieldInfo Static(string type, string field) => typeof(WorldPlugin).Assembly.GetType(type)
            .GetField(field, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);

        /// Sets a plug-in's private static, as a new game process would find it.
        public static void SetStatic(string type, string field, object value) => Static(type, field).SetValue(null, value);

        public void Dispose() => Host.Dispose();
    }

    /// The plug-in's log lines while it is alive (the loader's log, not the host's printout).
    public sealed class Logs : System.Collections.Generic.List<string>, IDisposable
    {
        public Logs() { BepInEx.Logging.ManualLogSource.Logged += OnLog; }
        private void OnLog(BepInEx.Logging.LogLevel level, string source, string msg) => Add(msg);
        public void Dispose() => BepInEx.Logging.ManualLogSource.Logged -= OnLog;
    }
}
