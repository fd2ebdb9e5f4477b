// Stand-in for the game's data assets (types in Burst2Flame and the global namespace): skills,
// actions, statuses, characters, items, presets, visual sets, attributes and their parts, with the
// public fields the mod reads and the private fields it reaches by reflection. Expressions are the
// game's strings; the stand-in reads a plain number from them and evaluates nothing else.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Burst2Flame;
using UnityEngine;

namespace Burst2Flame
{
    /// <summary>
    /// Holds the fields the mod reads and gives a few members working bodies.
    /// ActionInfo.GetManaCost returns ManaCost through ExprValue.Number, which trims spaces and one
    /// trailing 'f', parses with the invariant culture, truncates to an int and falls back on
    /// failure, so "12.5f" gives 12 and "x+1" gives 0. ActionInfo.GetEnemies filters
    /// GameLogic.Instance's battle list by the dead flag and Character.IsEnemy, and gives an empty
    /// list when there is no instance. CharacterInfo.LoadCharacterPrefabAssets asks the static
    /// BodyLoader hook for a body only while Prefab is null, marks PrefabsLoaded and returns an
    /// already completed UniTask. ClearPrefabs undoes both, so the next load asks the hook again.
    /// ItemInfo's prefab changes only through the internal SetPrefab, and CompiledDynamicExpresso
    /// answers IsMissing from its set of expression strings.
    /// </summary>
    public enum BenefitType { None = 0, BestChoice = 1, Harmful = 2 }

    public interface ITargetInfo { }

    [Serializable]
    public class TargetInfo : ITargetInfo
    {
        public bool UseSimpleTargetingRange = true;
        public int SimpleRange = 1;
        public string RangeSelection = "";
        public bool UseSimpleTargetingBlast = true;
        public int SimpleBlastRange;
        public string BlastRange = "";
        public string Blast = "";
        public bool TargetAllies, TargetEnemies = true, TargetSelf;
        public bool TargetAlliesBlast, TargetEnemiesBlast = true, TargetSelfBlast;
        public bool RequirePlayer = true;
    }

    public interface IEffectInfo { }

    [Serializable]
    public class GeneralEffect : IEffectInfo
    {
        public string Action = "";
    }

    public class ActionInfo : ScriptableObject
    {
        public SkillType SkillType;
        public bool OverrideActionName, OverrideSkillType;
        public DamageType DamageType;
        public BenefitType BenefitType;
        public ITargetInfo[] Targets = Array.Empty<ITargetInfo>();
        public IEffectInfo[] Effects = Array.Empty<IEffectInfo>();
        public ActionStatusInfo[] StatusEffects = Array.Empty<ActionStatusInfo>();
        public List<SkillTag> SkillTags = new List<SkillTag>();
        public string[] RequiredWeaponTags = Array.Empty<string>();
        public string[] RequiredWeaponTypes = Array.Empty<string>();
        public bool AddWeaponCost;
        public string Cost = "1", Cooldown = "0", ManaCost = "0";
        public bool HasCharges;
        public string MaxCharges = "", InitialCharges = "", ChargesPerBattle = "", StartingBattleCharges = "", ChargesPerTurn = "";
        public bool UseMultipleHits, UseNumHitsEquation, MultipleHitTargetRandomize;
        public int NumHits = 1;
        public string MultipleHitRange = "", MultipleHitTarget = "";
        public float HitInterval;
        public int ProjectileChainCount;
        public string ProjectileChainTarget = "";
        public bool IgnoreArmor, IgnoreMultipliers, UseGlobalDamageRange;
        public bool BenefitFromCasterStats, DieWhenCasterDies = true;
        public List<CharacterInfo> Summons = new List<CharacterInfo>();
        public AITargetChoice[] AITargetChoices = Array.Empty<AITargetChoice>();
        public Sprite IconOverride;
        public ActionInfo TooltipDamageInfoRefAction;
        public ActionStatusInfo TooltipDamageInfoRefStatus;
        public ActionVisualSet ActionVisualSet;
        public ActionVisualSetOverride[] ActionVisualSetOverrides = Array.Empty<ActionVisualSetOverride>();
        // The ground effect the action leaves.
        public bool UseGroundEffect;
        public GameObject GroundEffect;
        public GameObject GroundEffectPrefabOnOrigin;
        public string GroundDuration = "0";
        public bool GroundIsInfinite;
        public int GroundMaxNumTriggers;
        public string GroundTargetConditions = "";
        public ActionStatusInfo[] GroundActionStatuses = Array.Empty<ActionStatusInfo>();
        public ActionInfo GroundActionOnEnter, GroundActionOnExpire;
        public string GroundEffectTitleOverride = "", GroundEffectDescription = "";
        public ActionInfo GroundEffectDescriptionActionRef;
        public ActionStatusInfo GroundEffectDescriptionActionStatusRef;
        public ActionInfo ActionOnTurnStart;
        public bool ActionOnTurnStartImmediately;
        public int MoveCostOverride;

