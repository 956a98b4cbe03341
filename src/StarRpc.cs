/*
 * Patches ZRoutedRpc's bool constructor so that a CO_SetStarRanks handler taking a long and a
 * string is registered, routing those payloads to ClassStarManager.AcceptRankReport.
 */
using System;
using HarmonyLib;
using Jotunn;

/// <summary>
/// Registers the rank report RPC whenever a ZRoutedRpc instance is constructed.
/// </summary>
[HarmonyPatch(typeof(ZRoutedRpc), MethodType.Constructor, new Type[] { typeof(bool) })]
public static class StarRpc
{
    public const string EventName = "CO_SetStarRanks";

    [HarmonyPostfix]
    public static void Constructor_Postfix()
    {
        try
        {
            // Reads the static instance rather than the constructed object, so nothing is
            // registered while it is null; a registration failure is logged, not rethrown.
            if (ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.Register<long, string>(EventName, ClassStarManager.AcceptRankReport);
                Logger.LogInfo("[Stars] rank report RPC registered (CO_SetStarRanks)");
            }
        }
        catch (Exception ex)
        {
            Logger.LogError("[Stars] RPC registration failed: " + ex.Message);
        }
    }
}
