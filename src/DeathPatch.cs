/*
 * After EnemyHealth.DeathRPC runs and SemiFunc.MasterOnlyRPC accepts the call's message info, the
 * enemy health's instance ID is added to Plugin.Deaths.
 */
using HarmonyLib;
using Photon.Pun;

namespace RepoEnemyWatch
{
    [HarmonyPatch(typeof(EnemyHealth), "DeathRPC")]
    internal static class DeathPatch
    {
        private static void Postfix(EnemyHealth __instance, PhotonMessageInfo __1)
        {
            if (SemiFunc.MasterOnlyRPC(__1))
                Plugin.Deaths.Add(__instance.GetInstanceID());
        }
    }
}