        [NonSerialized] private ActionProperties properties;
        [NonSerialized] private bool? dealsTargetDamageOrHealingCache;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public int GetManaCost(Character character) => ExprValue.Number(ManaCost);

        /// <summary>The living characters hostile to the one given.</summary>
        public static List<Character> GetEnemies(Character character, bool includeDead, bool includeSummons, bool includeHidden) =>
            (GameLogic.Instance?.CharactersInBattle ?? new List<Character>())
                .Where(c => c != null && (includeDead || !c.IsDead) && character.IsEnemy(c)).ToList();
    }

    public class SkillInfo : ScriptableObject
    {
        public Guid Guid;
        public string SkillName = "";
        public SkillType SkillType;
        public int Tier;
        public float xVal;
        public int Level;
        public string UpgradeText = "";
        public bool Disabled, DontIncludeInTree;
        public FullReleaseMode FullReleaseMode;
        public SkillInfo Dependency;
        public SkillInfo[] DisablingSkills = Array.Empty<SkillInfo>();
        public SkillInfo[] SkillsThatReplace = Array.Empty<SkillInfo>();
        public List<SkillChangeLink> SkillChangeLinks = new List<SkillChangeLink>();
        public ActionInfo TooltipDamageInfoRefAction;
        public ActionStatusInfo TooltipDamageInfoRefStatus;
        public Sprite Icon;
        public List<SkillTag> SkillTags = new List<SkillTag>();
        public ActionInfo[] ActionsGranted = Array.Empty<ActionInfo>();
        public CharacterEffectInfo[] AttributeEffects = Array.Empty<CharacterEffectInfo>();
        public ActionStatusInfo[] PassiveActionStatuses = Array.Empty<ActionStatusInfo>();
        public SkillTrigger[] SkillTriggers = Array.Empty<SkillTrigger>();
        public DamageType DamageType;
        public string Description = "";
        public string[] DescriptionExpressions = Array.Empty<string>();
    }

    public class ActionStatusInfo : ScriptableObject
    {
        public Guid Guid;
        public string Name = "";
        public string Description = "";
        public string[] DescriptionExpressions = Array.Empty<string>();
        public Sprite StatusIcon;
        public DamageType DamageType;
        public IEffectInfo[] Effects = Array.Empty<IEffectInfo>();
        public CharacterEffectInfo[] AttributeEffects = Array.Empty<CharacterEffectInfo>();
        public SkillTrigger[] SkillTriggers = Array.Empty<SkillTrigger>();
        public string Duration = "1";
        public bool Infinite;
        public StackType StackType;
        public int MaxStacks = 1;
        public ActionStatusInfo[] StatusEffectsOnTick = Array.Empty<ActionStatusInfo>();
        public StatusEffectOverride[] StatusEffectsOnTickOverrides = Array.Empty<StatusEffectOverride>();
        public string[] DamageExpressionOverrides = Array.Empty<string>();
        public ActionInfo ActionOnEnd;
        public bool ActionOnEndFromSource;
        public string ActionOnEndTargets = "";
        public ActionStatusVisualSet ActionStatusVisualSet;
        public bool DestoryVisualImmediately;
        public bool UseGlobalDamageRange, IgnoreMultipliers;
        public List<SkillChangeLink> SkillChangeLinks = new List<SkillChangeLink>();
        public ActionInfo TooltipDamageInfoRefAction;
        public ActionStatusInfo TooltipDamageInfoRefStatus;

        [NonSerialized] private ActionProperties properties;
    }

