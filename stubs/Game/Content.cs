// Stand-in for the game's content (SKELETON: to be filled): the vanilla skills, actions, statuses,
// attributes, items, presets and visual sets the mod looks up by name, each with the structure it reads.
using System;
using System.Collections.Generic;
using System.Linq;
using Burst2Flame;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class GameContent
{
    /// <summary>The character info the party is made from.</summary>
    public static CharacterInfo Hero { get; private set; }

    /// <summary>Loads the content into the game's tables and the tree tabs into the settings.</summary>
    public static void Load(Game game, MiscSettings settings)
    {
        Hero = ScriptableObject.CreateInstance<CharacterInfo>();
        Hero.name = "Hero";
        game.Load(new SkillInfo[0], new ActionInfo[0], new ActionStatusInfo[0], new[] { Hero }, new ItemInfo[0], new CharacterAttribute[0], new CharacterPresetFile[0]);
    }

    /// <summary>The skill tree screen: a tab and a shower for each tree.</summary>
    public static SkillTreeManager SkillTreeScreen() => new GameObject("Skill Tree").AddComponent<SkillTreeManager>();

    public static Tooltip TooltipPanel() => new GameObject("Tooltip").AddComponent<Tooltip>();

    public static CharacterIconMaker IconMaker() => new GameObject("Icon Maker").AddComponent<CharacterIconMaker>();
}
