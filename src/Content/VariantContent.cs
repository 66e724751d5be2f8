/*
 * Runs the variant-item and moose/seal registrations once per process and stores the logger and
 * host name that those registrations log through. It returns the collected display texts keyed by
 * token. The static Registered flag makes every later call return an empty dictionary without
 * doing anything.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;

namespace SyvoNor.Content
{
    /// <summary>
    /// The vanilla-creature content: variant items built from a copy of a vanilla drop, and the
    /// moose / seal content. It is registered once per process: the first plugin to call Register
    /// wins, later calls get an empty dictionary.
    /// </summary>
    internal static class VariantContent
    {
        internal static ManualLogSource Log;
        internal static bool Registered;
        internal static string Host = "?";

        /// <summary>Harmony classes this content carries.</summary>
        internal static readonly Type[] PatchClasses = { typeof(MooseSeals.SpawnCenterPatch), typeof(PassiveUntilHit.IsEnemyPatch) };

        internal static Dictionary<string, string> Register(ManualLogSource log, string host)
        {
            var words = new Dictionary<string, string>();
            // The flag is set before any work, so a call that fails partway is still not repeated.
            if (Registered) return words;
            Registered = true;
            Log = log;
            Host = host;
            // Each group has its own try, so a failure in one still lets the other register, and
            // errors are logged rather than thrown to the caller.
            try { CreatureVariantItems.Register(words); }
            catch (Exception e) { Log.LogError("Creature variant items failed: " + e); }
            try { MooseSeals.RegisterItems(words); MooseSeals.RegisterCreatures(words); }
            catch (Exception e) { Log.LogError("Moose / seals failed: " + e); }
            foreach (string line in MooseSeals.Report) Log.LogInfo("Moose / seal: " + line);
            Log.LogInfo(string.Format("Vanilla-creature content registered by {0}: {1} variant pelts/hides/trophies, {2} moose/seal items, {3} moose/seal creatures.",
                Host, CreatureVariantItems.Registered, MooseSeals.ItemsRegistered, MooseSeals.Report.Count));
            return words;
        }
    }
}
