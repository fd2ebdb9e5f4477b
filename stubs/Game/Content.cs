// Stand-in for the game's content: the vanilla skills, actions, statuses, attributes, items, presets and
// visual sets the mod looks up by name, each with just the structure it reads; the trees' tabs, names and
// icons; the skill tree screen, the tooltip and the icon maker; and the body rig characters and portraits
// are drawn with (an Animator, skinned body parts on a humanoid skeleton, the hair and helmet parents).
// Visual effects and item models are plain GameObjects kept under an inactive holder, so they never wake.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Burst2Flame;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

/// <summary>
/// Builds every piece of content at startup and hands it to the game. Load must run first: it
/// creates the inactive, hidden shelf that all prefabs are parented under. It also creates the
/// shared quad mesh and glow material that Fx uses. IconMaker relies on it too, because it copies
/// Body. Load then registers, in order, the attributes, statuses, actions, skills, characters,
/// items and the preset into the static lists. It names the trees for Tooltip and adds any missing
/// tree tabs to the settings before passing everything to game.Load. Skill splits an asset name on
/// at most three underscores. For example, "FIRE_2_A2_Fireball" gives the Fire tree, tier 2 and
/// xVal 2. "BAS_Ranged" has only two parts, so it becomes a Basic skill left out of the tree. Guids
/// are MD5 hashes of the asset names, so the same name gives the same Guid on every run. Set writes
/// private fields by reflection, so it throws if a screen class has no field of the given name.
/// </summary>
public static class GameContent
{
    /// <summary>The character info the party is made from.</summary>
    public static CharacterInfo Hero { get; private set; }

    /// <summary>The body rig every character and portrait is drawn with.</summary>
    public static GameObject Body { get; private set; }

    /// <summary>The game's trees: their skill type, asset prefix and name.</summary>
    private static readonly (SkillType Type, string Prefix, string Name)[] Trees =
    {
        (SkillType.Fire, "FIRE", "Fire"), (SkillType.Cold, "COLD", "Cold"), (SkillType.Lightning, "LTN", "Lightning"),
        (SkillType.Shadow, "SHD", "Shadow"), (SkillType.Light, "LGT", "Light"), (SkillType.Thief, "THF", "Thief"),
    };

    /// <summary>Tree skills the mod only borrows an icon from: TREE_tier_slot_Name.</summary>
    private static readonly string[] IconOnly =
    {
        "FIRE_1_A1_Immolate", "FIRE_1_A3_Flame Lash", "FIRE_1_P2_Burning Reach", "FIRE_2_A3_Burning Ground", "FIRE_3_P1_Fire Borne",
        "FIRE_4_A2_Detonate", "COLD_4_P1_Living Armor", "COLD_5_A1_Shatter", "LTN_2_A1_Discharge", "LTN_2_P1_Gathering Storm",
        "LTN_3_P3_Storm Borne", "LTN_5_A1_Energy Cannon", "SHD_3_A1_Poison Cloud", "LGT_1_P1_Guardian I", "LGT_3_A2_Holy Ground",
        "LGT_3_P1_Regenerate", "LGT_4_P1_Unyielding Contender", "THF_1_P1_Endurance I", "THF_2_A1_Bash", "THF_2_P1_Wanderer",
        "THF_3_A1_Volley",
    };

    /// <summary>The character attributes, by name.</summary>
    private const string AttributeNames =
        "Might Dexterity Intelligence Vitality Reflex MaxHealth MaxMana Armor DamageReduction Dodge MovementPoints RangeAdder " +
        "CooldownModInnate HealingReceivedBonus HealthPerTurnPercent DamageModPhysical DamageModFire DamageModHealing " +
        "ResistPhysical ResistFire Rooted ImmunityBleeding ImmunityDisabled ImmunityHeat ImmunityKnockback " +
        "ImmunityMovementImpairing ImmunityPoisoned ImmunityRooted ImmunityShocked ImmunitySlow ImmunityStunned";

    /// <summary>The colour properties of the character shader the armours are drawn with.</summary>
    private const string SyntyShader = "SyntyStudios/CustomCharacter";
    private static readonly string[] SyntyColours =
    {
        "_Color_Primary", "_Color_Secondary", "_Color_Leather_Primary", "_Color_Leather_Secondary",
        "_Color_Metal_Primary", "_Color_Metal_Secondary", "_Color_Metal_Dark", "_Color_Skin", "_Color_Hair",
    };

