using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Burst2Flame;
using HarmonyLib;

namespace HelldiverTree
{
    /// <summary>
    /// Refuses a stratagem's activation when another player can't handle it,
    /// telling the player why.
    /// Every ExecuteAction overload is patched.
    /// </summary>
    [HarmonyPatch]
    internal static class PlayerMovement_ExecuteAction_Patch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            // All declared overloads are matched by name, so a new overload is covered without
            // editing this list.
            return AccessTools.GetDeclaredMethods(typeof(PlayerMovement))
                .Where(m => m.Name == "ExecuteAction");
        }

        private static bool Prefix(ActionInfo actionInfo, ref bool __result)
        {
            // Every action outside this mod's registry runs untouched.
            if (actionInfo == null || !Registry.Actions.Contains(actionInfo))
            {
                return true;
            }
            string why = PeerCheck.WhyNot();
            if (why == null)
            {
                return true;
            }
            PeerCheck.Notify(why);
            // A false result with the original skipped leaves the action unused, as if refused by
            // the game.
            __result = false;
            return false;
        }
    }
}
