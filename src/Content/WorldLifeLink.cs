/*
 * Links at most once, through reflection, to an optional companion world generator's static
 * WorldLife type, and caches delegates to its TryGet, Kind, GroupScale and RegisterKind methods. A
 * Harmony postfix on FejdStartup.Awake calls TryLink, which checks in turn the plugin registry,
 * the type, ApiVersion 1 and the TryGet signature, and stops with an own-config Status at the
 * first miss. Once linked, Refresh reads the herd and swarm multipliers into nullable fields and
 * Raise notifies this class's Changed listeners; both run again whenever the companion raises its
 * own Changed event. Setup supplies the logger and owner tag for every log line. ScaleCap and
 * RollCount turn a multiplier into counts that never fall below their base.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;

namespace SyvoNor.Content
{
    internal static class WorldLifeLink
    {
        // Renvitro Worldgen 0.1.3 ships a tiny public API, SyvoNorgen.WorldLife,
        // carrying the server's "world life" scalars (nearest Worldgen world's herd / swarm).
        //
        // Rules:
        //  - Read the contract by NAME through reflection, version-gated, once:
        //      * Worldgen absent, or one without WorldLife (0.1.2 and older):
        //        nothing changes — own configs, x 1.
        //      * A different WorldLife.ApiVersion: nothing changes.
        //      * A key with no positive finite value: that group scales nothing.
        //  - Our counts never drop below their own configs: ScaleCap and RollCount
        //    never return less than the base.
        //  - We listen for Worldgen's Changed event and pull the scalars again.
        //
        //  SpawnSystem group sizes are Worldgen's job; we never scale them again.

        internal const string WorldgenGuid = "com.wrenfield.syvonorgen";
        /// <summary>
        /// Matches the companion's static TryGet(string, out float) so that Delegate.CreateDelegate
        /// can bind it directly, because Func cannot express an out parameter.
        /// </summary>
        private delegate bool TryGetFn(string key, out float value);

        /// <summary>
        /// Non-null only after the version and signature checks pass, and cleared again if a later
        /// linking step throws; Linked reports exactly this field.
        /// </summary>
        private static TryGetFn _tryGet;
        private static Func<string, string> _kind;
        private static Func<string, float> _groupScale;
        private static Action<string, string> _registerKind;
        /// <summary>
        /// Makes TryLink run once per process, even if FejdStartup.Awake fires again or the first
        /// attempt failed.
        /// </summary>
        private static bool _tried;
        private static ManualLogSource _log;
        /// <summary>
        /// Null means no usable answer, either because nothing is linked or because Read rejected
        /// the value; HerdOr1 and SwarmOr1 turn null into a neutral 1.
        /// </summary>
        private static float? _herd, _swarm;

        // Raised once the sibling API is linked, and again on any Worldgen Changed.
        internal static event Action Changed;
        /// <summary>
        /// Linked depends on TryGet alone, so the optional Kind, GroupScale and RegisterKind
        /// delegates can still be null while this is true.
        /// </summary>
        internal static bool Linked => _tryGet != null;
        /// <summary>Nearest Worldgen world’s herd multiplier, or null: own config, x1 beyond.</summary>
        internal static float? Herd => _herd;
        /// <summary>Nearest Worldgen world’s swarm multiplier, or null: own config, x1 beyond.</summary>
        internal static float? Swarm => _swarm;
        internal static float HerdOr1 => _herd ?? 1f;
        internal static float SwarmOr1 => _swarm ?? 1f;

        // How often the scalars were pulled.
        internal static int Refreshes;

        /// <summary>
        /// Without a logger, every log call below is skipped through the null-conditional operator;
        /// a null owner is stored as "?".
        /// </summary>
        internal static void Setup(ManualLogSource log, string owner)
        {
            _log = log;
            _owner = owner ?? "?";
        }

        // Once, from FejdStartup.Awake.
        internal static void TryLink()
        {
            // The flag is set before the try block, so a link that fails or throws is never
            // attempted again.
            if (_tried) return;
            _tried = true;
            try
            {
                // A missing registry entry and an entry whose Instance is null both count as not
                // installed.
                if (!Chainloader.PluginInfos.TryGetValue(WorldgenGuid, out PluginInfo info) || info?.Instance == null)
                {
                    Status = "Renvitro Worldgen not installed: own config";
                    _log?.LogInfo($"[worldlife] {_owner}: {Status}.");
                    return;
                }
                // Missing metadata or version only shows as "?" in the status text and does not
                // stop linking.
                var ver = info.Metadata?.Version?.ToString() ?? "?";
                // Looks the type up by name in the assembly of the companion's plugin instance, so
                // no compile-time reference to that assembly is needed.
                var wl = info.Instance.GetType().Assembly.GetType("SyvoNorgen.WorldLife");
                if (wl == null)
                {
                    Status = $"Renvitro Worldgen {ver} has no World Life API (before 0.1.3): own config";
                    _log?.LogInfo($"[worldlife] {_owner}: {Status}.");
                    return;
                }
                var api = wl.GetField("ApiVersion", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
                // Only an int field equal to 1 passes. A missing field gives null, which fails the
                // pattern test and is logged as "missing"; any other type or number also stops
                // here.
                if (!(api is int apiI && apiI == 1))
                {
                    Status = $"Renvitro Worldgen {ver} World Life API version {api ?? "missing"} (this build reads version 1 only): own config";
                    _log?.LogWarning($"[worldlife] {_owner}: {Status}.");
                    return;
                }
                // The by-ref float parameter type selects the out-parameter signature; the return
                // type is checked on the next line because GetMethod does not filter on it.
                var tryGetInfo = wl.GetMethod("TryGet", BindingFlags.Public | BindingFlags.Static, null,
                    new[] { typeof(string), typeof(float).MakeByRefType() }, null);
                if (tryGetInfo == null || tryGetInfo.ReturnType != typeof(bool))
                {
                    Status = $"Renvitro Worldgen {ver}: WorldLife.TryGet(string, out float) not found: own config";
                    _log?.LogWarning($"[worldlife] {_owner}: {Status}.");
                    return;
                }
                // Optional members: a sibling without Kind/GroupScale still publishes herd/swarm.
                _tryGet = (TryGetFn)Delegate.CreateDelegate(typeof(TryGetFn), tryGetInfo);
                // Each optional method is bound only when both its parameters and its return type
                // match. Otherwise its field stays null and the matching wrapper (Kind,
                // GroupScale, RegisterKind) returns its fallback.
                var kindInfo = wl.GetMethod("Kind", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null);
                if (kindInfo != null && kindInfo.ReturnType == typeof(string))
                    _kind = (Func<string, string>)Delegate.CreateDelegate(typeof(Func<string, string>), kindInfo);
                var gsInfo = wl.GetMethod("GroupScale", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null);
                if (gsInfo != null && gsInfo.ReturnType == typeof(float))
                    _groupScale = (Func<string, float>)Delegate.CreateDelegate(typeof(Func<string, float>), gsInfo);
                var regKindInfo = wl.GetMethod("RegisterKind", BindingFlags.Public | BindingFlags.Static, null,
                    new[] { typeof(string), typeof(string) }, null);
                if (regKindInfo != null && regKindInfo.ReturnType == typeof(void))
                    _registerKind = (Action<string, string>)Delegate.CreateDelegate(typeof(Action<string, string>), regKindInfo);
                var ev = wl.GetEvent("Changed", BindingFlags.Public | BindingFlags.Static);
                // The handler is attached with a null target because the event is static. Without
                // the event, the scalars are pulled only once, in the Refresh call below.
                ev?.AddEventHandler(null, (Action)OnWorldgenChanged);
                Status = $"linked to Renvitro Worldgen {ver} (World Life API v1"
                    + (ev == null ? ", no Changed event" : "")
                    + (_registerKind == null ? ", no RegisterKind" : "")
                    + ")";
                _log?.LogInfo($"[worldlife] {_owner}: {Status}. SpawnSystem group sizes are Worldgen's job; we never scale them again.");
                // This first pull is not logged. Raise then tells listeners the link exists, even
                // if neither herd nor swarm has a value.
                Refresh(false);
                Raise();
            }
            catch (Exception ex)
            {
                // Clearing every delegate returns to the unlinked state, so Linked is false and
                // every wrapper gives its fallback.
                _tryGet = null;
                _kind = null;
                _groupScale = null;
                _registerKind = null;
                Status = $"Worldgen link failed ({ex.Message}): own config";
                _log?.LogWarning($"[worldlife] {_owner}: {Status}.");
            }
        }

        /// <summary>
        /// Values are re-read and logged before listeners are told, so handlers of Changed already
        /// see the new Herd and Swarm.
        /// </summary>
        private static void OnWorldgenChanged()
        {
            Refresh(log: true);
            Raise();
        }

        private static void Raise()
        {
            // The event is copied to a local before the null test. Each listener then runs in its
            // own try block, so a listener that throws is logged by its type and method name and
            // the rest still run.
            var ev = Changed;
            if (ev == null) return;
            foreach (var d in ev.GetInvocationList())
            {
                try { ((Action)d)(); }
                catch (Exception ex)
                {
                    _log?.LogWarning($"[worldlife] {_owner}: listener {d.Method.DeclaringType?.Name}.{d.Method.Name}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Counts every pull, the unlogged one from TryLink included, so Refreshes is at least 1
        /// once linking has reached this point.
        /// </summary>
        private static void Refresh(bool log)
        {
            // Both keys are read fresh each time, so a value the companion stops publishing goes
            // back to null instead of keeping the old number.
            _herd = Read("herd");
            _swarm = Read("swarm");
            Refreshes++;
            if (!log) return;
            // Example: herd 1.5 with no swarm value logs herd x1.5 and swarm x1, because the
            // missing value falls back to 1.
            if (_herd.HasValue || _swarm.HasValue)
                _log?.LogInfo($"[worldlife] {_owner}: Worldgen world life herd x{HerdOr1:0.##}, swarm x{SwarmOr1:0.##} (SpawnSystem groups scaled by Worldgen only; our own out-of-SpawnSystem spawns follow these).");
            else
                _log?.LogInfo($"[worldlife] {_owner}: no Worldgen world active: own config (x1).");
        }

        // A positive finite number is the answer; a throw, a nonsense value (0, negative,
        // NaN, Infinity) or a missing reader is no answer at all: own config.
        private static float? Read(string key)
        {
            if (_tryGet == null) return null;
            try
            {
                // The out value counts only when TryGet returns true. True with 0.5 returns 0.5;
                // true with 0, a negative number or NaN, or false with any value, gives null.
                if (_tryGet(key, out float v) && !float.IsNaN(v) && !float.IsInfinity(v) && v > 0f)
                    return v;
                return null;
            }
            catch { return null; }
        }

        /// <summary>Worldgen's kind for a prefab, or null when not linked, Kind missing, the reader threw, or the prefab is empty.</summary>
        internal static string Kind(string prefab)
        {
            if (_kind == null || string.IsNullOrEmpty(prefab)) return null;
            try { return _kind(prefab); } catch { return null; }
        }

        /// <summary>Worldgen’s SpawnSystem GroupScale multiplier, or 1 when not linked / on throw / non-finite.</summary>
        internal static float GroupScale(string prefab)
        {
            if (_groupScale == null || string.IsNullOrEmpty(prefab)) return 1f;
            try
            {
                float v = _groupScale(prefab);
                // Example: 2.0 passes through, while 0, -1, NaN or Infinity all become 1, so a
                // caller can multiply by the result without checking it.
                return !(float.IsNaN(v) || float.IsInfinity(v) || v <= 0f) ? v : 1f;
            }
            catch { return 1f; }
        }

        /// <summary>
        /// Registers a prefab's kind with Worldgen's World Life.
        /// Returns true when the call went through; false when RegisterKind is missing, the prefab is empty, or the call threw.
        /// </summary>
        internal static bool RegisterKind(string prefab, string kind)
        {
            // Only the prefab is checked; a null or empty kind is still passed on to the
            // companion.
            if (_registerKind == null || string.IsNullOrEmpty(prefab)) return false;
            try
            {
                _registerKind(prefab, kind);
                return true;
            }
            catch (Exception ex)
            {
                _log?.LogWarning($"[worldlife] {_owner}: RegisterKind {prefab}: {ex.Message}");
                return false;
            }
        }

        /// <summary>A herd group cap only grows with the server’s ecosystem, never shrinks below baseCap.</summary>
        internal static int ScaleCap(int baseCap, float k) =>
            k <= 1.001f ? baseCap : Mathf.Max(baseCap, Mathf.RoundToInt(baseCap * k));

        /// <summary>
        /// A per-spawn-attempt total count: floor(base·k), plus a fractional chance. Never below base.
        /// </summary>
        internal static int RollCount(int baseN, float k)
        {
            // Multipliers up to 1.001 count as 1, and a zero or negative base comes back
            // unchanged, so no random number is drawn in those cases.
            if (k <= 1.001f || baseN <= 0) return baseN;
            float want = baseN * k;
            int n = Mathf.FloorToInt(want);
            // The fractional part becomes the chance of one extra spawn. Base 3 with k 1.5 wants
            // 4.5, floors to 4, and becomes 5 when Random.value falls below 0.5.
            if (UnityEngine.Random.value < want - n) n++;
            return Mathf.Max(baseN, n);
        }

        /// <summary>
        /// Herd animals — the moose and seal species:
        /// GM_MooseMeadow, GM_MooseForest, and five seals.
        /// </summary>
        internal static readonly string[] HerdAnimals =
        {
            "GM_MooseMeadow", "GM_MooseForest",
            "GM_SealMeadow", "GM_SealForest", "GM_SealBog", "GM_SealHeath", "GM_SealMist",
        };

        /// <summary>
        /// Set by Setup; it tags each [worldlife] log line with the owner name passed in.
        /// </summary>
        private static string _owner = "?";
        /// <summary>
        /// Replaced at every exit of TryLink, the failure branch included, so it holds the latest
        /// linking outcome as readable text.
        /// </summary>
        internal static string Status = "not looked up yet";

        [HarmonyPatch(typeof(FejdStartup), "Awake")]
        internal static class FejdAwakePatch
        {
            /// <summary>
            /// Priority.Last orders this postfix after other FejdStartup.Awake postfixes that have
            /// a higher priority.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix() => WorldLifeLink.TryLink();
        }
    }
}