    private static readonly List<SkillInfo> Skills = new List<SkillInfo>();
    private static readonly List<ActionInfo> Actions = new List<ActionInfo>();
    private static readonly List<ActionStatusInfo> Statuses = new List<ActionStatusInfo>();
    private static readonly Dictionary<string, CharacterAttribute> Attributes = new Dictionary<string, CharacterAttribute>();
    private static Transform _shelf;
    private static Mesh _quad;
    private static Material _glow;

    /// <summary>Loads the content into the game's tables and the tree tabs into the settings.</summary>
    public static void Load(Game game, MiscSettings settings)
    {
        var shelf = new GameObject("Game content (prefabs)");
        shelf.SetActive(false);
        Object.DontDestroyOnLoad(shelf);
        shelf.hideFlags = HideFlags.HideAndDontSave;
        _shelf = shelf.transform;
        _quad = new Mesh { name = "Effect Quad", vertices = new[] { new Vector3(-.5f, -.5f), new Vector3(.5f, -.5f), new Vector3(-.5f, .5f), new Vector3(.5f, .5f) }, triangles = new[] { 0, 2, 1, 1, 2, 3 } };
        _glow = new Material(Shader.Find("Legacy Shaders/Particles/Additive")) { name = "Effect Glow" };
        foreach (var name in AttributeNames.Split(' ')) Attribute(name);

        // ---- statuses ----
        var heat = Status("GL-HeatStatus", "Heat", "2", Hit(DamageType.Fire, .2f));
        var bleeding = Status("GL-Bleeding", "Bleeding", "3", Hit(DamageType.Physical, .2f));
        var poisoned = Status("GL-Poisoned", "Poisoned", "3", Hit(DamageType.Shadow, .2f));
        poisoned.StackType = StackType.Independent;
        poisoned.MaxStacks = 5;
        poisoned.ActionStatusVisualSet = StatusVisuals("Poisoned", Fx("Poison Bubbles"), Fx("Poison Tick"));
        var immobilized = Status("GL-Immobilized 1T", "Immobilized", "1");
        immobilized.AttributeEffects = new[] { Effect("Rooted", CharacterEffectMethod.SetPermanentStat, "1") };
        var haunt = Status("SHD_Status_Haunt", "Haunt", "3", Hit(DamageType.Shadow, .4f));
        haunt.ActionStatusVisualSet = StatusVisuals("Haunt", Fx("Haunting Spirit Aura"), Fx("Haunt Tick", true));
        var burning = Status("FIRE_Status_BurningGround_Meteor", "Burning Ground", "1", Hit(DamageType.Fire, .3f));
        var frost = Status("COLD_Status_FrostArmor", "Frost Armor", "3");
        frost.AttributeEffects = new[] { Effect("Armor", CharacterEffectMethod.PercentAdded, "20") };
        frost.ActionStatusVisualSet = StatusVisuals("Frost Armor", Fx("Frost Shell"), null);

        // ---- actions ----
        var proc = Action("Rune of Exploding Proc", DamageType.Fire, 0, 1, Visuals("Rune of Exploding Proc", end: Fx("Rune Explosion", true), shake: ShakeIntensity.Medium));
        var rune = Ground(Action("Rune of Exploding", DamageType.None, 4, 0, Visuals("Rune of Exploding", apply: Fx("Rune Glyph"))), Fx("Rune Hex"), Fx("Rune Circle"), "3");
        rune.GroundActionOnExpire = proc;
        var stormStrike = Action("Thunder Storm Strike", DamageType.Shock, 0, 0, Visuals("Thunder Storm Strike", end: Fx("Lightning Strike", true)));
        var storm = Ground(Action("Thunder Storm", DamageType.None, 5, 2, Visuals("Thunder Storm", apply: Fx("Storm Call"))), Fx("Storm Hex"), Fx("Storm Cloud"), "3");
        storm.ActionOnTurnStart = stormStrike;
        var meteorFall = Fx("Meteor Fall");
        var meteorImpact = Fx("Meteor Impact", true);
        var meteor = Ground(Action("Meteor", DamageType.Fire, 6, 1, Visuals("Meteor", apply: meteorFall, end: meteorImpact, shake: ShakeIntensity.Large)), Fx("Burning Ground"), null, "2");
        meteor.GroundActionStatuses = new[] { burning };
        meteor.GroundEffectDescriptionActionStatusRef = burning;
        meteor.GroundTargetConditions = "Cell.IsWalkable";
        var shower = Action("Meteor Shower", DamageType.Fire, 6, 1, Visuals("Meteor Shower", apply: meteorFall, end: meteorImpact, shake: ShakeIntensity.Large));
        shower.UseMultipleHits = true;
        shower.NumHits = 5;
        shower.HitInterval = .3f;
        var fireball = Action("Fireball", DamageType.Fire, 5, 1, Visuals("Fireball", projectile: Fx("Fireball"), end: Fx("Fire Explosion", true)), heat);
        var bolt = Action("Thunder Bolt", DamageType.Shock, 6, 1, Visuals("Thunder Bolt", apply: Fx("Thunder Bolt", true), shake: ShakeIntensity.Medium));
        var chain = Action("Chain Lightning", DamageType.Shock, 5, 0, Visuals("Chain Lightning", projectile: Fx("Lightning Arc"), end: Fx("Shock Hit")));
        chain.ProjectileChainCount = 2;
        chain.ProjectileChainTarget = "Cell.InRange(Target.Cell, 2) && Cell.HasEnemy(Source)";
        var shot = Action("Ranged Attack", DamageType.Physical, 5, 0, Visuals("Basic Gun", projectile: Fx("Bullet"), end: Fx("Bullet Hit"), start: Fx("Muzzle Flash")));
        shot.Cost = "1";
        shot.ManaCost = "0";
        var haunting = Action("Haunt", DamageType.Shadow, 4, 0, Visuals("Haunt", projectile: Fx("Haunting Spirit")), haunt);
        var heal = Action("Healing Hand", DamageType.Light, 1, 0, Visuals("Healing Hand", apply: Fx("Holy Light", true)));
        Helpful(heal, "Target[\"Health\"] = Mathf.Min(Target[\"MaxHealth\"], Target[\"Health\"] + Source.SpellPower(\"Light\") * 1.2f)");
        var raise = Action("Raise Skeletal Archer", DamageType.None, 3, 0, Visuals("Raise Skeletal Archer", apply: Fx("Bone Rise", true)));
        Aim(raise).RequirePlayer = false;
        var revive = Action("Redemption", DamageType.Light, 0, 0, Visuals("Redemption", apply: Fx("Holy Revive", true)));
        Helpful(revive, "Target[\"Health\"] = Target[\"MaxHealth\"] * .3f");
        Action("Fire Barrel Explosion", DamageType.Fire, 0, 1,
            Visuals("Fire Barrel Explosion", end: Fx("Barrel Explosion", true, "VerticalGlow", "VerticalGlowExpand"), shake: ShakeIntensity.Large));
        var spears = Action("Spear Trap Strike", DamageType.Physical, 0, 0, Visuals("Spear Trap Strike", end: Fx("Spears", true)), bleeding);
        var trap = Ground(Action("Spear Trap", DamageType.None, 3, 0, Visuals("Spear Trap", apply: Fx("Trap Set"))), Fx("Spear Trap"), null, "1");
        trap.GroundIsInfinite = true;
        trap.GroundMaxNumTriggers = 1;
        trap.GroundActionOnEnter = spears;
        var frostArmor = Action("Frost Armor", DamageType.Cold, 3, 0, Visuals("Frost Armor", apply: Fx("Frost Burst", true)), frost);
        Helpful(frostArmor);

        // ---- skills ----
        var basic = Skill("BAS_Ranged", "Ranged Attack", shot);
        Skill("FIRE_3_A4_RuneOfExploding", "Rune of Exploding", rune);
        Skill("LTN_4_A1_Thunder Storm", null, storm);
        Skill("FIRE_4_A1_Meteor", null, meteor);
        Skill("FIRE_2_A2_Fireball", null, fireball);
        Skill("FIRE_5_A1_Meteor Shower", null, shower);
        Skill("LTN_3_A2_Thunder Bolt", null, bolt);
        Skill("LTN_3_A1_Chain Lightning", null, chain);
        Skill("SHD_2_A3_Haunt", null, haunting);
        Skill("LGT_1_A4_Healing Hand", null, heal);
        Skill("SHD_1_A4_Raise Skeletal Archer", null, raise);
        var glory = Skill("LGT_2_P3_Glory");
        glory.SkillTriggers = new[] { new SkillTrigger { TriggerType = TriggerType.OnDeath, Condition = "Target == Source", Targets = "Cell.IsCurrentHex(Source)",
            MaxNumUses = "1", GeneralEffects = new[] { new GeneralEffect { Action = "Target[\"Health\"] = 1f" } } } };
        var starter = Skill("FIRE_2_P1_FireStarter", "Fire Starter");
        starter.AttributeEffects = new[] { Effect("DamageModFire", CharacterEffectMethod.Base, "5") };
        starter.SkillTriggers = new[] { new SkillTrigger { TriggerType = TriggerType.OnHit, Condition = "DamageType == DamageType.Fire",
            Targets = "Cell.IsCurrentHex(Target)", ActionStatuses = new[] { heat } } };
        Skill("LGT_5_P1_Redemption").SkillTriggers = new[] { new SkillTrigger { TriggerType = TriggerType.OnAllyDeath, Condition = "Target.TeamIndex == Source.TeamIndex",
            Targets = "Cell.IsCurrentHex(Target)", MaxNumUses = "1", Actions = new[] { revive }, VisuallyPerformAction = true } };
        Skill("COLD_1_P2_Crystalize I").AttributeEffects = new[] { Effect("Armor", CharacterEffectMethod.PercentAdded, "5") };
        Skill("THF_1_P2_Swiftness").AttributeEffects = new[] { Effect("MovementPoints", CharacterEffectMethod.Base, "1") };
        Skill("THF_1_P4_Fencer's Finesse I").AttributeEffects = new[] { Effect("Dodge", CharacterEffectMethod.Base, "5") };
        foreach (var asset in IconOnly) Skill(asset);

        // ---- characters ----
        Body = BodyRig();
        CharacterInfo.BodyLoader = _ => Body;
        GameContentRig.Wire = Wire;
        Hero = NewCharacter("Hero", 100f);
        var archer = NewCharacter("Skeletal Archer", 30f);
        archer.SkillsAndAI = new[] { new SkillAndAI { Skill = basic, AIOverrideInfo = new AIOverrideInfo { OverrideBehavior = true, AITargetChoices = new[] { new AITargetChoice() } } } };
        raise.Summons = new List<CharacterInfo> { archer };

        // ---- items ----
        var rags = Armour("Primitive Rags", ItemQuality.Common, 1f, 2, "Torso", "Hips");
        var stalker = Armour("Shadowstalker Body Armor", ItemQuality.Epic, 2f, 14, "Torso", "ArmUpperLeft", "ArmUpperRight", "ArmLowerLeft", "ArmLowerRight", "HandLeft", "HandRight", "Hips");
        var leather = Armour("Leather Armor", ItemQuality.Common, 1.5f, 5, "Torso", "Hips", "LegLeft", "LegRight");
        var excalibur = Weapon("Excalibur", EquipmentType.OneHanded, ItemQuality.Legendary, 1.5f, null);
        excalibur.Might = 5f;
        excalibur.Vitality = 2f;
        excalibur.AttributeEffects = new List<CharacterEffectInfo> { new CharacterEffectInfo { CharacterAttribute = Attribute("DamageModPhysical"),
            CharacterEffectMethod = CharacterEffectMethod.Add, Amount = "Source[\"Might\"] * .25f", Infinite = true, CalculateOnSecondPass = true } };
        excalibur.AttributeEffectsScaling = new List<bool> { true };
        var guns = new[] { ("Musketoon", .75f), ("Musket", 1.05f), ("Flintlock Rifle", 1.15f) }.Select(g => Weapon(g.Item1, EquipmentType.TwoHanded, ItemQuality.Rare, 1.2f, basic, g.Item2)).ToArray();

        // ---- presets ----
        var king = ScriptableObject.CreateInstance<CharacterPresetFile>();
        king.name = "T5_The True King";
        king.Guid = Id(king.name);
        king.PresetName = "The True King";
        king.PresetDescription = "A king by right of the sword in the stone.";
        king.Tier = 5;
        (king.Might, king.Dexterity, king.Vitality, king.Intelligence, king.Reflex) = (6f, 3f, 5f, 2f, 3f);
        king.UnlockDescription = "Unlocked by winning on Difficulty V.";
        king.MainHand = excalibur;
        king.Armor = stalker;
        king.StartingSkills = new[] { glory };
        king.SpecialPresetInfo = new[] { new SpecialPresetInfo { Icon = Icon("Royal Blood"), Title = "Royal Blood", Description = "Allies within 2 hexes deal 10% more damage." } };

        // ---- the trees ----
        foreach (var tree in Trees)
        {
            Tooltip.TreeNames[tree.Type] = tree.Name;
            if (!settings.SkillTabTypes.Contains(tree.Type)) settings.SkillTabTypes.Add(tree.Type);
        }
        settings.TreeIcons = settings.SkillTabTypes.Select(t => Icon(t + " Tree")).ToArray();

        game.AttributesToCheckItemRecalculationFor.Add(Attribute("Might"));
        game.Load(Skills, Actions, Statuses, new[] { Hero, archer },
            new ItemInfo[] { rags, stalker, leather, excalibur }.Concat(guns), Attributes.Values, new[] { king });
    }

