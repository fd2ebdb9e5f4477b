using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace HelldiverTree;

/// <summary>
/// The Helldiver tab in the skill tree screen: a copy of one of the
/// game's tabs and an emptied copy of one of its showers, pointed at
/// the mod's own skill type.
/// </summary>
internal static class TreeUi
{
    private const string TabName = "Skill Tree Tab (Helldiver)";
    private const string ShowerName = "Helldiver Tree";

    private static readonly AccessTools.FieldRef<SkillTreeManager, Transform> TabHolder =
        AccessTools.FieldRefAccess<SkillTreeManager, Transform>("tabHolder");
    private static readonly AccessTools.FieldRef<SkillTreeManager, SkillTreeShower[]> Showers =
        AccessTools.FieldRefAccess<SkillTreeManager, SkillTreeShower[]>("skillTreeShowers");
    private static readonly AccessTools.FieldRef<SkillTreeManager, Dictionary<SkillType, List<SkillTreeItem>>> ItemDict =
        AccessTools.FieldRefAccess<SkillTreeManager, Dictionary<SkillType, List<SkillTreeItem>>>("skillTreeItemDict");
    internal static readonly AccessTools.FieldRef<SkillTreeTab, SkillType> TabType =
        AccessTools.FieldRefAccess<SkillTreeTab, SkillType>("skillType");
    internal static readonly AccessTools.FieldRef<SkillTreeTab, Text> TabLabel =
        AccessTools.FieldRefAccess<SkillTreeTab, Text>("treeName");
    private static readonly AccessTools.FieldRef<SkillTreeTab, DLCLinker> DlcLinker =
        AccessTools.FieldRefAccess<SkillTreeTab, DLCLinker>("dlcLinker");

    /// <summary>
    /// Always safe to call, does nothing if the game updates out from
    /// under it.
    /// </summary>
    internal static void Prepare(SkillTreeManager manager)
    {
        // Everything below needs the mod's skill type registered; without it the method leaves the
        // screen untouched.
        Registry.EnsureRegistered();
        if (!Registry.Ready)
        {
            return;
        }

        var holder = TabHolder(manager);
        if (holder != null && holder.Find(TabName) == null)
        {
            var tabs = Enumerable.Range(0, holder.childCount).Select(holder.GetChild)
                .Where(t => t.GetComponent<SkillTreeTab>() != null).ToList();
            // A tab without a DLC linker is preferred as the copy source, so there is less lock
            // state to strip.
            var source = tabs.FirstOrDefault(t => t.GetComponentInChildren<DLCLinker>(true) == null)
                ?? tabs.FirstOrDefault();
            if (source != null)
            {
                var tab = UnityEngine.Object.Instantiate(source.gameObject, holder, false);
                tab.name = TabName;
                tab.transform.SetAsLastSibling();
                tab.SetActive(true);
                RemoveDlcLock(tab.GetComponent<SkillTreeTab>());
            }
        }

        // The shelf the shower lives on, by however many kinds there are now.
        int tabIndex = GlobalSettingsManager.instance.miscSettings.SkillTabTypes.IndexOf(Registry.Tree);
        var showers = Showers(manager);
        if (tabIndex < 0 || showers == null || showers.Length == 0)
        {
            return;
        }

        // The shower array can be shorter than the index, and a slot can be empty.
        var ours = showers.Length > tabIndex ? showers[tabIndex] : null;
        if (ours == null)
        {
            // Not built by hand: copy one and empty it, so it keeps whatever
            // else that kind of shower does (sorting, for one).
            var original = showers.Last(s => s != null);
            var made = UnityEngine.Object.Instantiate(original.gameObject, original.transform.parent, false);
            made.name = ShowerName;
            // Children go in reverse so removing one does not shift the ones still to visit;
            // DestroyImmediate leaves the count at zero for the check below.
            for (int i = made.transform.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.DestroyImmediate(made.transform.GetChild(i).gameObject);
            }
            made.SetActive(false);
            ours = made.GetComponent<SkillTreeShower>();
            var grown = showers.ToList();
            // Pads with nulls so the index is in range before it is assigned, leaving any other
            // gap slots null.
            while (grown.Count <= tabIndex)
            {
                grown.Add(null);
            }
            grown[tabIndex] = ours;
            // The array is replaced, not resized, and written back through the field reference.
            Showers(manager) = grown.ToArray();
        }

        // Fill an empty shower with its skills.
        if (ours.transform.childCount == 0)
        {
            manager.PopulateTree(Registry.Tree);
        }
        SyncItems(manager);
    }

