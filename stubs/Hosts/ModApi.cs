// Stand-in for the game's mod API (StolenRealmModAPI): StolenRealmMod, the base class of a mod's
// plugin, whose Awake applies the plugin assembly's Harmony patches and then calls OnModLoaded.
using HarmonyLib;

namespace StolenRealmModAPI
{
    public abstract class StolenRealmMod : BepInEx.BaseUnityPlugin
    {
        protected Harmony Harmony { get; private set; }

        protected virtual void Awake()
        {
            Harmony = new Harmony(Info.Metadata.GUID);
            Harmony.PatchAll(GetType().Assembly);
            OnModLoaded();
        }

        protected abstract void OnModLoaded();
    }
}