    /// <summary>The skill tree screen: a tab and a shower for each tree.</summary>
    public static SkillTreeManager SkillTreeScreen()
    {
        var screen = new GameObject("Skill Tree");
        var manager = screen.AddComponent<SkillTreeManager>();
        var tabs = Child(screen.transform, "Tabs");
        var shelf = Child(screen.transform, "Showers");
        var showers = new List<SkillTreeShower>();
        foreach (var tree in Trees)
        {
            var tab = Child(tabs, $"Skill Tree Tab ({tree.Name})").gameObject.AddComponent<SkillTreeTab>();
            Set(tab, "treeName", Child(tab.transform, "Name").gameObject.AddComponent<Text>());
            Child(tab.transform, "Icon").gameObject.AddComponent<Image>().sprite = Icon(tree.Name + " Tree");
            // The Thief tree comes with a DLC: its linker hides the tab's icon while the DLC isn't owned.
            if (tree.Type == SkillType.Thief)
            {
                var linker = Child(tab.transform, "DLC Lock").gameObject.AddComponent<DLCLinker>();
                linker.DisableWhenActive = new[] { tab.transform.Find("Icon").gameObject };
                foreach (var hidden in linker.DisableWhenActive) hidden.SetActive(false);
                Set(tab, "dlcLinker", linker);
            }
            showers.Add(Child(shelf, tree.Name + " Tree").gameObject.AddComponent<SkillTreeShower>());
        }
        Set(manager, "tabHolder", tabs);
        Set(manager, "skillTreeShowers", showers.ToArray());
        return manager;
    }

