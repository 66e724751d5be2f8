/*
 * Hooks the game's start to register a string-carrying routed RPC handler, sends messages through
 * that RPC, and shows each received message as a centred HUD notice. Registration happens in the
 * Harmony postfix, Announce is the sending entry point, and RPC_Show is the handler each client
 * runs.
 */
using HarmonyLib;
using UnityEngine;

namespace SyvoNor
{
    // A small dedicated routed RPC ("ValheimRPG_BiomeTierUp") that is
    // registered once per ZRoutedRpc instance when the game starts. The
    // sender routes the message to all peers and each client displays
    // it locally. The guard field below keeps registration to one time
    // per instance.
    [HarmonyPatch]
    internal static class BiomeAnnounce
    {
        private const string Rpc = "ValheimRPG_BiomeTierUp";
        /// <summary>
        /// Null until a registration succeeds.
        /// </summary>
        private static ZRoutedRpc _registeredOn;

        [HarmonyPatch(typeof(Game), "Start")]
        [HarmonyPostfix]
        private static void Game_Start_Postfix()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            // If no instance exists when the game starts, nothing is registered and there is no
            // retry until the next start.
            if (rpc == null || rpc == _registeredOn) return;
            rpc.Register<string>(Rpc, RPC_Show);
            _registeredOn = rpc;
        }

        // Broadcast a centred announcement to every player.
        public static void Announce(string message)
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            // Null or empty messages are never sent.
            if (rpc == null || string.IsNullOrEmpty(message)) return;
            rpc.InvokeRoutedRPC(0L, Rpc, message);
        }

        // Receiver side — runs on each client. Guards against the
        // MessageHud singleton or the local player being null at the
        // moment the packet lands.
        private static void RPC_Show(long sender, string message)
        {
            // A message arriving before the HUD or local player exists is dropped, not queued.
            if (MessageHud.instance != null && Player.m_localPlayer != null && !string.IsNullOrEmpty(message))
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, message, 0, null, false, true);
        }
    }
}