    public class CharacterInfo : ScriptableObject
    {
        public Guid Guid;
        public SkillAndAI[] SkillsAndAI = Array.Empty<SkillAndAI>();
        public bool UseActionOnSpawn;
        public ActionInfo ActionOnSpawn;
        public float MaxHealth = 10f;
        /// <summary>The body the character is drawn with; filled by LoadCharacterPrefabAssets.</summary>
        public GameObject Prefab;
        public bool PrefabsLoaded;
        /// <summary>Where the stand-in game gets a character's body from.</summary>
        public static Func<CharacterInfo, GameObject> BodyLoader;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public Cysharp.Threading.Tasks.UniTask LoadCharacterPrefabAssets()
        {
            if (Prefab == null) Prefab = BodyLoader?.Invoke(this);
            PrefabsLoaded = true;
            return Cysharp.Threading.Tasks.UniTask.CompletedTask;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void ClearPrefabs()
        {
            Prefab = null;
            PrefabsLoaded = false;
        }
    }

    [Serializable]
    public class SkillAndAI
    {
        public SkillInfo Skill;
        public AIOverrideInfo AIOverrideInfo = new AIOverrideInfo();
    }
}

namespace Burst2Flame.Observable
{
    public class StructList<T> : List<T> { }
}

public enum DamageType { None = 0, Physical = 1, Fire = 2, Cold = 3, Shock = 4, Shadow = 5, Light = 6, Mana = 7 }

public enum SkillType
{
    Fire = 0, Cold = 1, Lightning = 2, Shadow = 3, Light = 4, Thief = 5, Basic = 6,
    SkillType15 = 15,
}

public enum SkillTag { }
public enum FullReleaseMode { None }
public enum TriggerType { StartTurn, OnDeath, OnAllyDeath, OnHit }
public enum StackType { Refresh, Independent }
public enum CharacterEffectMethod { Base, Add, PercentAdded, SetPermanentStat, SetToValue }
public enum ItemType { Weapon, Body }
public enum ItemQuality { Common, Uncommon, Rare, Epic, Legendary, Divine }
public enum EquipmentType { OneHanded, TwoHanded, OffHand }
public enum VisualEffectPosition { Target, CasterEyes, Projectile, WeaponOrCasterHand }
public enum ShakeIntensity { None, Low, Medium, Large }
public enum AnimationType { Cast, Throw, Kneel, Shoot }

public struct ActionProperties
{
    public bool Computed;
    public bool DealsDamage;
}

[Serializable] public class SkillChangeLink { }
[Serializable] public class StatusEffectOverride { }
[Serializable] public class Shopkeeper { }
[Serializable] public class TerrainAndTime { }

[Serializable]
public class AIOverrideInfo
{
    public bool OverrideBehavior;
    public AITargetChoice[] AITargetChoices = Array.Empty<AITargetChoice>();
}

/// <summary>How an AI picks the hex to aim its action at.</summary>
[Serializable]
public class AITargetChoice
{
    public virtual HexCell ChooseTarget(Character character, HexCell characterPosition) => null;
}

[Serializable]
public class SkillTrigger
{
    public TriggerType TriggerType;
    public string Condition = "";
    public string Targets = "";
    public string MaxNumUses = "";
    public ActionInfo[] Actions = Array.Empty<ActionInfo>();
    public ActionStatusInfo[] ActionStatuses = Array.Empty<ActionStatusInfo>();
    public StatusEffectOverride[] ActionStatusesOverrides = Array.Empty<StatusEffectOverride>();
    public GeneralEffect[] GeneralEffects = Array.Empty<GeneralEffect>();
    public bool VisuallyPerformAction;
}

public class CharacterAttribute : ScriptableObject
{
    public bool NeedsSecondPass;
}

[Serializable]
public class CharacterEffectInfo
{
    public CharacterAttribute CharacterAttribute;
    public CharacterEffectMethod CharacterEffectMethod;
    public string Amount = "";
    public bool Infinite;
    public bool CalculateOnSecondPass;
}

[Serializable]
public class ActionVisual
{
    public GameObject effect;
    public VisualEffectPosition spawnPos;
    public bool parentEffect;
}

public class ActionVisualSet : ScriptableObject
{
    public ActionVisual preCastEffect = new ActionVisual();
    public ActionVisual startCastEffect = new ActionVisual();
    public ActionVisual projectileEffect = new ActionVisual();
    public ActionVisual applyEffect = new ActionVisual();
    public ActionVisual endEffectSource = new ActionVisual();
    public ActionVisual endEffectTarget = new ActionVisual();
    public string applyEffectDelay = "0";
    public float endEffectDelay;
    public float projectileSpeed = 10f;
    public AnimationType animationType;
    public ShakeIntensity shakeIntensity;
}

[Serializable]
public class ActionVisualSetOverride
{
    public ActionVisualSet actionVisualSet;
}

public class ActionStatusVisualSet : ScriptableObject
{
    public ActionVisual statusEffect = new ActionVisual();
    public ActionVisual tickEffectTarget = new ActionVisual();
    public ActionVisual tickEffectSource = new ActionVisual();
    public ActionVisual endStatusEffect = new ActionVisual();
}

[Serializable]
public class ArmorVisual
{
    public string VisualName;
    public Material[] Materials;
}

public class ItemInfo : ScriptableObject
{
    public Guid Guid;
    public ItemType ItemType;
    public string OptionalDescription = "";
    public bool AllowInAllShops = true;
    public Shopkeeper[] AllowedShops = Array.Empty<Shopkeeper>();
    public bool RemoveFromUnassignedPool;
    public List<TerrainAndTime> ItemSourcingInfo = new List<TerrainAndTime>();
    public ItemQuality Rarity;
    public float ArmorRatio, MagicArmorRatio;
    public float Might, Dexterity, Intelligence, Vitality, Reflex;
    public List<SkillTrigger> SkillTriggers = new List<SkillTrigger>();
    public List<CharacterEffectInfo> AttributeEffects = new List<CharacterEffectInfo>();
    public List<bool> AttributeEffectsScaling = new List<bool>();
    public List<ArmorVisual> ArmorVisuals = new List<ArmorVisual>();
    public Sprite Icon;
    [SerializeField] private GameObject itemPrefab;