    public static Tooltip TooltipPanel()
    {
        var tooltip = new GameObject("Tooltip").AddComponent<Tooltip>();
        tooltip.Title = Child(tooltip.transform, "Title").gameObject.AddComponent<TextMeshProUGUI>();
        tooltip.Subtitle = Child(tooltip.transform, "Subtitle").gameObject.AddComponent<TextMeshProUGUI>();
        tooltip.FooterText = Child(tooltip.transform, "Footer").gameObject.AddComponent<TextMeshProUGUI>();
        return tooltip;
    }

    /// <summary>The icon maker, with a copy of the body rig for each of its two portraits.</summary>
    public static CharacterIconMaker IconMaker()
    {
        var maker = new GameObject("Icon Maker").AddComponent<CharacterIconMaker>();
        GameObject Portrait(string name)
        {
            var rig = Object.Instantiate(Body, maker.transform, false);
            rig.name = name;
            rig.SetActive(false);
            return rig;
        }
        maker.characterPortraitModelForInventory = Portrait("Inventory Mannequin");
        maker.characterPortraitModelForIcons = Portrait("Icon Portrait");
        return maker;
    }

    // ---- the body rig ----

    /// <summary>
    /// A humanoid rig: an Animator on the root, a skeleton from Hips, and under "Modular_Characters" the
    /// skinned body parts (each mesh's bind poses one-to-one with its bones), the eyebrows, and the hair,
    /// facial hair, head attachment and helmet parents with a part each.
    /// </summary>
    private static GameObject BodyRig()
    {
        var rig = Prefab("Character Body");
        rig.AddComponent<Animator>();
        var bones = new Dictionary<string, Transform>();
        void Bone(string name, string parent, float x, float y) =>
            (bones[name] = Child(parent == null ? rig.transform : bones[parent], name)).localPosition = new Vector3(x, y, 0f);
        Bone("Hips", null, 0f, 1f);
        Bone("Spine", "Hips", 0f, .12f);
        Bone("Chest", "Spine", 0f, .2f);
        Bone("Neck", "Chest", 0f, .22f);
        Bone("Head", "Neck", 0f, .1f);
        // Facing +Z, so the left side is at -X.
        foreach (var (s, k) in new[] { ("L", -1f), ("R", 1f) })
        {
            Bone("Shoulder_" + s, "Chest", .08f * k, .15f);
            Bone("UpperArm_" + s, "Shoulder_" + s, .12f * k, 0f);
            Bone("LowerArm_" + s, "UpperArm_" + s, .28f * k, 0f);
            Bone("Hand_" + s, "LowerArm_" + s, .25f * k, 0f);
            Bone("UpperLeg_" + s, "Hips", .1f * k, -.05f);
            Bone("LowerLeg_" + s, "UpperLeg_" + s, 0f, -.45f);
            Bone("Foot_" + s, "LowerLeg_" + s, 0f, -.42f);
        }
        var body = Child(rig.transform, "Modular_Characters");
        var skin = Synty("Character Skin", new Color(.8f, .62f, .5f));
        void Skin(Transform parent, string name, params string[] on)
        {
            var smr = Child(parent, name).gameObject.AddComponent<SkinnedMeshRenderer>();
            smr.bones = on.Select(b => bones[b]).ToArray();
            smr.rootBone = bones["Hips"];
            smr.sharedMesh = new Mesh { name = name, bindposes = smr.bones.Select(b => b.worldToLocalMatrix * smr.transform.localToWorldMatrix).ToArray() };
            smr.sharedMaterial = skin;
        }
        Skin(body, "Chr_Head_Male_01", "Neck", "Head");
        Skin(body, "Chr_Torso_Male_01", "Hips", "Spine", "Chest", "Shoulder_L", "Shoulder_R");
        Skin(body, "Chr_Hips_Male_01", "Hips", "UpperLeg_L", "UpperLeg_R");
        foreach (var (s, side) in new[] { ("L", "Left"), ("R", "Right") })
        {
            Skin(body, $"Chr_ArmUpper{side}_Male_01", "UpperArm_" + s);
            Skin(body, $"Chr_ArmLower{side}_Male_01", "LowerArm_" + s);
            Skin(body, $"Chr_Hand{side}_Male_01", "Hand_" + s);
            Skin(body, $"Chr_Leg{side}_Male_01", "UpperLeg_" + s, "LowerLeg_" + s, "Foot_" + s);
        }
        Skin(Child(body, "Male_01_Eyebrows"), "Chr_Eyebrow_Male_01", "Head");
        foreach (var part in new[] { "Hair", "Facial_Hair", "Head_Attachments", "Helmet" })
            Skin(Child(body, part), $"Chr_{part.Replace("_", "")}_01", "Head");
        return rig;
    }

