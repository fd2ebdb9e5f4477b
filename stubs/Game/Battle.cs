// Stand-in for the game's battle (global namespace): the hex board, characters and their players on
// it, turns, performing an action the plain way (its visual set's effects instantiated where their
// spawnPos says after their delays, projectiles flying from caster to target, statuses, summons, and
// ground effects with their turn-start, expire and enter actions), skills' death triggers, the effect
// manager and the sound spawner effects carry, the camera's shake and the AI's turn. No expression
// evaluator: numbers in expressions are read, nothing else, and the game's damage maths is not rebuilt.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Burst2Flame;
using Burst2Flame.Observable;
using UnityEngine;

public struct HexCoordinates
{
    public int X, Y;
    public HexCoordinates(int x, int y) { X = x; Y = y; }
    public int Z => -X - Y;
    public override string ToString() => $"{X},{Y}";
}

public class HexCell : MonoBehaviour
{
    public HexCoordinates Coordinates;
    public bool IsValid = true;
    public bool IsWalkable = true;
    public Character Player;
    public bool HasPlayer => Player != null;

    public int Distance(HexCell other)
    {
        if (other == null) return int.MaxValue;
        int dx = Coordinates.X - other.Coordinates.X, dy = Coordinates.Y - other.Coordinates.Y;
        return (Math.Abs(dx) + Math.Abs(dy) + Math.Abs(dx + dy)) / 2;
    }
    public bool InRange(HexCell other, int range) => Distance(other) <= range;
}

/// <summary>The board's cells.</summary>
public class HexGrid
{
    internal readonly Dictionary<(int, int), HexCell> Cells = new Dictionary<(int, int), HexCell>();
    public IEnumerable<HexCell> GetCells() => Cells.Values;
    public HexCell Get(int x, int y) => Cells.TryGetValue((x, y), out var c) ? c : null;
}

public class HexCellManager : MonoBehaviour
{
    public static HexCellManager instance;
    public HexGrid cells;
    public const float HexWidth = 1.47f;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public static Vector3 Centre(int x, int y) => new Vector3(HexWidth * (x + y * 0.5f), 0f, HexWidth * 0.8660254f * y);

    /// <summary>A hexagonal board of the given radius around 0,0.</summary>
    public void Build(int radius)
    {
        cells = new HexGrid();
        for (int x = -radius; x <= radius; x++)
            for (int y = Math.Max(-radius, -x - radius); y <= Math.Min(radius, -x + radius); y++)
            {
                var go = new GameObject($"Hex {x},{y}");
                go.transform.SetParent(transform, false);
                go.transform.position = Centre(x, y);
                var cell = go.AddComponent<HexCell>();
                cell.Coordinates = new HexCoordinates(x, y);
                cells.Cells[(x, y)] = cell;
            }
    }

    public HexCell GetHexCellFromPos(Vector3 p)
    {
        if (cells == null) return null;
        float fy = p.z / (HexWidth * 0.8660254f), fx = p.x / HexWidth - fy * 0.5f;
        // Round in cube coordinates.
        float fz = -fx - fy;
        int rx = Mathf.RoundToInt(fx), ry = Mathf.RoundToInt(fy), rz = Mathf.RoundToInt(fz);
        float dx = Mathf.Abs(rx - fx), dy = Mathf.Abs(ry - fy), dz = Mathf.Abs(rz - fz);
        if (dx > dy && dx > dz) rx = -ry - rz; else if (dy > dz) ry = -rx - rz;
        return cells.Get(rx, ry);
    }
}

public class Item
{
    public ItemInfo ItemInfo;
    public Character Owner;
    public int itemLevel = 1;
    public ItemInfo CurrentVisualItemInfo => ItemInfo;
    public int RefreshCount { get; private set; }

    public int EffectiveLevel
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => itemLevel;
    }

    public void RefreshCharacterEffects() => RefreshCount++;
}

public class Character
{
    private readonly Dictionary<string, float> _attributes = new Dictionary<string, float>();

    public string CharacterName = "";
    public CharacterInfo CharacterInfo;
    public string CharacterPresetFileGuid = "";
    public PlayerMovement PlayerMovement;
    public HexCell Cell;
    public int TeamIndex;
    public bool IsAI;
    public int Level = 1;
    public bool IsLoaded = true, Owned = true;
    public bool HelmHidden;
    public Character SummonMaster;
    public List<Item> Items = new List<Item>();
    public List<Item> EquippedItems = new List<Item>();
    public Dictionary<Guid, float> SavedMap = new Dictionary<Guid, float>();
    /// <summary>Skills known from the start; the tree's are read from SavedMap.</summary>
    public List<SkillInfo> Skills = new List<SkillInfo>();
    /// <summary>Statuses on the character, with their source and turns left.</summary>
    public readonly List<StatusInstance> Statuses = new List<StatusInstance>();
    /// <summary>Uses of each charged action this battle.</summary>
    public readonly Dictionary<ActionInfo, int> ChargesUsed = new Dictionary<ActionInfo, int>();
    /// <summary>Uses of each skill trigger this battle.</summary>
    public readonly Dictionary<SkillTrigger, int> TriggerUses = new Dictionary<SkillTrigger, int>();