    public GameObject ItemPrefab
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        get => itemPrefab;
    }
    internal void SetPrefab(GameObject prefab) => itemPrefab = prefab;
}

public class WeaponInfo : ItemInfo
{
    public EquipmentType EquipmentType;
    public SkillInfo BasicSkill;
    public List<SkillInfo> GrantedSkills = new List<SkillInfo>();
    public float DamageRatio = 1f;
    public DamageType DamageType;
}

[Serializable]
public class SpecialPresetInfo
{
    public Sprite Icon;
    public string Title = "";
    public string Description = "";
    public SkillTrigger[] SkillTriggers = Array.Empty<SkillTrigger>();
    public CharacterEffectInfo[] CharacterEffects = Array.Empty<CharacterEffectInfo>();
}

public class CharacterPresetFile : ScriptableObject
{
    public Guid Guid;
    public string PresetName = "";
    public string PresetDescription = "";
    public int Tier;
    public float Might, Dexterity, Vitality, Intelligence, Reflex;
    public string UnlockDescription = "";
    public ItemInfo MainHand, OffHand, Armor;
    public int StartingWeaponIndex;
    public SkillInfo[] StartingSkills = Array.Empty<SkillInfo>();
    public SpecialPresetInfo[] SpecialPresetInfo = Array.Empty<SpecialPresetInfo>();
    [NonSerialized] private List<Item> _CreatedEquippedStartingItems;
    [NonSerialized] private List<Item> _CreatedUnequippedStartingItems;
}

/// <summary>The game's table of compiled expressions, and the ones it was asked for and doesn't hold.</summary>
public static class CompiledDynamicExpresso
{
    private static Dictionary<Type, Dictionary<string, object>> CompiledExpressions = new Dictionary<Type, Dictionary<string, object>>
    {
        [typeof(float)] = new Dictionary<string, object>(),
        [typeof(bool)] = new Dictionary<string, object>(),
    };
    private static HashSet<string> MissingExpressions = new HashSet<string>();

    internal static bool IsMissing(string expression) => MissingExpressions.Contains(expression);
}

/// <summary>The stand-in's reading of the game's expression strings: a plain number, nothing more.</summary>
public static class ExprValue
{
    public static int Number(string expression, int fallback = 0) =>
        float.TryParse((expression ?? "").Trim().TrimEnd('f'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? (int)v : fallback;
    public static float Float(string expression, float fallback = 0f) =>
        float.TryParse((expression ?? "").Trim().TrimEnd('f'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback;
}
