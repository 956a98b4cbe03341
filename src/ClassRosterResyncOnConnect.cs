/*
 * After the server receives a peer's character ID, this postfix rebroadcasts the full class roster
 * to everyone and sends the perk config only to that peer; any exception is logged rather than
 * thrown.
 */
using HarmonyLib;
using UnityEngine;
using System;

[HarmonyPatch(typeof(ZNet), "RPC_CharacterID")]
public static class ClassRosterResyncOnConnect
{
    [HarmonyPostfix]
    public static void Postfix(ZRpc rpc, ZDOID characterID)
    {
        try
        {
            // No character yet - nothing to resync
            if (characterID.IsNone()) return;

            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                PlayerClassManager.BroadcastFullRoster();

                // Push the perk config only to the peer that just identified itself
                foreach (var peer in ZNet.instance.GetPeers())
                {
                    // Matching the peer's RPC to the incoming one finds the sender, and break
                    // stops after the first match.
                    if (peer != null && peer.m_rpc == rpc)
                    {
                        ValheimClassObelisk.PerkConfigSync.PushTo(peer.m_uid);
                        break;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Debug.LogError("[ValheimWeaponClasses] Class roster resync failed: " + ex.Message);
        }
    }
}