    public float this[string attribute]
    {
        get => _attributes.TryGetValue(attribute, out var v) ? v : 0f;
        set => _attributes[attribute] = value;
    }

    public bool IsDead => this["Health"] <= 0f && !_downButAlive;
    private bool _downButAlive;
    /// <summary>Knocks the character down below 1 health without killing it; falling below 1 sets off its team's death triggers.</summary>
    public void SetHealth(float health)
    {
        bool fell = this["Health"] >= 1f && health < 1f;
        _downButAlive = health > 0f;
        this["Health"] = health;
        if (fell) GameLogic.Instance?.Fall(this);
    }

    public bool IsEnemy(Character other) => other != null && other.TeamIndex != TeamIndex;

    public float AbilityPower
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => this["AbilityPower"];
    }

    /// <summary>Every skill this character knows: its own, the tree's (SavedMap) and its weapon's.</summary>
    public IEnumerable<SkillInfo> KnownSkills()
    {
        var known = Skills.Concat(Game.Instance.Skills.Where(s => s != null && SavedMap.TryGetValue(s.Guid, out var v) && v >= 1f));
        foreach (var item in EquippedItems)
            if (item.ItemInfo is WeaponInfo w) known = known.Concat(w.GrantedSkills ?? new List<SkillInfo>());
        return known.Where(s => s != null).Distinct();
    }

    /// <summary>Every action this character can perform: its known skills'.</summary>
    public IEnumerable<ActionInfo> KnownActions() => KnownSkills().SelectMany(s => s.ActionsGranted ?? Array.Empty<ActionInfo>()).Distinct();

    // ---- actions ----

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PerformAction(ActionInfo actionInfo, HexCell targetedCell, ActionDetail? actionDetail, bool useAP, bool useCooldown,
        bool fromTrigger, bool fromAI, bool visually, Item item, float delay, int forcedHitIndex)
    {
        if (actionInfo == null || targetedCell == null) return;
        var hits = actionInfo.UseMultipleHits ? GetMultipleHitCells(actionInfo, targetedCell) : new List<HexCell> { targetedCell };
        for (int i = 0; i < hits.Count; i++)
        {
            var targeted = new StructList<HexCell>();
            targeted.Add(hits[i]);
            int hit = i;
            GameLogic.Instance.Run(Later(actionInfo.HitInterval * i, () => ExecutePerformAction(actionInfo, targeted, hit)));
        }
    }

    private static IEnumerator Later(float seconds, Action act)
    {
        if (seconds > 0f) yield return new WaitForSeconds(seconds);
        act();
    }

    /// <summary>The cells a multi-hit action strikes: those within its spread (a number in MultipleHitRange), or the selected cell NumHits times.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<HexCell> GetMultipleHitCells(ActionInfo actionInfo, HexCell selectedCell)
    {
        int spread = GameLogic.LastNumber(actionInfo.MultipleHitRange, -1);
        if (spread < 0) return Enumerable.Repeat(selectedCell, Math.Max(1, actionInfo.NumHits)).ToList();
        return HexCellManager.instance.cells.GetCells().Where(c => c.Distance(selectedCell) <= spread).ToList();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExecutePerformAction(ActionInfo actionInfo, StructList<HexCell> targeted, int multipleHitIndex)
    {
        if (targeted == null || targeted.Count == 0 || targeted[0] == null) return;
        GameLogic.Instance.Play(this, actionInfo, targeted[0]);
    }

    // ---- turn and equipment hooks the game calls ----

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ProcessAttributesOnNewTurn()
    {
        this["ActionPoints"] = this["MaxActionPoints"];
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EquipArmorVisually(ItemInfo itemInfo) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EquipHelmVisually() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HelmHiddenDidSet() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExperienceLevelDidSet() { }

    /// <summary>Puts an item on, shows it and refreshes the look.</summary>
    public Item Equip(ItemInfo info)
    {
        var item = Items.FirstOrDefault(i => i.ItemInfo == info) ?? new Item { ItemInfo = info, Owner = this };
        if (!Items.Contains(item)) Items.Add(item);
        EquippedItems.RemoveAll(i => i.ItemInfo != null && i.ItemInfo.ItemType == info.ItemType);
        EquippedItems.Add(item);
        if (info.ItemType == ItemType.Body) EquipArmorVisually(info);
        if (info is WeaponInfo) ShowWeapon();
        return item;
    }

    public void Unequip(ItemInfo info)
    {
        EquippedItems.RemoveAll(i => i.ItemInfo == info);
        if (info.ItemType == ItemType.Body) EquipArmorVisually(null);
        if (info is WeaponInfo) ShowWeapon();
    }

    private GameObject _held;

    /// <summary>The weapon's model (ItemPrefab) in the right hand, in place of the one held before.</summary>
    internal void ShowWeapon()
    {
        if (_held != null) UnityEngine.Object.DestroyImmediate(_held);
        var prefab = EquippedItems.Select(i => i.ItemInfo).OfType<WeaponInfo>().FirstOrDefault()?.ItemPrefab;
        if (PlayerMovement == null || prefab == null) return;
        var hand = PlayerMovement.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "Hand_R");
        _held = UnityEngine.Object.Instantiate(prefab, hand != null ? hand : PlayerMovement.transform, false);
    }

    public void SetHelmHidden(bool hidden) { HelmHidden = hidden; HelmHiddenDidSet(); }

    public void SetLevel(int level) { Level = level; ExperienceLevelDidSet(); }

    public override string ToString() => CharacterName;
}

