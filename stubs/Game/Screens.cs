// Stand-in for the game's managers and screens (global namespace): Game with its content tables, the
// networking manager, settings, notifications, sounds, analytics, item icons, the icon maker's
// portrait rigs, the tooltip, and the skill tree screen (tabs, showers, items, PopulateTree). Each does
// the plain thing its name says; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Burst2Flame;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;

/// <summary>The game's content tables.</summary>
public class Game : MonoBehaviour
{
    public static Game Instance;

    public List<SkillInfo> Skills = new List<SkillInfo>();
    public List<ActionInfo> Actions = new List<ActionInfo>();
    public List<ActionStatusInfo> ActionStatuses = new List<ActionStatusInfo>();
    public List<CharacterInfo> Characters = new List<CharacterInfo>();
    public List<ItemInfo> Items = new List<ItemInfo>();
    /// <summary>The skill assets the game shipped with, as loaded.</summary>
    public List<SkillInfo> SkillAssets = new List<SkillInfo>();
    public List<CharacterAttribute> AttributesToCheckItemRecalculationFor = new List<CharacterAttribute>();

    private Dictionary<Guid, SkillInfo> _SkillInfo_Dict = new Dictionary<Guid, SkillInfo>();
    private Dictionary<string, SkillInfo> skillGuidDict = new Dictionary<string, SkillInfo>();
    private Dictionary<Guid, CharacterInfo> _Character_Dict = new Dictionary<Guid, CharacterInfo>();
    private Dictionary<Guid, ItemInfo> _Items_Dict = new Dictionary<Guid, ItemInfo>();
    private Dictionary<string, CharacterAttribute> CharacterAttributeDictionary = new Dictionary<string, CharacterAttribute>();
    private CharacterPresetFile[] _CharacterPresetFiles = Array.Empty<CharacterPresetFile>();
    private Dictionary<Guid, CharacterPresetFile> _CharacterPresetFile_Dict = new Dictionary<Guid, CharacterPresetFile>();

    private void Awake() => Instance = this;
    private void OnDestroy() { if (Instance == this) Instance = null; }

    public CharacterPresetFile[] CharacterPresetFiles
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => _CharacterPresetFiles;
    }

    /// <summary>Fills the tables and their dictionaries, as the game does when it loads its content.</summary>
    public void Load(IEnumerable<SkillInfo> skills, IEnumerable<ActionInfo> actions, IEnumerable<ActionStatusInfo> statuses,
        IEnumerable<CharacterInfo> characters, IEnumerable<ItemInfo> items, IEnumerable<CharacterAttribute> attributes, IEnumerable<CharacterPresetFile> presets)
    {
        SkillAssets = skills.ToList();
        Skills.AddRange(SkillAssets); Actions.AddRange(actions); ActionStatuses.AddRange(statuses);
        Characters.AddRange(characters); Items.AddRange(items);
        foreach (var s in Skills) { _SkillInfo_Dict[s.Guid] = s; skillGuidDict[s.Guid.ToString()] = s; }
        foreach (var c in Characters) _Character_Dict[c.Guid] = c;
        foreach (var i in Items) _Items_Dict[i.Guid] = i;
        foreach (var a in attributes) CharacterAttributeDictionary[a.name] = a;
        _CharacterPresetFiles = presets.ToArray();
        foreach (var p in _CharacterPresetFiles) _CharacterPresetFile_Dict[p.Guid] = p;
    }

    public SkillInfo GetSkill(Guid guid) => _SkillInfo_Dict.TryGetValue(guid, out var s) ? s : null;
    public ItemInfo GetItem(Guid guid) => _Items_Dict.TryGetValue(guid, out var i) ? i : null;
    public CharacterInfo GetCharacter(Guid guid) => _Character_Dict.TryGetValue(guid, out var c) ? c : null;
    public CharacterPresetFile GetPreset(Guid guid) => _CharacterPresetFile_Dict.TryGetValue(guid, out var p) ? p : null;
}

public class NetworkManager
{
    public GameLogic Root;
}

public class NetworkingManager : MonoBehaviour
{
    public static NetworkingManager Instance;
    public bool IsPlayingAsSinglePlayer = true;
    public bool IsServer = true;
    public NetworkManager NetworkManager = new NetworkManager();
    private void Awake() => Instance = this;
}

public class MiscSettings
{
    public List<SkillType> SkillTabTypes = new List<SkillType>();
    public Sprite[] TreeIcons = Array.Empty<Sprite>();
}

public class GlobalSettingsManager : MonoBehaviour
{
    public static GlobalSettingsManager instance;
    public MiscSettings miscSettings = new MiscSettings();
    private void Awake() => instance = this;
}

public class NotificationManager : MonoBehaviour
{
    public static NotificationManager instance;
    public readonly List<string> Shown = new List<string>();
    private void Awake() => instance = this;
    public void DisplayNotification(string message)
    {
        Shown.Add(message);
        GameLogic.Log("[notification] " + message);
    }
}

public class SoundManager : MonoBehaviour
{
    public static SoundManager instance;
    public AudioMixerGroup sfxMixerGroup;
    private void Awake() => instance = this;
}