    /// <summary>Strips the DLC lock off the copied tab.</summary>
    private static void RemoveDlcLock(SkillTreeTab tab)
    {
        if (tab == null)
        {
            return;
        }
        // The field is cleared first, so a later check in FixTab sees no linker and skips this.
        DlcLinker(tab) = null;
        foreach (var linker in tab.GetComponentsInChildren<DLCLinker>(true))
        {
            // Show what the linker hides when active, then drop the linker.
            foreach (var shown in linker.DisableWhenActive ?? Array.Empty<GameObject>())
            {
                if (shown != null)
                {
                    shown.SetActive(true);
                }
            }
            // Removing the linker's whole object keeps it from hiding those objects again.
            UnityEngine.Object.DestroyImmediate(linker.gameObject);
        }
    }

    /// <summary>
    /// Rebuilds the manager's item list for the Helldiver tree from the
    /// items on its shower.
    /// </summary>
    internal static void SyncItems(SkillTreeManager manager)
    {
        var dict = ItemDict(manager);
        int tabIndex = GlobalSettingsManager.instance.miscSettings.SkillTabTypes.IndexOf(Registry.Tree);
        var showers = Showers(manager);
        if (dict == null || tabIndex < 0 || showers == null || showers.Length <= tabIndex || showers[tabIndex] == null)
        {
            return;
        }
        var shower = showers[tabIndex].transform;
        // Items are read straight from the shower's children, so the list matches the shower order
        // and skips children without an item.
        dict[Registry.Tree] = Enumerable.Range(0, shower.childCount).Select(i => shower.GetChild(i).GetComponent<SkillTreeItem>())
            .Where(x => x != null).ToList();
    }

    /// <summary>Keeps the copied tab active, pointed at the Helldiver skill type and unlocked.</summary>
    internal static void FixTab(SkillTreeManager manager)
    {
        var holder = TabHolder(manager);
        // The tab is found by its fixed name, so it must match what Prepare gave the copy.
        var tab = holder == null ? null : holder.Find(TabName)?.GetComponent<SkillTreeTab>();
        if (tab == null || !Registry.Ready)
        {
            return;
        }
        // The copy keeps its source's state (it can come out of the game
        // inactive or locked), put it back in line with what it represents.
        if (!tab.gameObject.activeSelf)
        {
            tab.gameObject.SetActive(true);
        }
        if (TabType(tab) != Registry.Tree)
        {
            tab.Init(Registry.Tree);
        }
        if (DlcLinker(tab) != null)
        {
            RemoveDlcLock(tab);
        }
    }
}

/// <summary>Makes the tab and its skills.</summary>
[HarmonyPatch(typeof(SkillTreeManager), "Initialize")]
internal static class SkillTreeManager_Initialize_Patch
{
    /// <summary>
    /// Prefix so the tab and shower exist before the game initializes; the postfix then fixes the
    /// tab its init may have changed.
    /// </summary>
    private static void Prefix(SkillTreeManager __instance) => TreeUi.Prepare(__instance);
    private static void Postfix(SkillTreeManager __instance) => TreeUi.FixTab(__instance);
}

/// <summary>
/// Once the Helldiver tree is populated, the manager's item list for it
/// is rebuilt from the shower.
/// </summary>
[HarmonyPatch(typeof(SkillTreeManager), "PopulateTree")]
internal static class SkillTreeManager_PopulateTree_Patch
{
    private static void Postfix(SkillTreeManager __instance, SkillType skillType)
    {
        // Other trees keep the game's own list.
        if (skillType == Registry.Tree)
        {
            TreeUi.SyncItems(__instance);
        }
    }
}

/// <summary>
/// The tab flips between two names depending on whether it is locked,
/// and there is no DLC here to be locked by, so pin the name.
/// </summary>
[HarmonyPatch(typeof(SkillTreeTab), "Init")]
internal static class SkillTreeTab_Init_Patch
{
    private static void Postfix(SkillTreeTab __instance, SkillType type)
    {
        var label = TreeUi.TabLabel(__instance);
        if (type == Registry.Tree && label != null)
        {
            label.text = Registry.TreeName;
        }
    }
}

/// <summary>
/// The tooltip shows the tree's number where the game's own trees show
/// a name: put the Helldiver name in its place.
/// </summary>
[HarmonyPatch(typeof(Tooltip), "ShowSkillTooltip", new Type[]
{
    typeof(Burst2Flame.SkillInfo), typeof(Character), typeof(bool), typeof(bool), typeof(bool),
})]
internal static class Tooltip_ShowSkillTooltip_Patch
{
    private static readonly System.Text.RegularExpressions.Regex Number =
        new System.Text.RegularExpressions.Regex(@"\b" + ((int)Registry.Tree).ToString() + @"\b");
    private static void Postfix(Tooltip __instance, Burst2Flame.SkillInfo skill)
    {
        if (!Registry.IsOurs(skill))
        {
            return;
        }
        // Only these three texts are checked; unset or empty ones are skipped.
        foreach (var field in new[] { __instance.Title, __instance.Subtitle, __instance.FooterText })
        {
            if (field != null && !string.IsNullOrEmpty(field.text) && Number.IsMatch(field.text))
            {
                field.text = Number.Replace(field.text, Registry.TreeName);
            }
        }
    }
}