    /// <summary>Points a spawned character at its rig: the animator and the hair, head and helmet parents.</summary>
    private static void Wire(PlayerMovement pm)
    {
        var anim = pm.GetComponentInChildren<Animator>(true);
        if (anim == null) return;
        var parts = anim.GetComponentsInChildren<Transform>(true);
        Transform Find(string name) => parts.FirstOrDefault(t => t.name == name);
        pm.AnimManager = new AnimationManager { Anim = anim };
        pm.hairParent = Find("Hair");
        pm.facialHairParent = Find("Facial_Hair");
        pm.headParents = new List<Transform> { Find("Head_Attachments") };
        pm.helmParents = new List<Transform> { Find("Helmet") };
    }

    // ---- makers ----

    private static Guid Id(string name)
    {
        using (var md5 = MD5.Create()) return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(name)));
    }

    private static T Asset<T>(string name) where T : ScriptableObject
    {
        var asset = ScriptableObject.CreateInstance<T>();
        asset.name = name;
        return asset;
    }

    private static Sprite Icon(string name) =>
        Sprite.Create(new Texture2D(4, 4) { name = name }, new Rect(0f, 0f, 4f, 4f), new Vector2(.5f, .5f));

    private static CharacterAttribute Attribute(string name)
    {
        if (!Attributes.TryGetValue(name, out var a)) Attributes[name] = a = Asset<CharacterAttribute>(name);
        return a;
    }

    private static CharacterEffectInfo Effect(string attribute, CharacterEffectMethod method, string amount) =>
        new CharacterEffectInfo { CharacterAttribute = Attribute(attribute), CharacterEffectMethod = method, Amount = amount, Infinite = true };

    /// <summary>Damage of a type: the source's spell power of that type times the ratio.</summary>
    private static IEffectInfo Hit(DamageType type, float ratio) =>
        new GeneralEffect { Action = $"TargetStored[\"{type}Damage\"] = Source.SpellPower(\"{type}\") * {ratio.ToString(CultureInfo.InvariantCulture)}f" };

    /// <summary>A tree skill from its asset name (TREE_tier_slot_Name, or BAS_Name for a basic one), with an icon.</summary>
    private static SkillInfo Skill(string asset, string name = null, params ActionInfo[] actions)
    {
        var p = asset.Split(new[] { '_' }, 4);
        var s = Asset<SkillInfo>(asset);
        s.Guid = Id(asset);
        s.SkillName = name ?? p[p.Length - 1];
        s.DontIncludeInTree = p.Length < 4;
        s.SkillType = p.Length < 4 ? SkillType.Basic : Trees.First(t => t.Prefix == p[0]).Type;
        if (p.Length == 4) (s.Tier, s.xVal) = (int.Parse(p[1]), int.Parse(p[2].Substring(1)));
        s.Icon = Icon(s.SkillName);
        s.ActionsGranted = actions;
        Skills.Add(s);
        return s;
    }

    /// <summary>An action at a range with a blast, harmful with damage of its type unless the type is None.</summary>
    private static ActionInfo Action(string name, DamageType type, int range, int blast, ActionVisualSet visuals, params ActionStatusInfo[] statuses)
    {
        var a = Asset<ActionInfo>(name);
        a.DamageType = type;
        a.BenefitType = type == DamageType.None ? BenefitType.None : BenefitType.Harmful;
        a.Targets = new ITargetInfo[] { new TargetInfo { SimpleRange = range, SimpleBlastRange = blast } };
        a.Effects = type == DamageType.None ? Array.Empty<IEffectInfo>() : new[] { Hit(type, 1f) };
        a.StatusEffects = statuses;
        a.ActionVisualSet = visuals;
        (a.Cost, a.Cooldown, a.ManaCost) = ("2", "2", "10");
        Actions.Add(a);
        return a;
    }

    private static TargetInfo Aim(ActionInfo a) => (TargetInfo)a.Targets[0];

    /// <summary>Turns an action on allies and the caster, with the given effects in place of damage.</summary>
    private static void Helpful(ActionInfo a, params string[] effects)
    {
        a.BenefitType = BenefitType.BestChoice;
        a.Effects = effects.Select(e => (IEffectInfo)new GeneralEffect { Action = e }).ToArray();
        var t = Aim(a);
        (t.TargetAllies, t.TargetEnemies, t.TargetSelf, t.TargetAlliesBlast, t.TargetEnemiesBlast, t.TargetSelfBlast) = (true, false, true, true, false, true);
    }

    /// <summary>Gives an action its ground effect: a visual on each hex, one on the origin, for some turns.</summary>
    private static ActionInfo Ground(ActionInfo a, GameObject hex, GameObject origin, string turns)
    {
        a.UseGroundEffect = true;
        a.GroundEffect = hex;
        a.GroundEffectPrefabOnOrigin = origin;
        a.GroundDuration = turns;
        Aim(a).RequirePlayer = false;
        return a;
    }

    private static ActionStatusInfo Status(string asset, string name, string duration, params IEffectInfo[] effects)
    {
        var s = Asset<ActionStatusInfo>(asset);
        s.Guid = Id(asset);
        s.Name = name;
        s.Duration = duration;
        s.Effects = effects;
        s.StatusIcon = Icon(name);
        Statuses.Add(s);
        return s;
    }

    private static ActionVisualSet Visuals(string name, GameObject apply = null, GameObject end = null, GameObject projectile = null,
        GameObject start = null, ShakeIntensity shake = ShakeIntensity.None)
    {
        var v = Asset<ActionVisualSet>(name);
        v.startCastEffect = new ActionVisual { effect = start, spawnPos = VisualEffectPosition.WeaponOrCasterHand };
        v.projectileEffect = new ActionVisual { effect = projectile, spawnPos = VisualEffectPosition.Projectile };
        v.applyEffect = new ActionVisual { effect = apply, spawnPos = VisualEffectPosition.Target };
        v.endEffectTarget = new ActionVisual { effect = end, spawnPos = VisualEffectPosition.Target };
        v.projectileSpeed = 12f;
        v.shakeIntensity = shake;
        return v;
    }

    private static ActionStatusVisualSet StatusVisuals(string name, GameObject on, GameObject tick)
    {
        var v = Asset<ActionStatusVisualSet>(name);
        v.statusEffect = new ActionVisual { effect = on, spawnPos = VisualEffectPosition.Target, parentEffect = true };
        v.tickEffectTarget = new ActionVisual { effect = tick, spawnPos = VisualEffectPosition.Target };
        return v;
    }

    private static CharacterInfo NewCharacter(string name, float health)
    {
        var c = Asset<CharacterInfo>(name);
        c.Guid = Id(name);
        c.MaxHealth = health;
        return c;
    }

    private static T Item<T>(string name, ItemType type, ItemQuality rarity) where T : ItemInfo
    {
        var item = Asset<T>(name);
        item.Guid = Id(name);
        item.ItemType = type;
        item.Rarity = rarity;
        item.Icon = Icon(name);
        return item;
    }

    /// <summary>Body armour: its look is the modular character's parts of one number, on the character shader.</summary>
    private static ItemInfo Armour(string name, ItemQuality rarity, float armor, int look, params string[] parts)
    {
        var item = Item<ItemInfo>(name, ItemType.Body, rarity);
        item.ArmorRatio = item.MagicArmorRatio = armor;
        var material = Synty(name, new Color(.45f, .38f, .3f));
        item.ArmorVisuals = parts.Select(p => new ArmorVisual { VisualName = $"Chr_{p}_Male_{look:00}", Materials = new[] { material } }).ToList();
        return item;
    }

    /// <summary>A weapon granting its basic skill; a gun also gets a model with a WeaponEffectSpawn at its muzzle.</summary>
    private static WeaponInfo Weapon(string name, EquipmentType hands, ItemQuality rarity, float ratio, SkillInfo basic, float barrel = 0f)
    {
        var w = Item<WeaponInfo>(name, ItemType.Weapon, rarity);
        (w.EquipmentType, w.DamageRatio, w.DamageType, w.BasicSkill) = (hands, ratio, DamageType.Physical, basic);
        if (basic != null) w.GrantedSkills = new List<SkillInfo> { basic };
        if (barrel <= 0f) return w;
        var model = Prefab(name);
        model.AddComponent<BoxCollider>().size = new Vector3(.08f, .15f, barrel);
        var stock = Child(model.transform, "Model");
        stock.gameObject.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name };
        stock.gameObject.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = name };
        var muzzle = Child(model.transform, "Muzzle");
        muzzle.localPosition = new Vector3(0f, .05f, barrel);
        muzzle.gameObject.AddComponent<WeaponEffectSpawn>();
        w.SetPrefab(model);
        return w;
    }

    private static Material Synty(string name, Color colour)
    {
        var m = new Material(Shader.Find(SyntyShader)) { name = name };
        foreach (var property in SyntyColours) m.SetColor(property, colour);
        return m;
    }

    /// <summary>
    /// A visual effect: particles, a glowing quad, a light and its sound (an AudioSource, or the game's sound
    /// spawner); the named columns are particle children of their own.
    /// </summary>
    private static GameObject Fx(string name, bool spawner = false, params string[] columns)
    {
        var fx = Prefab(name);
        fx.AddComponent<ParticleSystem>();
        fx.AddComponent<ParticleSystemRenderer>().sharedMaterial = _glow;
        var quad = Child(fx.transform, "Quad").gameObject;
        quad.AddComponent<MeshFilter>().sharedMesh = _quad;
        quad.AddComponent<MeshRenderer>().sharedMaterial = _glow;
        Child(fx.transform, "Light").gameObject.AddComponent<Light>().range = 4f;
        var clip = new AudioClip { name = name, length = 1.5f };
        if (spawner) fx.AddComponent<PolygonSoundSpawn>().clip = clip;
        else fx.AddComponent<AudioSource>().clip = clip;
        foreach (var column in columns)
        {
            var c = Child(fx.transform, column).gameObject;
            c.AddComponent<ParticleSystem>();
            c.AddComponent<ParticleSystemRenderer>().sharedMaterial = _glow;
        }
        return fx;
    }

    private static GameObject Prefab(string name) => Child(_shelf, name).gameObject;

    private static Transform Child(Transform parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        return go.transform;
    }

    /// <summary>Sets a screen's serialized private field, as the scene file does.</summary>
    private static void Set(object target, string field, object value) =>
        target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
}