/// <summary>A status on a character.</summary>
public class StatusInstance
{
    public ActionStatusInfo Info;
    public Character Source;
    public int TurnsLeft;
    public GameObject Visual;
}

public struct ActionDetail { }

public struct CanCastResult
{
    public bool CanCast;
    public string Reason;
}

public class AnimationManager
{
    public Animator Anim;
}

/// <summary>The character's object on the board.</summary>
public class PlayerMovement : MonoBehaviour
{
    public Character Character;
    public AnimationManager AnimManager;
    public Transform hairParent, facialHairParent;
    public List<Transform> headParents = new List<Transform>();
    public List<Transform> helmParents = new List<Transform>();

    /// <summary>Whether the action can reach the targets from the origin: its range is the number in SimpleRange, or the largest in RangeSelection.</summary>
    public CanCastResult CanCast(StructList<HexCell> targets, ActionInfo actionInfo, bool checkCost, HexCell origin, bool ignoreLineOfSight)
    {
        origin = origin != null ? origin : Character?.Cell;
        if (origin == null || targets == null || targets.Count == 0) return new CanCastResult { Reason = "no target" };
        int range = GameLogic.Range(actionInfo);
        int min = GameLogic.MinRange(actionInfo);
        foreach (var t in targets)
        {
            int d = t.Distance(origin);
            if (d > range || d <= min - 1 && min > 0) return new CanCastResult { Reason = $"out of range ({d} > {range})" };
        }
        return new CanCastResult { CanCast = true };
    }

    /// <summary>The player's action at a hex: checked, paid for and performed. False when refused.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ExecuteAction(ActionInfo actionInfo, HexCell cell)
    {
        var c = Character;
        if (c == null || actionInfo == null || cell == null) return false;
        var targets = new StructList<HexCell>();
        targets.Add(cell);
        var can = CanCast(targets, actionInfo, true, c.Cell, false);
        if (!can.CanCast) { GameLogic.Log($"{c.CharacterName} can't use {actionInfo.name}: {can.Reason}."); return false; }
        int ap = ExprValue.Number(actionInfo.Cost, 1);
        if (c["ActionPoints"] < ap) { GameLogic.Log($"{c.CharacterName} has {c["ActionPoints"]} action points, {actionInfo.name} needs {ap}."); return false; }
        if (actionInfo.HasCharges)
        {
            c.ChargesUsed.TryGetValue(actionInfo, out int used);
            if (used >= ExprValue.Number(actionInfo.ChargesPerBattle, int.MaxValue)) { GameLogic.Log($"{actionInfo.name}: no uses left this battle."); return false; }
            c.ChargesUsed[actionInfo] = used + 1;
        }
        int mana = actionInfo.GetManaCost(c);
        c["ActionPoints"] -= ap;
        c["Mana"] -= mana;
        GameLogic.Log($"{c.CharacterName} uses {actionInfo.name} on {cell.Coordinates} ({ap} AP, {mana} mana).");
        c.PerformAction(actionInfo, cell, null, true, true, false, false, true, null, 0f, -1);
        return true;
    }

    /// <summary>The same, by the item's action.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ExecuteAction(ActionInfo actionInfo, HexCell cell, Item item) => ExecuteAction(actionInfo, cell);
}

/// <summary>A flying shot: moves from the caster to its target at its speed, then stops.</summary>
public class Projectile : MonoBehaviour
{
    private PlayerMovement caster;
    private Vector3 targetPos;
    private float speed = 10f;
    private Action arrived;

