// Small working replacement for the SyvoNorgen world generator companion plug-in (not the real one): only what src/ calls.
using System;
using System.Collections.Generic;
using BepInEx;

namespace SyvoNorgen
{
    [BepInPlugin("com.wrenfield.syvonorgen", "SyvoNorgen", "0.1.3")]
    public class SyvoNorgenPlugin : BaseUnityPlugin { }

    // World life scalars (e.g. "herd", "swarm") and creature kinds, kept in memory.
    public static class WorldLife
    {
        public static readonly int ApiVersion = 1;

        private static readonly Dictionary<string, float> _scalars = new Dictionary<string, float>();
        private static readonly Dictionary<string, string> _kinds = new Dictionary<string, string>();

        public static event Action Changed;

        public static bool TryGet(string key, out float value) => _scalars.TryGetValue(key, out value);

        // The kind registered for a prefab, or null.
        public static string Kind(string prefab) => _kinds.TryGetValue(prefab, out var k) ? k : null;

        // SpawnSystem group multiplier for a prefab: the scalar named by its kind, or 1.
        public static float GroupScale(string prefab)
        {
            string kind = Kind(prefab);
            return kind != null && _scalars.TryGetValue(kind, out float v) ? v : 1f;
        }

        public static void RegisterKind(string prefab, string kind) { _kinds[prefab] = kind; }

        // Host-only helper: stores a scalar and raises Changed.
        public static void SetScalar(string name, float value)
        {
            _scalars[name] = value;
            Changed?.Invoke();
        }
    }
}
