using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Burst2Flame.Observable;
using HarmonyLib;

namespace HelldiverTree;

/// <summary>
/// Test rig. A hero with the configured name owns every Helldiver skill and gets
/// extra actions at the start of each turn.
///
/// Every Helldiver skill is observer-linked, so filling SavedMap unlocks the whole
/// tree as if the player owned it. One character by name, everyone else untouched.
/// </summary>
internal static class TestHero
{
    private static ConfigEntry<string> _name;
    private static ConfigEntry<int> _extraActions;

    internal static void Init(ConfigFile config)
    {
        // Is returns false on an empty name, so the default keeps the rig off.
        _name = config.Bind("Testing", "TestHeroName", "",
            "A hero with exactly this name knows every Helldiver skill without spending points. Empty = off.");
        // The acceptable range limits this to 0 to 20.
        _extraActions = config.Bind("Testing", "ExtraActionsPerTurn", 3,
            new ConfigDescription("Extra actions the test hero gets at the start of each turn.",
                new AcceptableValueRange<int>(0, 20)));
    }

    internal static bool Is(Character c)
        => c != null && _name != null && !string.IsNullOrEmpty(_name.Value)
           && c.CharacterName == _name.Value;

    /// <summary>Extra actions per turn while a test hero is active. Read by the turn-start patch.</summary>
    internal static int ExtraActions => _extraActions?.Value ?? 0;

    /// <summary>Every Helldiver skill, set to full.</summary>
    internal static void GrantAll(Character c)
    {
        if (!Is(c) || !Registry.Ready) return;
        var map = c.SavedMap;
        if (map == null) return;

        var added = 0;
        foreach (var skill in Registry.Skills)
        {
            // Skills already at 1 or more are skipped, so repeat calls each turn change nothing.
            if (map.TryGetValue(skill.Guid, out var have) && have >= 1f) continue;
            map[skill.Guid] = 1f;
            added++;
        }
        // Only logs when something was added, so repeated turns stay quiet.
        if (added > 0) Plugin.ModLog.LogInfo($"Test hero {c.CharacterName}: granted {added} Helldiver skills.");
    }
}

/// <summary>Loaded test heroes arrive with the whole tree already learned.</summary>
[HarmonyPatch(typeof(GameLogic), "LoadCharacters")]
internal static class TestHero_LoadCharacters_Patch
{
    /// <summary>
    /// This reads the private field by name, so it breaks if that field is renamed.
    /// </summary>
    private static readonly AccessTools.FieldRef<GameLogic, List<Character>> MyCharacters =
        AccessTools.FieldRefAccess<GameLogic, List<Character>>("AllMyCharacters");

    /// <summary>
    /// A postfix, so the list is filled before it is walked.
    /// </summary>
    private static void Postfix(GameLogic __instance)
    {
        var all = MyCharacters(__instance);
        if (all == null) return;
        foreach (var c in all) TestHero.GrantAll(c);
    }
}

/// <summary>Selecting a test hero grants the tree as well.</summary>
[HarmonyPatch(typeof(GameLogic), "CurrentlySelectedCharacter", MethodType.Setter)]
internal static class TestHero_SelectCharacter_Patch
{
    /// <summary>
    /// The prefix sees the incoming value before the setter stores it. Null is handled by Is.
    /// </summary>
    private static void Prefix(Character value) => TestHero.GrantAll(value);
}

/// <summary>Test heroes get extra action points at the start of each turn.</summary>
[HarmonyPatch(typeof(Character), "ProcessAttributesOnNewTurn")]
internal static class TestHero_NewTurn_Patch
{
    private static void Postfix(Character __instance)
    {
        if (!TestHero.Is(__instance)) return;
        TestHero.GrantAll(__instance);   // catches characters added after character select
        var extra = TestHero.ExtraActions;
        // The postfix adds on top of whatever the game's turn start set.
        if (extra > 0) __instance["ActionPoints"] = __instance["ActionPoints"] + extra;
    }
}