    internal void Launch(PlayerMovement from, Vector3 to, float spd, Action onArrive)
    {
        caster = from; targetPos = to; speed = spd > 0f ? spd : 10f; arrived = onArrive;
    }

    private void Update()
    {
        transform.position = Vector3.MoveTowards(transform.position, targetPos, speed * Time.deltaTime);
        if ((transform.position - targetPos).sqrMagnitude > 1e-6f) return;
        enabled = false;
        var done = arrived;
        arrived = null;
        done?.Invoke();
        Destroy(gameObject, 0.5f);
    }
}

/// <summary>Sits on every effect the game spawns.</summary>
public class VisualEffect : MonoBehaviour
{
    /// <summary>Fades a ground or status effect's object out and removes it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void FadeEffects(GameObject obj)
    {
        if (obj != null) Destroy(obj, 0.5f);
    }
}

/// <summary>The sound spawner some of the game's effects carry: plays its clip when the effect comes alive.</summary>
public class PolygonSoundSpawn : MonoBehaviour
{
    public AudioClip clip;
    private void OnEnable() { if (clip != null) AudioSource.Played.Add((Time.time, clip.name, 1f)); }
}

public class VisualEffectManager : MonoBehaviour
{
    private static VisualEffectManager instance;
    public const float Lifetime = 6f;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>An instance of the effect at the point; it goes after its lifetime unless kept.</summary>
    public GameObject CreateVisualEffect(GameObject prefab, Vector3 at, bool autoDestroy)
    {
        if (prefab == null) return null;
        var fx = Instantiate(prefab, at, Quaternion.identity);
        fx.SetActive(true);
        if (fx.GetComponent<VisualEffect>() == null) fx.AddComponent<VisualEffect>();
        if (autoDestroy) Destroy(fx, Lifetime);
        return fx;
    }
}

public class CameraController : MonoBehaviour
{
    public static CameraController instance;
    public readonly List<ShakeIntensity> Shakes = new List<ShakeIntensity>();
    private void Awake() => instance = this;
    public void Shake(ShakeIntensity intensity)
    {
        if (intensity == ShakeIntensity.None) return;
        Shakes.Add(intensity);
        GameLogic.Log($"Camera shake: {intensity}.");
    }
}

/// <summary>A ground effect on the board: its cells, its visuals, its actions and its turns left.</summary>
public class GroundEffect
{
    public ActionInfo Action;
    public Character Source;
    public HexCell Origin;
    public List<HexCell> EffectedCells = new List<HexCell>();
    public List<Character> EffectedPlayers = new List<Character>();
    public ActionInfo ActionOnEnter, ActionOnExpire, ActionOnTurnStart;
    public int TurnsLeft;
    public bool Infinite;
    public int Triggers;
    public readonly List<GameObject> Visuals = new List<GameObject>();

    public bool IsValidTarget(Character character) => character != null && !character.IsDead;

    /// <summary>A character entering the effect: its enter action goes off on that character's hex.</summary>
    public void AddGroundEffectedPlayer(Character character)
    {
        if (character == null || EffectedPlayers.Contains(character)) return;
        EffectedPlayers.Add(character);
        foreach (var status in Action?.GroundActionStatuses ?? Array.Empty<ActionStatusInfo>())
            GameLogic.Instance.ApplyStatus(character, status, Source);
        if (ActionOnEnter == null) return;
        Triggers++;
        var source = Source ?? character;
        var at = character.Cell ?? Origin;
        if (Action != null && Action.GroundMaxNumTriggers > 0 && Triggers >= Action.GroundMaxNumTriggers)
            GameLogic.Instance.RemoveGroundEffect(this);
        source.PerformAction(ActionOnEnter, at, null, false, false, true, false, true, null, 0f, -1);
    }
}

public enum GUIState { None, HighGuard, DebugMenu, Map, Inventory }

public class GUIManager : MonoBehaviour
{
    public static GUIManager instance;
    public GUIState CurrentGuiState = GUIState.HighGuard;
    private void Awake() => instance = this;
}

/// <summary>The battle: who is in it, whose turn it is, the ground effects, and performing actions.</summary>
public class GameLogic : MonoBehaviour
{
    public static GameLogic Instance;
    public static Action<string> Logger = Console.WriteLine;

    public bool IsServer = true;
    public List<GroundEffect> GroundEffects = new List<GroundEffect>();
    public List<Character> CharactersInBattle = new List<Character>();
    public int CurrentTeam;
    public int Turn;
    private List<Character> AllMyCharacters = new List<Character>();
    private Character _selected;

    private void Awake() => Instance = this;
    private void OnDestroy() { if (Instance == this) Instance = null; }

    internal static void Log(string line) => Logger?.Invoke(line);
    internal void Run(IEnumerator routine) => StartCoroutine(routine);

