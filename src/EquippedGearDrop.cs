/*
 * Drops a dying non-player creature's gear at its feet, as a Harmony prefix on Character.OnDeath
 * that Init installs along with cached field accessors for the equipment slots. The prefix acts
 * only on the network owner and only once per ZDO id, and it gives way when SagaHandles reports
 * that an optional external tombstone type claims the creature. A normal creature rolls DropChance
 * for each equipped piece. A creature that WorldPlugin.IsRenegade reports or that is tamed drops
 * every equipped piece, every distinct prefab its VisEquipment hashes name, and its whole
 * inventory. The ItemData set and the prefab-name set it builds up along the way keep one item
 * from dropping twice through different routes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SyvoNor
{
    /// <summary>
    /// Make creatures drop the gear they are EQUIPPED with on death. Each equipped piece drops with
    /// DropChance; renegade vikings and tamed creatures drop everything they carry (equipped items, the
    /// items their visible equipment shows, and their inventory). Bosses only drop their gear when
    /// DropBossGear is on. Runs only on the owner and once per creature, so drops don't duplicate across
    /// peers. When the Saga viking tombstone is installed and claims the creature, it is left to that.
    /// </summary>
    internal static class EquippedGearDrop
    {
        public static ConfigEntry<bool> Enable;
        public static ConfigEntry<float> DropChance;     // 0-1 per equipped piece
        public static ConfigEntry<bool> DropBossGear;    // also drop from bosses (usually off)

        // Vanilla equipment slot fields (Humanoid).
        private static readonly string[] Slots =
        {
            "m_rightItem", "m_leftItem", "m_helmetItem", "m_chestItem", "m_legItem", "m_shoulderItem", "m_utilityItem"
        };
        // Vanilla equipped-item hashes (VisEquipment) — every non-zero one names an item prefab.
        private static readonly string[] VisSlots =
        {
            "m_currentRightItemHash", "m_currentLeftItemHash", "m_currentChestItemHash", "m_currentLegItemHash",
            "m_currentHelmetItemHash", "m_currentShoulderItemHash", "m_currentUtilityItemHash"
        };
        /// <summary>
        /// Lets Init find the private static Death_Pre by name when it builds the Harmony prefix.
        /// </summary>
        private const BindingFlags Flags = BindingFlags.Static | BindingFlags.NonPublic;

        /// <summary>
        /// Indexes match Slots and VisSlots one to one. An entry stays null when its field can't be
        /// found, and Death_Pre skips null entries.
        /// </summary>
        private static AccessTools.FieldRef<Humanoid, ItemDrop.ItemData>[] _refs;
        private static AccessTools.FieldRef<VisEquipment, int>[] _visRefs;
        /// <summary>
        /// ZDO ids that have already dropped, so that a second OnDeath call for the same creature
        /// does nothing. Death_Pre keeps its size bounded.
        /// </summary>
        private static readonly HashSet<ZDOID> _done = new HashSet<ZDOID>();
        /// <summary>
        /// Filled in lazily by SagaHandles. It stays null when the external type or its
        /// Handles(Character) method can't be found.
        /// </summary>
        private static Func<Character, bool> _sagaHandles;
        private static bool _sagaResolved;

        public static void Init(Harmony h, ConfigFile config)
        {
            Enable = config.Bind("CreatureGear", "DropEquippedGear", true,
                "Creatures drop the gear they're EQUIPPED with (weapon/shield/armor/cape/utility) on death — so RenegadeViking NPCs (and any geared creature) leave behind what they were using. Per-piece chance below.");
            DropChance = config.Bind("CreatureGear", "EquippedDropChance", 0.25f,
                "Chance (0-1) for EACH equipped piece to drop on death. 0.25 = each item drops ~25% of the time.");
            DropBossGear = config.Bind("CreatureGear", "DropBossEquippedGear", false,
                "Also drop equipped gear from bosses (default off — bosses have their own curated drops).");

            try
            {
                _refs = new AccessTools.FieldRef<Humanoid, ItemDrop.ItemData>[Slots.Length];
                for (int i = 0; i < Slots.Length; i++)
                {
                    // Each field gets its own try, so one missing slot field only removes that
                    // slot and the rest still resolve.
                    try { _refs[i] = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>(Slots[i]); }
                    catch (Exception e) { WorldPlugin.Log?.LogWarning($"[geardrop] slot field '{Slots[i]}' not found: {e.Message}"); }
                }

                _visRefs = new AccessTools.FieldRef<VisEquipment, int>[VisSlots.Length];
                for (int i = 0; i < VisSlots.Length; i++)
                {
                    try { _visRefs[i] = AccessTools.FieldRefAccess<VisEquipment, int>(VisSlots[i]); }
                    catch (Exception e) { WorldPlugin.Log?.LogWarning($"[geardrop] visual field '{VisSlots[i]}' not found: {e.Message}"); }
                }

                // Without this hook nothing in the class runs at all. The config entries are bound
                // but no drops happen.
                var m = AccessTools.Method(typeof(Character), "OnDeath");
                if (m != null)
                    h.Patch(m, prefix: new HarmonyMethod(typeof(EquippedGearDrop).GetMethod(nameof(Death_Pre), Flags)));
                else
                    WorldPlugin.Log?.LogWarning("[geardrop] Character.OnDeath not found; equipped-gear drops disabled.");

                WorldPlugin.Log?.LogInfo("[geardrop] equipped-gear-drop hook initialized.");
            }
            catch (Exception e)
            {
                WorldPlugin.Log?.LogWarning($"[geardrop] init failed: {e.Message}");
            }
        }

        // True when the Saga viking tombstone (if installed) takes care of this creature's gear.
        internal static bool SagaHandles(Character c)
        {
            // The flag is set before the lookup, so a failed or missing lookup is not retried on
            // later deaths and simply leaves _sagaHandles null.
            if (!_sagaResolved)
            {
                _sagaResolved = true;
                try
                {
                    Type t = AccessTools.TypeByName("RenvitroSaga.VikingTombstone");
                    MethodInfo handles = t != null ? AccessTools.Method(t, "Handles", new[] { typeof(Character) }) : null;
                    if (handles != null)
                        _sagaHandles = (Func<Character, bool>)Delegate.CreateDelegate(typeof(Func<Character, bool>), handles);
                    WorldPlugin.Log?.LogInfo("[geardrop] Saga viking tombstone " + (_sagaHandles != null
                        ? "found: renegade vikings are left to it."
                        : "not installed: renegade vikings drop on the ground."));
                }
                catch (Exception e)
                {
                    WorldPlugin.Log?.LogWarning($"[geardrop] Saga tombstone lookup failed: {e.Message}");
                }
            }
            if (_sagaHandles == null) return false;
            // An exception thrown by the external method counts as "not handled", so the creature
            // drops its gear normally.
            try { return _sagaHandles(c); }
            catch { return false; }
        }

        /// <summary>
        /// Runs as a prefix, before vanilla death handling removes the creature, while its
        /// equipment fields, visuals and inventory can still be read.
        /// </summary>
        private static void Death_Pre(Character __instance)
        {
            try
            {
                if (!WorldPlugin.Active || Enable == null || !Enable.Value) return;
                var hum = __instance as Humanoid;
                if (hum == null || hum.IsPlayer()) return;
                var nview = __instance.GetComponent<ZNetView>();
                // Only the owner spawns drops. Non-owner peers return here, so each drop happens
                // once across the network.
                if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
                if (SagaHandles(__instance)) return;
                ZDO zdo = nview.GetZDO();
                // HashSet.Add returns false for an id it already holds, which stops repeat calls
                // for the same creature.
                if (zdo == null || !_done.Add(zdo.m_uid)) return;
                // Once more than 512 ids are stored, the set is emptied and re-seeded with the
                // current id, which caps its memory.
                if (_done.Count > 512)
                {
                    _done.Clear();
                    _done.Add(zdo.m_uid);
                }

                bool dropAll = WorldPlugin.IsRenegade(hum) || hum.IsTamed();
                // A boss is skipped only when it isn't drop-all. A tamed or renegade boss still
                // drops everything.
                if (!dropAll && hum.IsBoss() && (DropBossGear == null || !DropBossGear.Value)) return;

                Vector3 pos = __instance.transform.position + Vector3.up * 0.5f;
                // With dropAll the chance is 1, so the roll below is never made. Otherwise, at
                // 0.25 a piece is skipped whenever Random.value is above 0.25, which is about
                // three rolls in four.
                float chance = dropAll ? 1f : Mathf.Clamp01(DropChance.Value);
                var seen = new HashSet<ItemDrop.ItemData>();
                var droppedNames = new HashSet<string>();
                int count = 0;

                foreach (var r in _refs)
                {
                    if (r == null) continue;
                    ItemDrop.ItemData item = r(hum);
                    // seen holds ItemData references, so an item held in two slots, or found again
                    // later in the inventory, drops only once.
                    if (!IsRealItem(item) || !seen.Add(item)) continue;
                    if (chance < 1f && UnityEngine.Random.value > chance) continue;
                    Drop(item, pos);
                    // The name is recorded so that the visual-hash pass below doesn't spawn a
                    // second copy of a prefab already dropped from a slot.
                    droppedNames.Add(item.m_dropPrefab.name);
                    count++;
                }

                if (dropAll)
                {
                    var vis = __instance.GetComponent<VisEquipment>();
                    int hashes = 0;
                    if (vis != null && _visRefs != null && ObjectDB.instance != null)
                    {
                        foreach (var vr in _visRefs)
                        {
                            if (vr == null) continue;
                            int hash = vr(vis);
                            if (hash == 0) continue;
                            hashes++;
                            GameObject prefab = ObjectDB.instance.GetItemPrefab(hash);
                            // A hash is skipped when no prefab is registered for it, when its
                            // ItemData has no icon, or when a prefab with that name has already
                            // been dropped.
                            bool skip = true;
                            if (prefab != null && HasIcon(prefab.GetComponent<ItemDrop>()?.m_itemData))
                                skip = !droppedNames.Add(prefab.name);
                            if (skip) continue;
                            // Visual-only gear has no ItemData instance, so the prefab itself is
                            // instantiated with its default item data.
                            DropPrefab(prefab, pos);
                            count++;
                        }
                    }

                    // Inventory items also pass through seen, so equipped items that also sit in
                    // the inventory are not dropped a second time.
                    Inventory inv = hum.GetInventory();
                    if (inv != null)
                    {
                        foreach (var item in inv.GetAllItems())
                        {
                            if (IsRealItem(item) && seen.Add(item))
                            {
                                Drop(item, pos);
                                count++;
                            }
                        }
                    }

                    string name = Utils.GetPrefabName(__instance.gameObject);
                    WorldPlugin.Log?.LogInfo($"[geardrop] {name} dropAll=true: dropped {count} item(s) (visEquip hashes={hashes}).");
                }
                else if (count > 0)
                {
                    string name = Utils.GetPrefabName(__instance.gameObject);
                    WorldPlugin.Log?.LogInfo($"[geardrop] {name} dropped {count} item(s).");
                }
            }
            catch (Exception e)
            {
                WorldPlugin.Log?.LogWarning($"[geardrop] drop failed: {e.Message}");
            }
        }

        // An item with an icon whose drop prefab is registered in the ObjectDB.
        internal static bool IsRealItem(ItemDrop.ItemData it) =>
            HasIcon(it) && it.m_dropPrefab != null && ObjectDB.instance != null
            && ObjectDB.instance.GetItemPrefab(it.m_dropPrefab.name) != null;

        /// <summary>
        /// Null-safe check that the first icon slot is filled. A null item, null shared data, or an
        /// empty icon array gives false.
        /// </summary>
        internal static bool HasIcon(ItemDrop.ItemData it) =>
            it?.m_shared != null && it.m_shared.m_icons != null && it.m_shared.m_icons.Length != 0
            && it.m_shared.m_icons[0] != null;

        private static void Drop(ItemDrop.ItemData it, Vector3 basePos)
        {
            // Scatters each drop by up to 0.5 units around the point half a unit above the
            // creature, so the items don't all stack in one spot.
            Vector3 pos = basePos + UnityEngine.Random.insideUnitSphere * 0.5f;
            // Mathf.Max turns a stack of 0 into a drop of one item.
            ItemDrop.DropItem(it, Mathf.Max(1, it.m_stack), pos, Quaternion.identity);
        }

        private static void DropPrefab(GameObject prefab, Vector3 basePos)
        {
            Vector3 pos = basePos + UnityEngine.Random.insideUnitSphere * 0.5f;
            UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
        }
    }
}