/// <summary>The analytics events the game sends, kept in a list here.</summary>
public static class GameAnalyticsInitializer
{
    public static readonly List<string> Sent = new List<string>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void TriggerSkillAddEvent(SkillInfo skill) => Sent.Add("skill_add:" + skill?.name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void TriggerCreationSkillAddEvent(List<SkillInfo> skills)
    {
        foreach (var s in skills ?? new List<SkillInfo>()) Sent.Add("creation_skill_add:" + s?.name);
    }
}

public struct IconResult
{
    public Sprite icon;
}

public static class IconSettings
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static IconResult GetItemIcon(ItemInfo itemInfo) => new IconResult { icon = itemInfo?.Icon };
}

public enum ModelType { Portrait, Mannequin_kneeled }

/// <summary>Draws characters into the inventory and icon portraits: two rigs that take the character's look.</summary>
public class CharacterIconMaker : MonoBehaviour
{
    public GameObject characterPortraitModelForInventory;
    public GameObject characterPortraitModelForIcons;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncCharacter(Character character, ModelType modelType)
    {
        var rig = modelType == ModelType.Mannequin_kneeled ? characterPortraitModelForInventory : characterPortraitModelForIcons;
        if (rig != null) rig.SetActive(true);
    }
}

/// <summary>Marks where a weapon's muzzle effects come out.</summary>
public class WeaponEffectSpawn : MonoBehaviour { }

public class DLCLinker : MonoBehaviour
{
    public GameObject[] DisableWhenActive = Array.Empty<GameObject>();
}

public class Tooltip : MonoBehaviour
{
    public TextMeshProUGUI Title, Subtitle, FooterText;
    public static readonly Dictionary<SkillType, string> TreeNames = new Dictionary<SkillType, string>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowSkillTooltip(SkillInfo skill, Character character, bool showUpgrade, bool fromTree, bool compact)
    {
        if (skill == null) return;
        Title.text = skill.SkillName;
        // The tree's name, or its number where the game has none.
        string tree = TreeNames.TryGetValue(skill.SkillType, out var n) ? n : ((int)skill.SkillType).ToString();
        Subtitle.text = $"Tier {skill.Tier} {tree} skill";
        FooterText.text = skill.Description;
    }
}

public class SkillTreeItem : MonoBehaviour
{
    public SkillInfo Skill;
}

public class SkillTreeShower : MonoBehaviour { }

public class SkillTreeTab : MonoBehaviour
{
    [SerializeField] private SkillType skillType;
    [SerializeField] private Text treeName;
    [SerializeField] private DLCLinker dlcLinker;

    public SkillType SkillType => skillType;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Init(SkillType type)
    {
        skillType = type;
        if (treeName != null) treeName.text = Tooltip.TreeNames.TryGetValue(type, out var n) ? n : "Locked";
    }
}

/// <summary>The skill tree screen: a tab per tree under the tab holder, a shower per tree holding its items.</summary>
public class SkillTreeManager : MonoBehaviour
{
    [SerializeField] private Transform tabHolder;
    [SerializeField] private SkillTreeShower[] skillTreeShowers = Array.Empty<SkillTreeShower>();
    private Dictionary<SkillType, List<SkillTreeItem>> skillTreeItemDict = new Dictionary<SkillType, List<SkillTreeItem>>();

    public Transform TabHolder => tabHolder;
    public SkillTreeShower[] Showers => skillTreeShowers;
    public Dictionary<SkillType, List<SkillTreeItem>> Items => skillTreeItemDict;

    /// <summary>The skills the editor lists: the game's own skill assets.</summary>
    public List<SkillInfo> EditorSkills
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => Game.Instance.SkillAssets.Where(s => s != null && !s.DontIncludeInTree).ToList();
    }

    /// <summary>Opens the screen: each tab is told its tree, and each tree's shower is filled.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialize()
    {
        var types = GlobalSettingsManager.instance.miscSettings.SkillTabTypes;
        var tabs = Enumerable.Range(0, tabHolder.childCount).Select(i => tabHolder.GetChild(i).GetComponent<SkillTreeTab>()).Where(t => t != null).ToList();
        for (int i = 0; i < tabs.Count && i < types.Count; i++)
            tabs[i].Init(types[i]);
        for (int i = 0; i < types.Count; i++)
            if (i < skillTreeShowers.Length && skillTreeShowers[i] != null && skillTreeShowers[i].transform.childCount == 0) PopulateTree(types[i]);
    }

    /// <summary>Fills the tree's shower with an item for each of its skills.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PopulateTree(SkillType skillType)
    {
        int index = GlobalSettingsManager.instance.miscSettings.SkillTabTypes.IndexOf(skillType);
        if (index < 0 || index >= skillTreeShowers.Length || skillTreeShowers[index] == null) return;
        var shower = skillTreeShowers[index].transform;
        var items = new List<SkillTreeItem>();
        foreach (var skill in Game.Instance.Skills.Where(s => s != null && s.SkillType == skillType && !s.DontIncludeInTree).OrderBy(s => s.Tier).ThenBy(s => s.xVal))
        {
            var go = new GameObject(skill.SkillName);
            go.transform.SetParent(shower, false);
            var item = go.AddComponent<SkillTreeItem>();
            item.Skill = skill;
            items.Add(item);
        }
        skillTreeItemDict[skillType] = items;
    }
}

namespace UI.Indicators
{
    /// <summary>The game's hex indicators (the mod names the namespace only).</summary>
    public class HexIndicator : MonoBehaviour { }
}