    public Character CurrentlySelectedCharacter
    {
        get => _selected;
        [MethodImpl(MethodImplOptions.NoInlining)]
        set => _selected = value;
    }

    public List<Character> MyCharacters => AllMyCharacters;

    /// <summary>Loads the party into the battle.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadCharacters()
    {
        foreach (var c in AllMyCharacters)
            if (!CharactersInBattle.Contains(c)) CharactersInBattle.Add(c);
    }

    internal void AddToParty(Character c) { if (!AllMyCharacters.Contains(c)) AllMyCharacters.Add(c); }

    // ---- the board ----

    /// <summary>Puts a character on a hex: its object stands there, and entering ground effects go off.</summary>
    public void Place(Character c, HexCell cell)
    {
        if (c.Cell != null && c.Cell.Player == c) c.Cell.Player = null;
        c.Cell = cell;
        if (cell == null) return;
        cell.Player = c;
        if (c.PlayerMovement != null) c.PlayerMovement.transform.position = cell.transform.position;
        foreach (var g in GroundEffects.ToList())
            if (g.EffectedCells.Contains(cell) && g.IsValidTarget(c)) g.AddGroundEffectedPlayer(c);
    }

    /// <summary>A character's object: a GameObject with its PlayerMovement, the body from its CharacterInfo under it.</summary>
    public Character Spawn(Character c, HexCell cell)
    {
        GameObject body = null;
        if (c.CharacterInfo != null)
        {
            c.CharacterInfo.LoadCharacterPrefabAssets();
            body = c.CharacterInfo.Prefab;
        }
        GameObject go;
        if (body != null && body.GetComponent<PlayerMovement>() != null)
        {
            go = Instantiate(body, cell.transform.position, Quaternion.identity);
            go.SetActive(true);
        }
        else
        {
            go = new GameObject("Character " + c.CharacterName);
            go.SetActive(false);
            go.AddComponent<PlayerMovement>();
            if (body != null) Instantiate(body, go.transform, false).name = body.name;
        }
        go.name = "Character " + c.CharacterName;
        var pm = go.GetComponent<PlayerMovement>();
        pm.Character = c;
        c.PlayerMovement = pm;
        GameContentRig.Wire(pm);
        go.SetActive(true);
        // Dressed in what it wears: the body armour's look and the weapon in hand.
        c.EquipArmorVisually(c.EquippedItems.FirstOrDefault(i => i.ItemInfo?.ItemType == ItemType.Body)?.CurrentVisualItemInfo);
        c.ShowWeapon();
        if (!CharactersInBattle.Contains(c)) CharactersInBattle.Add(c);
        Place(c, cell);
        return c;
    }

    /// <summary>A character fell below 1 health: its own death triggers, and the ally-death triggers of the skills it and
    /// its living allies know, are performed on its hex by whoever knows them, each up to its MaxNumUses (a number) a battle. Conditions are not evaluated.</summary>
    public void Fall(Character fallen)
    {
        if (fallen.Cell == null) return;
        foreach (var ally in CharactersInBattle.Where(a => a == fallen || !a.IsDead && a.TeamIndex == fallen.TeamIndex).ToList())
            foreach (var (skill, trigger) in ally.KnownSkills().SelectMany(s => (s.SkillTriggers ?? Array.Empty<SkillTrigger>()).Select(t => (s, t)))
                .Where(st => st.t?.TriggerType == TriggerType.OnAllyDeath || st.t?.TriggerType == TriggerType.OnDeath && ally == fallen).ToList())
            {
                ally.TriggerUses.TryGetValue(trigger, out int used);
                if (used >= ExprValue.Number(trigger.MaxNumUses, int.MaxValue)) continue;
                ally.TriggerUses[trigger] = used + 1;
                Log($"{ally.CharacterName}'s {skill.SkillName} goes off for {fallen.CharacterName}.");
                foreach (var action in trigger.Actions ?? Array.Empty<ActionInfo>())
                    ally.PerformAction(action, fallen.Cell, null, false, false, true, false, trigger.VisuallyPerformAction, null, 0f, -1);
            }
    }

    public void Kill(Character c)
    {
        c.SetHealth(0f);
        if (c.Cell != null && c.Cell.Player == c) c.Cell.Player = null;
        Log($"{c.CharacterName} dies.");
    }

    // ---- turns ----

    /// <summary>Ends the current team's turn: the next team's characters start theirs.</summary>
    public void EndTurn()
    {
        CurrentTeam = CurrentTeam == 0 ? 1 : 0;
        if (CurrentTeam == 0) Turn++;
        foreach (var c in CharactersInBattle.Where(c => !c.IsDead && c.TeamIndex == CurrentTeam).ToList()) StartTurn(c);
        foreach (var c in CharactersInBattle.Where(c => !c.IsDead && c.TeamIndex == CurrentTeam && c.IsAI).ToList()) AITurn(c);
    }

