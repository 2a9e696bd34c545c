/*
 * After EnemyParent.SpawnRPC, when SemiFunc.MasterOnlyRPC accepts the call, the enemy is passed to
 * Plugin.RememberLiveBudget and its health's entry is removed from Plugin.Deaths.
 */
using HarmonyLib;
using Photon.Pun;

namespace RepoEnemyWatch
{
    [HarmonyPatch(typeof(EnemyParent), "SpawnRPC")]
    internal static class SpawnPatch
    {
        private static void Postfix(EnemyParent __instance, PhotonMessageInfo __0)
        {
            if (!SemiFunc.MasterOnlyRPC(__0)) return;
            Plugin.RememberLiveBudget(__instance);
            var health = Plugin.Health(__instance);
            if (health) Plugin.Deaths.Remove(health.GetInstanceID());
        }
    }
}