    /// <summary>A character's turn start: action points back, its ground effects tick, its statuses tick.</summary>
    public void StartTurn(Character c)
    {
        c.ProcessAttributesOnNewTurn();
        foreach (var g in GroundEffects.Where(g => g.Source == c).ToList())
        {
            if (g.ActionOnTurnStart != null && g.Origin != null)
                c.PerformAction(g.ActionOnTurnStart, g.Origin, null, false, false, true, false, true, null, 0f, -1);
            if (g.Infinite) continue;
            if (--g.TurnsLeft > 0) continue;
            RemoveGroundEffect(g);
            if (g.ActionOnExpire != null && g.Origin != null)
                c.PerformAction(g.ActionOnExpire, g.Origin, null, false, false, true, false, true, null, 0f, -1);
        }
        foreach (var s in c.Statuses.ToList()) Tick(c, s);
    }

    /// <summary>An AI character's turn: each of its actions aims by its target choices, then is performed.</summary>
    public void AITurn(Character c)
    {
        foreach (var action in c.KnownActions().ToList())
        {
            HexCell target = null;
            foreach (var choice in action.AITargetChoices ?? Array.Empty<AITargetChoice>())
                if ((target = choice?.ChooseTarget(c, c.Cell)) != null) break;
            if (target == null) continue;
            Log($"{c.CharacterName} (AI) uses {action.name} on {target.Coordinates}.");
            c.PerformAction(action, target, null, true, true, false, true, true, null, 0f, -1);
            return;
        }
        Log($"{c.CharacterName} (AI) has no target.");
    }

    // ---- statuses ----

    public void ApplyStatus(Character target, ActionStatusInfo info, Character source)
    {
        if (target == null || info == null || target.IsDead) return;
        var existing = target.Statuses.FirstOrDefault(s => s.Info == info);
        int turns = info.Infinite ? int.MaxValue : Math.Max(1, ExprValue.Number(info.Duration, 1));
        if (existing != null && info.StackType != StackType.Independent) { existing.TurnsLeft = turns; return; }
        if (existing != null && target.Statuses.Count(s => s.Info == info) >= Math.Max(1, info.MaxStacks)) { existing.TurnsLeft = turns; return; }
        var s = new StatusInstance { Info = info, Source = source, TurnsLeft = turns };
        var visual = info.ActionStatusVisualSet?.statusEffect;
        if (visual?.effect != null && target.PlayerMovement != null)
        {
            s.Visual = Effects.CreateVisualEffect(visual.effect, target.PlayerMovement.transform.position, false);
            if (visual.parentEffect && s.Visual != null) s.Visual.transform.SetParent(target.PlayerMovement.transform, true);
        }
        target.Statuses.Add(s);
        Log($"{target.CharacterName} gets {info.Name} ({(info.Infinite ? "for the battle" : turns + " turns")}).");
    }

    private void Tick(Character c, StatusInstance s)
    {
        var tick = s.Info.ActionStatusVisualSet?.tickEffectTarget;
        if (tick?.effect != null && c.PlayerMovement != null) Effects.CreateVisualEffect(tick.effect, c.PlayerMovement.transform.position, true);
        foreach (var extra in s.Info.StatusEffectsOnTick ?? Array.Empty<ActionStatusInfo>()) ApplyStatus(c, extra, s.Source);
        if (s.Info.Infinite || --s.TurnsLeft > 0) return;
        EndStatus(c, s);
    }

    public void EndStatus(Character c, StatusInstance s)
    {
        c.Statuses.Remove(s);
        if (s.Visual != null)
        {
            if (s.Info.DestoryVisualImmediately) Destroy(s.Visual); else VisualEffect.FadeEffects(s.Visual);
        }
        var end = s.Info.ActionStatusVisualSet?.endStatusEffect;
        if (end?.effect != null && c.PlayerMovement != null) Effects.CreateVisualEffect(end.effect, c.PlayerMovement.transform.position, true);
        Log($"{c.CharacterName}'s {s.Info.Name} ends.");
        if (s.Info.ActionOnEnd != null && c.Cell != null)
        {
            var by = s.Info.ActionOnEndFromSource && s.Source != null ? s.Source : c;
            by.PerformAction(s.Info.ActionOnEnd, c.Cell, null, false, false, true, false, true, null, 0f, -1);
        }
    }

    // ---- ground effects ----

    /// <summary>Places the action's ground effect on the cells, its origin visual on the origin and its hex visual on each cell.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GroundEffect AddGroundEffect(ActionInfo actionInfo, Character source, HexCell origin, List<HexCell> cells)
    {
        var g = new GroundEffect
        {
            Action = actionInfo, Source = source, Origin = origin, EffectedCells = cells.Where(c => c != null).Distinct().ToList(),
            ActionOnEnter = actionInfo.GroundActionOnEnter, ActionOnExpire = actionInfo.GroundActionOnExpire,
            ActionOnTurnStart = actionInfo.ActionOnTurnStart, Infinite = actionInfo.GroundIsInfinite,
            TurnsLeft = Math.Max(1, ExprValue.Number(actionInfo.GroundDuration, 1)),
        };
        if (actionInfo.GroundEffectPrefabOnOrigin != null && origin != null)
            g.Visuals.Add(Effects.CreateVisualEffect(actionInfo.GroundEffectPrefabOnOrigin, origin.transform.position, false));
        if (actionInfo.GroundEffect != null)
            foreach (var cell in g.EffectedCells)
                g.Visuals.Add(Effects.CreateVisualEffect(actionInfo.GroundEffect, cell.transform.position, false));
        GroundEffects.Add(g);
        Log($"{actionInfo.name}: ground effect on {g.EffectedCells.Count} hex(es) around {origin?.Coordinates}" +
            (g.Infinite ? "." : $" for {g.TurnsLeft} turn(s)."));
        if (actionInfo.ActionOnTurnStartImmediately && g.ActionOnTurnStart != null && source != null && origin != null)
            source.PerformAction(g.ActionOnTurnStart, origin, null, false, false, true, false, true, null, 0f, -1);
        return g;
    }

    /// <summary>The same, on the origin and the cells within the action's blast.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GroundEffect AddGroundEffect(ActionInfo actionInfo, Character source, HexCell origin) =>
        AddGroundEffect(actionInfo, source, origin, BlastCells(actionInfo, origin));

    public void RemoveGroundEffect(GroundEffect g)
    {
        if (!GroundEffects.Remove(g)) return;
        foreach (var v in g.Visuals) if (v != null) VisualEffect.FadeEffects(v);
    }

    // ---- performing ----

    internal VisualEffectManager Effects => GetComponent<VisualEffectManager>();

    internal static int LastNumber(string expression, int fallback)
    {
        var m = System.Text.RegularExpressions.Regex.Matches(expression ?? "", @"-?\d+(\.\d+)?");
        return m.Count == 0 ? fallback : (int)float.Parse(m[m.Count - 1].Value, System.Globalization.CultureInfo.InvariantCulture);
    }

    public static int Range(ActionInfo a)
    {
        var t = a.Targets?.OfType<TargetInfo>().FirstOrDefault();
        if (t == null) return 1;
        if (t.UseSimpleTargetingRange) return t.SimpleRange;
        var nums = System.Text.RegularExpressions.Regex.Matches(t.RangeSelection ?? "", @"InRange\(Cell, (\d+)\)");
        return nums.Count > 0 ? int.Parse(nums[0].Groups[1].Value) : t.SimpleRange;
    }

    internal static int MinRange(ActionInfo a)
    {
        var t = a.Targets?.OfType<TargetInfo>().FirstOrDefault();
        if (t == null || t.UseSimpleTargetingRange) return 0;
        var nums = System.Text.RegularExpressions.Regex.Matches(t.RangeSelection ?? "", @"!Source\.Cell\.InRange\(Cell, (\d+)\)");
        return nums.Count > 0 ? int.Parse(nums[0].Groups[1].Value) + 1 : 0;
    }

    internal static int Blast(ActionInfo a)
    {
        var t = a.Targets?.OfType<TargetInfo>().FirstOrDefault();
        return t != null && t.UseSimpleTargetingBlast ? t.SimpleBlastRange : 0;
    }

    internal List<HexCell> BlastCells(ActionInfo a, HexCell at)
    {
        int r = Blast(a);
        return HexCellManager.instance.cells.GetCells().Where(c => c.Distance(at) <= r).ToList();
    }

    /// <summary>One hit of an action: visuals in their order and delays, then what it does on the board.</summary>
    internal void Play(Character caster, ActionInfo action, HexCell target) => StartCoroutine(Perform(caster, action, target));

    private Vector3 Where(Character caster, HexCell target, VisualEffectPosition pos) =>
        pos == VisualEffectPosition.Target ? target.transform.position
        : caster?.PlayerMovement == null ? target.transform.position
        // The held weapon's muzzle, when it has one; else the hand's height.
        : pos == VisualEffectPosition.WeaponOrCasterHand && caster.PlayerMovement.GetComponentInChildren<WeaponEffectSpawn>() is WeaponEffectSpawn muzzle
            ? muzzle.transform.position
        : caster.PlayerMovement.transform.position + Vector3.up * (pos == VisualEffectPosition.CasterEyes ? 1.6f : 1.1f);

    private GameObject Spawn(ActionVisual v, Character caster, HexCell target)
    {
        if (v?.effect == null) return null;
        var fx = Effects.CreateVisualEffect(v.effect, Where(caster, target, v.spawnPos), true);
        if (fx != null && v.parentEffect && caster?.PlayerMovement != null) fx.transform.SetParent(caster.PlayerMovement.transform, true);
        return fx;
    }

    private IEnumerator Perform(Character caster, ActionInfo action, HexCell target)
    {
        var set = action.ActionVisualSet;
        if (set != null)
        {
            Spawn(set.preCastEffect, caster, target);
            Spawn(set.startCastEffect, caster, target);
            if (set.projectileEffect?.effect != null && caster?.PlayerMovement != null)
            {
                var from = Where(caster, target, set.projectileEffect.spawnPos == VisualEffectPosition.WeaponOrCasterHand ? VisualEffectPosition.WeaponOrCasterHand : VisualEffectPosition.CasterEyes);
                var shot = Effects.CreateVisualEffect(set.projectileEffect.effect, from, false);
                bool arrived = false;
                shot.AddComponent<Projectile>().Launch(caster.PlayerMovement, target.transform.position, set.projectileSpeed, () => arrived = true);
                float limit = Time.time + 10f;
                while (!arrived && Time.time < limit) yield return null;
            }
            // The end effects keep their own delay, counted beside the apply delay, not after it.
            StartCoroutine(EndEffects(set, caster, target));
            float apply = ExprValue.Float(set.applyEffectDelay);
            if (apply > 0f) yield return new WaitForSeconds(apply);
            Spawn(set.applyEffect, caster, target);
            if (set.shakeIntensity != ShakeIntensity.None && CameraController.instance != null) CameraController.instance.Shake(set.shakeIntensity);
        }
        Apply(caster, action, target);
    }

    private IEnumerator EndEffects(ActionVisualSet set, Character caster, HexCell target)
    {
        if (set.endEffectDelay > 0f) yield return new WaitForSeconds(set.endEffectDelay);
        Spawn(set.endEffectSource, caster, target);
        Spawn(set.endEffectTarget, caster, target);
    }

    /// <summary>What a hit does: statuses on the characters in its blast (those its blast flags take), summons, its ground effect.</summary>
    private void Apply(Character caster, ActionInfo action, HexCell target)
    {
        var hit = BlastCells(action, target).Where(c => c.Player != null).Select(c => c.Player).Distinct().ToList();
        var t = action.Targets?.OfType<TargetInfo>().FirstOrDefault();
        if (t != null)
            hit = hit.Where(h => h == caster ? t.TargetSelfBlast : caster != null && caster.IsEnemy(h) ? t.TargetEnemiesBlast : t.TargetAlliesBlast).ToList();
        if (hit.Count > 0 && action.Effects?.Length > 0) Log($"{action.name} hits {string.Join(", ", hit)}.");
        foreach (var h in hit)
            foreach (var status in action.StatusEffects ?? Array.Empty<ActionStatusInfo>())
                ApplyStatus(h, status, caster);
        foreach (var summon in action.Summons ?? new List<CharacterInfo>())
            SummonAt(caster, summon, target);
        if (action.UseGroundEffect || action.GroundActionOnEnter != null || action.GroundActionOnExpire != null || action.ActionOnTurnStart != null)
            AddGroundEffect(action, caster, target);
    }

    public Character SummonAt(Character master, CharacterInfo info, HexCell cell)
    {
        var free = cell.Player == null ? cell : HexCellManager.instance.cells.GetCells().Where(c => c.Player == null && c.IsWalkable).OrderBy(c => c.Distance(cell)).FirstOrDefault();
        if (free == null) return null;
        var c = new Character { CharacterName = info.name, CharacterInfo = info, TeamIndex = master?.TeamIndex ?? 0, SummonMaster = master, IsAI = true };
        c["Health"] = c["MaxHealth"] = info.MaxHealth;
        c["MaxActionPoints"] = c["ActionPoints"] = 2;
        foreach (var sa in info.SkillsAndAI ?? Array.Empty<SkillAndAI>()) if (sa?.Skill != null) c.Skills.Add(sa.Skill);
        Spawn(c, free);
        Log($"{master?.CharacterName ?? "Someone"} summons {c.CharacterName} on {free.Coordinates}.");
        if (info.UseActionOnSpawn && info.ActionOnSpawn != null)
            c.PerformAction(info.ActionOnSpawn, free, null, false, false, true, false, true, null, 0f, -1);
        return c;
    }
}

/// <summary>Hook for the stand-in content to wire a character's rig (hair and head parents, animator).</summary>
public static class GameContentRig
{
    public static Action<PlayerMovement> Wire = _ => { };
}
