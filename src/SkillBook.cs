/*
 * Builds the Helldiver skill tree in one pass. Build clones vanilla skills, statuses and actions
 * through Factory, then retunes each clone's damage, range, radius, uses and cost through
 * Stratagems. Each clone then goes to its own Dress helper and gets its description text. Private
 * helpers cover the repeated shapes: squad-wide boosters, minefields, sentry summons with hidden
 * gun skills, and reinforcement redeploys. Two reflection helpers copy triggers and ground-effect
 * fields so that the copies can be reassigned while their sources keep their own values. Some
 * objects are built once and reused, such as the sentry mount and napalm's ground visual, so they
 * must be created before the skills that take them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Burst2Flame;
using HarmonyLib;
using UnityEngine;

namespace HelldiverTree;

/// <summary>
/// The tree: stratagems, sentries, armor perks and mission boosters, each cloned from a
/// vanilla skill, status or action and retuned.
/// </summary>
internal static class SkillBook {
    /// <summary>
    /// Short aliases for the effect methods and damage types used all through Build. Gas maps to
    /// the Shadow damage type, which is why every gas text speaks of shadow damage.
    /// </summary>
    private const CharacterEffectMethod Base = CharacterEffectMethod.Base;
    private const CharacterEffectMethod Percent = CharacterEffectMethod.PercentAdded;
    private const CharacterEffectMethod Set = CharacterEffectMethod.SetPermanentStat;
    private const DamageType Phys = DamageType.Physical;
    private const DamageType Fire = DamageType.Fire;
    private const DamageType Shock = DamageType.Shock;
    private const DamageType Gas = DamageType.Shadow;

    /// <summary>
    /// Vanilla skill asset names used as clone templates. Several stratagems share one template
    /// (Beacon alone backs the precision strike, the resupply pod, the Hellbomb and all three
    /// minefields), so changing a name here moves all of them.
    /// </summary>
    private const string Beacon = "FIRE_3_A4_RuneOfExploding";      // a beacon you throw
    private const string Zone = "LTN_4_A1_Thunder Storm";            // a strike zone you cast at range
    private const string Thrown = "FIRE_2_A2_Fireball";              // a grenade you throw
    private const string Bomb = "FIRE_4_A1_Meteor";                  // an airstrike you cast at range
    private const string Scatter = "FIRE_5_A1_Meteor Shower";        // a scatter you cast at range
    private const string Sky = "LTN_3_A2_Thunder Bolt";              // a straight drop you cast at range
    private const string Summon = "SHD_1_A4_Raise Skeletal Archer";  // an ally you place
    /// <summary>
    /// Passed as the last argument of every Stratagems.Minefield call and as the pierce reach of
    /// the machine gun and gatling bursts, so one edit changes all five. The minefield texts quote
    /// 12 as the top mine count, which matches this value.
    /// </summary>
    internal const int BulletReach = 12;                               // how far sentry bullets and mines reach
    /// <summary>
    /// Used twice for the tesla bolt, as its range and as its pierce reach. The tesla description
    /// hardcodes 3 hexes.
    /// </summary>
    internal const int TeslaReach = 3;                                // the tesla tower's bolt range
    /// <summary>
    /// Held in one constant because the cloud's per-turn hit, its status text expression and the
    /// skill's description must all show the same ratio.
    /// </summary>
    private const float GasTick = 0.6f;                               // the gas cloud's damage per turn

    /// <summary>Appends the friendly-fire warning to a description.</summary>
    private static string Dc(string text) => text + "\n\n@Danger Close@: hits allies and you too.";

    /// <summary>
    /// The steps are ordered. The mount and the blast effect come first because every sentry uses
    /// them. Napalm comes before the flame sentry, which borrows its ground visual. Icon art and
    /// the cache reset come last, after every clone exists. Most skills follow the same shape:
    /// clone, retune the granted action, set uses and cost, dress, describe.
    /// </summary>
    internal static void Build() {
        // The tree's own icon reuses the vanilla Thunder Bolt art, the same art the precision
        // strike gets below.
        Registry.TreeIcon = Factory.IconOf("Thunder Bolt");

        // The sentries' mount, shared by every sentry.
        var mount = TurretMount();
        // The vanilla blast effect a destroyed sentry goes out with.
        SentryModel.Boom = BlastEffect("Fire Barrel Explosion");

        // Orbital Precision Strike: a beacon, one physical shell on the next turn.
        var precision = Factory.CloneSkill(Beacon, "c9c96ea7-64fb-46f1-a1e9-1096f10ddd7a",
            "HD_1_A1_Orbital Precision Strike", "Orbital Precision Strike", 1, 1f);
        precision.Icon = Factory.IconOf("Thunder Bolt");
        // CallIn returns a new action for the shell. Its 1 and 2 match the text's 'next turn' and
        // '2 hexes', just as the Hellbomb's 2 and 6 match 'two turns later' and '6 hexes'.
        var shell = Stratagems.CallIn(precision.ActionsGranted[0], "Orbital Precision Strike Shell", 1, 2);
        Stratagems.Range(precision.ActionsGranted[0], 7);
        Stratagems.Hit(shell, Phys, 1.7f);
        Stratagems.ZoneTooltip(precision.ActionsGranted[0], "Orbital Precision Strike: Beacon",
            "A stratagem beacon. At the start of its caller's next turn an orbital shell lands here: physical damage to every unit within 2 hexes, friend or foe.");
        Stratagems.Cost(precision.ActionsGranted[0], 2, 2);
        // The radius handed to Dress (2) repeats the CallIn radius, so keep the two in step.
        OrbitalPrecision.Dress(precision.ActionsGranted[0], shell, 2);
        // Dc appends the friendly-fire line. The [0] in the text is filled from the first HitText
        // argument, and later placeholders take later arguments in order.
        Factory.Describe(precision, Dc("Throw a beacon. At the start of your next turn a single orbital shell lands on it, dealing [0] physical damage within 2 hexes. Lead your target."),
            Expr.HitText(Phys, 1.7f));
        // Stim Pen: a melee inject on yourself or an adjacent ally, three per battle.
        var hand = Factory.CloneSkill("LGT_1_A4_Healing Hand", "bb7f60ce-0bd8-4d62-a0e9-53efc6313dc0",
            "HD_1_A2_Stim Pen", "Stim Pen", 1, 2f);
        // pen is the cloned skill's first granted action, and every edit below goes to it.
        var pen = hand.ActionsGranted[0];
        Stratagems.Range(pen, 1);
        // OfType skips target entries of other types, so only Burst2Flame.TargetInfo areas get
        // TargetSelf switched on.
        foreach (var area in pen.Targets.OfType<Burst2Flame.TargetInfo>()) {
            area.TargetSelf = true;
        }
        Stratagems.UsesPerBattle(pen, 3);
        Stratagems.Cost(pen, 1, 1);
        // The effect list is replaced outright, dropping the template's own effects. The
        // expression writes the amount to TargetStored["Healing"] rather than to Health. With
        // MaxHealth 100, Medic Armor's DamageModHealing of 30 and Experimental Infusion's
        // HealingReceivedBonus of 20, it stores 100 × 0.6 × 1.3 × 1.2 = 93.6.
        pen.Effects = new IEffectInfo[] {
            new GeneralEffect { Action = Expr.Use("TargetStored[\"Healing\"] = Target[\"MaxHealth\"] * .6f * (1f + Source[\"DamageModHealing\"] / 100f) * (1f + Target[\"HealingReceivedBonus\"] / 100f)") },
        };
        Factory.Describe(hand, "Inject yourself or an adjacent ally: heals 60% of their @max health@. 3 per battle.");
        Stim.Dress(pen);
        // Extra Padding: +15% Armor.
        Factory.Passive("8aa98680-8896-49bb-bb3c-fd332d315756", "HD_1_P1_Extra Padding", "Extra Padding", 1, 1f,
            "Guardian I", "Armor perk. Increases @Armor@ by 15%.", Factory.Effect("Armor", Percent, "15", true));
        // Vitality Enhancement: Max Health and immune to Bleeding.
        Booster("16bee2a5-5571-4d6c-b77b-a04b92aaa863", "2479644e-e2e9-48cf-ac95-a076965599b9",
            "HD_1_P2_Vitality Enhancement", "Vitality Enhancement", 1, 2f,
            "Endurance I", "+10% @Max Health@ and immune to {STA=Bleeding}.",
            Factory.Effect("MaxHealth", Percent, "10", true),
            Factory.Effect("ImmunityBleeding", Set, "1", true));
        // Servo-Assisted: one more hex on every non-melee skill, grenades and beacons included.
        Factory.Passive("e4cb15c5-7388-41f6-b7b9-bcb77348b08b", "HD_1_P3_Servo-Assisted", "Servo-Assisted", 1, 3f,
            "Burning Reach", "Armor perk. Increases the range of your non-melee skills, grenades and beacons included, by 1 hex.",
            Factory.Effect("RangeAdder", Base, "1", true));
        // Stamina Enhancement: the free move point, Swiftness's effects.
        Booster("2926835a-0d84-4e2c-a5ba-36676c45610f", "3073941f-a69d-4e91-9e3e-c80a3a6f5d92",
            "HD_1_P4_Stamina Enhancement", "Stamina Enhancement", 1, 4f,
            "Swiftness", "+1 @movement points@.", Factory.VanillaSkill("THF_1_P2_Swiftness").AttributeEffects);
        // Muscle Enhancement: immune to Slow and Immobilized.
        Booster("95dc23d9-f516-4aff-82e1-1efebf2a54f4", "0c17d8d2-10d5-4ca4-a503-a4383b875419",
            "HD_1_P5_Muscle Enhancement", "Muscle Enhancement", 1, 5f,
            "Wanderer", "Nothing slows them down: immune to {STA=Slow} and {STA=Immobilized}.",
            Factory.Effect("ImmunitySlow", Set, "1", true),
            Factory.Effect("ImmunityRooted", Set, "1", true));
        // Scout: Fencer's Finesse's dodge.
        PassiveFrom("THF_1_P4_Fencer's Finesse I", "e7ec5d70-fcd4-41e0-a478-d1a20e122ff8",
            "HD_1_P6_Scout", "Scout", 1, 6f, "Armor perk. Light armor, quick reflexes: increases @dodge chance@ by 5%.");

        // Thermite: a burning unit takes fire damage each turn for 3 turns, then explodes.
        var burn = Factory.CloneStatus("SHD_Status_Haunt", "741b1430-61bf-4022-873a-670895afe3f2",
            "HD_Status_Thermite", "Thermite");
        // The status's effect list becomes a single fire hit at ratio 0.5, which the description
        // shows as the per-turn damage. Duration 3 matches 'for 3 turns'.
        burn.Effects = new IEffectInfo[] {
            new GeneralEffect { Action = Expr.Hit(Fire, 0.5f) },
        };
        burn.Duration = Expr.Use("3");
        burn.Description = "Burning thermite: takes fire damage each turn, then explodes.";
        var thermite = Factory.CloneSkill("SHD_2_A3_Haunt", "66feee4d-9de4-4bd0-9e0a-6988c9dce8ff",
            "HD_2_A1_Thermite Grenade", "G-123 Thermite Grenade", 2, 1f);
        // The status icon is copied from the skill only after the skill's icon has been replaced,
        // so both show the Immolate art.
        thermite.Icon = Factory.IconOf("Immolate");
        burn.StatusIcon = thermite.Icon;
        // The detonation is a fresh clone of the vanilla rune proc, retuned to fire damage 1.5
        // within 2 hexes and marked danger close. Integrated Explosives clones the same proc
        // separately, so the two blasts are tuned independently.
        var blaze = Factory.CloneAction(Factory.VanillaAction("Rune of Exploding Proc"), "Thermite Detonation");
        Stratagems.Hit(blaze, Fire, 1.5f);
        Stratagems.Radius(blaze, 2);
        Stratagems.DangerClose(blaze);
        // When the burn ends it runs blaze from the status's source, and the target expression
        // picks the hex where the burning unit stands.
        burn.ActionOnEnd = blaze;
        burn.ActionOnEndFromSource = true;
        burn.ActionOnEndTargets = Expr.Use("Cell.IsCurrentHex(Target)");
        // The grenade's action is switched to fire damage and given the thermite status as its
        // only status, replacing whatever the Haunt template applied.
        thermite.ActionsGranted[0].DamageType = Fire;
        thermite.ActionsGranted[0].StatusEffects = new[] { burn };
        Stratagems.Cost(thermite.ActionsGranted[0], 2, 4);
        Thermite.Dress(thermite.ActionsGranted[0], burn, blaze, 2);
        Factory.Describe(thermite, Dc("Stick a thermite charge to a unit: [0] fire damage at the start of each of its turns for 3 turns, then it explodes for [1] fire damage within 2 hexes."),
            Expr.HitText(Fire, 0.5f), Expr.HitText(Fire, 1.5f));
        // MD-6 Anti-Personnel Minefield.
        var minefield = MineSkill("16b72dd8-c324-4146-a212-f16a8f8db9b0", "HD_2_A2_Anti-Personnel Mines",
            "MD-6 Anti-Personnel Minefield", 2, 2f, "Rune of Exploding");
        // Mine returns the blast that each mine sets off, with the 2-hex radius the description
        // quotes.
        var antiPersonnelBlast = Stratagems.Mine(minefield.ActionsGranted[0], "Anti-Personnel Mine Blast", 2, null);
        // Bleeding is passed by its vanilla status name. The incendiary and gas mines pass Heat
        // and Poisoned the same way.
        Stratagems.Hit(antiPersonnelBlast, Phys, 1.4f, "GL-Bleeding");
        // The 3 and 7 match the text's '3 hexes of the target' and its lower mine count. The last
        // argument is BulletReach, whose value matches the text's top count of 12.
        Stratagems.Minefield(minefield.ActionsGranted[0], 3, 7, BulletReach);
        // The three minefields differ only in template icon, blast damage type and ratio, status
        // and MineKind; everything else is the same call sequence.
        Mines.Dress(minefield.ActionsGranted[0], antiPersonnelBlast, MineKind.AntiPersonnel, 2);
        Stratagems.UsesPerBattle(minefield.ActionsGranted[0], 2);
        Stratagems.Cost(minefield.ActionsGranted[0], 2, 1);
        Factory.Describe(minefield, Dc("Scatter 7 to 12 anti-personnel mines on random hexes within 3 hexes of the target (2 per battle). A mine that lands on a unit or on another mine sets it off at once. The first unit to step on a mine, friend or foe, sets it off: [0] physical damage within 2 hexes and {STA=Bleeding}."),
            Expr.HitText(Phys, 1.4f));
        // MD-I4 Incendiary Mines.
        var incendiary = MineSkill("a88e79c8-e179-4ce3-aa95-dfe46997b424", "HD_2_A3_Incendiary Mines",
            "MD-I4 Incendiary Mines", 2, 3f, "Burning Ground");
        var incendiaryBlast = Stratagems.Mine(incendiary.ActionsGranted[0], "Incendiary Mine Blast", 2, null);
        Stratagems.Hit(incendiaryBlast, Fire, 1.1f, "GL-HeatStatus");
        Stratagems.Minefield(incendiary.ActionsGranted[0], 3, 7, BulletReach);
        Mines.Dress(incendiary.ActionsGranted[0], incendiaryBlast, MineKind.Incendiary, 2);
        Stratagems.UsesPerBattle(incendiary.ActionsGranted[0], 2);
        Stratagems.Cost(incendiary.ActionsGranted[0], 2, 1);
        Factory.Describe(incendiary, Dc("Scatter 7 to 12 incendiary mines on random hexes within 3 hexes of the target (2 per battle). A mine that lands on a unit or on another mine sets it off at once. Whoever steps on a mine sets it off: [0] fire damage within 2 hexes and {STA=Heat}."),
            Expr.HitText(Fire, 1.1f));
        // Machine Gun Sentry: bursts of three piercing shots.
        var turretBurst = TurretGun("BAS_Ranged", "dfb8757e-e41e-47b7-9535-f91788104922", "MG Sentry Burst",
            Phys, 0.45f, shots: 3);
        // The burst's pierce reach is BulletReach, which the description states as 'every unit on
        // that line is hit'.
        Stratagems.Pierce(turretBurst.ActionsGranted[0], BulletReach);
        // The gun skill, the shared mount and the sentry kind all go into SentrySkill, which
        // builds the summoned body. The second GUID is for that body.
        var machineGun = SentrySkill("52afab4d-f5bf-406c-94a0-c1fb21661088",
            "HD_2_A4_Machine Gun Sentry", "A/MG-43 Machine Gun Sentry", 2, 4f, "Volley", "Machine Gun Sentry",
            "c7547dad-1d95-4e12-a31e-b9ba17d15551", turretBurst, mount, SentryKind.MachineGun);
        Stratagems.Cost(machineGun.ActionsGranted[0], 2, 6);
        Factory.Describe(machineGun, Dc("Deploy a machine gun sentry on the target hex. It can't move and fires bursts of 3 shots ([0] physical damage each) at a random enemy in sight. The bullets pierce: every unit on that line is hit, whoever they are."),
            Expr.HitText(Phys, 0.45f));
        // Resupply Pod: a beacon whose pod restores health and mana to allies within 2 hexes.
        var pod = Factory.CloneSkill(Beacon, "c3381639-5006-4d8e-a063-2da96c98f821",
            "HD_2_A5_Resupply", "Resupply", 2, 5f);
        pod.Icon = Factory.IconOf("Holy Ground");
        // The pod's landing action. Its 1 and 2 match 'next turn' and 'within 2 hexes'.
        var drop = Stratagems.CallIn(pod.ActionsGranted[0], "Resupply Pod", 1, 2);
        Stratagems.Range(pod.ActionsGranted[0], 5);
        Stratagems.ZoneTooltip(pod.ActionsGranted[0], "Resupply: Beacon",
            "A stratagem beacon. At the start of its caller's next turn a supply pod lands here: allies within 2 hexes recover 20% of their max health and 30% of their max mana.");
        drop.DamageType = DamageType.Mana;
        drop.BenefitType = BenefitType.BestChoice;
        // Both effects add, then clamp at the maximum. With MaxHealth 100, Health 90 and no
        // healing bonuses, 90 + 20 = 110 is cut to 100. Mana uses a flat 30% with no bonus terms,
        // so MaxMana 50 at Mana 10 gives 25.
        drop.Effects = new IEffectInfo[] {
            new GeneralEffect { Action = Expr.Use("Target[\"Health\"] = Mathf.Min(Target[\"MaxHealth\"], Target[\"Health\"] + Target[\"MaxHealth\"] * .2f * (1f + Source[\"DamageModHealing\"] / 100f) * (1f + Target[\"HealingReceivedBonus\"] / 100f))") },
            new GeneralEffect { Action = Expr.Use("Target[\"Mana\"] = Mathf.Min(Target[\"MaxMana\"], Target[\"Mana\"] + Target[\"MaxMana\"] * .3f)") },
        };
        // Emptying the status list drops anything the beacon template applied on landing.
        drop.StatusEffects = System.Array.Empty<ActionStatusInfo>();
        // Blast targeting is flipped: enemies are excluded, while allies and the caster are
        // included. This matches the text's 'you and allies within 2 hexes'.
        foreach (var area in drop.Targets.OfType<Burst2Flame.TargetInfo>()) {
            area.TargetEnemiesBlast = false;
            area.TargetAlliesBlast = true;
            area.TargetSelfBlast = true;
        }
        Stratagems.Cost(pod.ActionsGranted[0], 2, 6);
        SupplyPod.Dress(pod.ActionsGranted[0], drop, 2);
        // No Dc here, since enemies are excluded from the landing; the text carries no
        // friendly-fire warning.
        Factory.Describe(pod, "Call in a supply pod. At the start of your next turn it lands: you and allies within 2 hexes heal 20% of @max health@ and restore 30% of @max mana@.");
        // Medic Armor: +30% healing done.
        Factory.Passive("e15af6d2-05cb-46d7-879b-949242421f97", "HD_2_P1_Medic Armor", "Medic Armor", 2, 1f,
            "Healing Hand", "Armor perk. Increases @Healing@ done by 30%.",
            Factory.Effect("DamageModHealing", Base, "30", true));
        // Fortified: +10% physical and fire resistance.
        Factory.Passive("2bfd5eaf-3865-4346-a68d-ceec834cf0d7", "HD_2_P2_Fortified", "Fortified", 2, 2f,
            "Fire Borne", "Armor perk. Increases @Physical Resistance@ and @Fire Resistance@ by 10%: your own explosions hurt less.",
            Factory.Effect("ResistPhysical", Base, "10", true),
            Factory.Effect("ResistFire", Base, "10", true));
        // Hellpod Space Optimization: mission booster, +20% Max Mana.
        Booster("d51e314a-8aba-4f7f-a492-ccb08af755ff", "ee1c3257-84a7-4856-96d9-852111b031bf",
            "HD_2_P4_Hellpod Space Optimization", "Hellpod Space Optimization", 2, 3f,
            "Gathering Storm", "Hellpods come fully stocked: +20% @maximum mana@.",
            Factory.Effect("MaxMana", Percent, "20", true));
        // Integrated Explosives: when you fall, your armor detonates.
        var explosives = Factory.CloneSkill("LGT_2_P3_Glory", "36fbfebe-f048-46ba-a4b4-162002709f80",
            "HD_4_P1_Integrated Explosives", "Integrated Explosives", 2, 4f);
        explosives.Icon = Factory.IconOf("Detonate");
        // Physical 4 within 3 hexes, set on its own clone of the rune proc.
        var blast = Factory.CloneAction(Factory.VanillaAction("Rune of Exploding Proc"), "Integrated Explosives Blast");
        Stratagems.Hit(blast, Phys, 4f);
        Stratagems.Radius(blast, 3);
        Stratagems.DangerClose(blast);
        // The Glory template's first trigger is shallow-copied, its effects and statuses are
        // emptied and its actions replaced, so it only fires the blast. MaxNumUses 1 caps it at
        // one firing.
        var trigger = CopyTrigger(explosives.SkillTriggers[0]);
        trigger.GeneralEffects = System.Array.Empty<GeneralEffect>();
        trigger.ActionStatuses = System.Array.Empty<ActionStatusInfo>();
        trigger.Actions = new[] { blast };
        trigger.VisuallyPerformAction = true;
        trigger.MaxNumUses = Expr.Use("1");
        // Only the rebuilt trigger remains on the skill; any other triggers the template carried
        // are dropped.
        explosives.SkillTriggers = new[] { trigger };
        Factory.Describe(explosives, Dc("Armor perk. When you fall, your armor detonates: [0] physical damage within 3 hexes."),
            Expr.HitText(Phys, 4f));

        // Eagle Napalm Airstrike: a fire strike that leaves the ground burning.
        var napalm = Factory.CloneSkill(Bomb, "78ac5d89-3e76-4e06-883d-fb6974d67c31",
            "HD_3_A1_Eagle Napalm Airstrike", "Eagle Napalm Airstrike", 3, 1f);
        napalm.Icon = Factory.IconOf("Burning Ground");
        var strike = napalm.ActionsGranted[0];
        Stratagems.AimAnywhere(strike);
        Stratagems.Hit(strike, Fire, 1.8f, "GL-HeatStatus");
        Stratagems.Radius(strike, 3);
        Stratagems.DangerClose(strike);
        // The burning ground lasts 3 turns, as the description says.
        strike.GroundDuration = Expr.Use("3");
        // The napalm status is a clone of the meteor's burning-ground status and is swapped in by
        // name just below.
        var napalmBurn = Factory.CloneStatus("FIRE_Status_BurningGround_Meteor", "4f5f80d2-de0e-407b-a5b7-95e9ec071ce9",
            "HD_Status_Napalm", "Napalm");
        // Only entries named after the meteor's burning-ground status are swapped; nulls and other
        // statuses pass through. ToArray assigns a new array rather than writing into the old one.
        strike.GroundActionStatuses = strike.GroundActionStatuses
            .Select(s => s != null && s.name == "FIRE_Status_BurningGround_Meteor" ? napalmBurn : s).ToArray();
        // The ground description is repointed only when it referred to that same status, so any
        // other reference is kept.
        if (strike.GroundEffectDescriptionActionStatusRef != null
            && strike.GroundEffectDescriptionActionStatusRef.name == "FIRE_Status_BurningGround_Meteor") {
            strike.GroundEffectDescriptionActionStatusRef = napalmBurn;
        }
        Stratagems.UsesPerBattle(strike, 2);
        Stratagems.Cost(strike, 3, 1);
        Napalm.Dress(strike, 3);
        Factory.Describe(napalm, Dc("Eagle-1 drops napalm: [0] fire damage within 3 hexes. The ground burns for 3 turns, scorching anyone who stands in it. 2 per battle."),
            Expr.HitText(Fire, 1.8f));
        // Orbital Gas Strike: a poison burst that leaves a lingering cloud.
        var gasBurst = Factory.CloneSkill(Bomb, "280aa1c6-df51-4c3c-abcb-597e7d111e4b",
            "HD_3_A2_Orbital Gas Strike", "Orbital Gas Strike", 3, 2f);
        gasBurst.Icon = Factory.IconOf("Poison Cloud");
        // The skill-level damage type is set as well as the action's.
        gasBurst.DamageType = Gas;
        var gas = gasBurst.ActionsGranted[0];
        Stratagems.AimAnywhere(gas);
        Stratagems.Hit(gas, Gas, 0.9f, "GL-Poisoned");
        Stratagems.Radius(gas, 3);
        Stratagems.Range(gas, 7);
        Stratagems.DangerClose(gas);
        gas.GroundDuration = Expr.Use("3");
        // The cloud starts as another burning-ground clone and is rebuilt below. It gets Shadow
        // damage, a GasTick hit and a vanilla Poisoned stack on each tick, and the template's tick
        // overrides and damage expression overrides are cleared.
        var cloud = Factory.CloneStatus("FIRE_Status_BurningGround_Meteor", "b6f2e1c4-7a3d-4e58-9c21-5d8f0a6b3e97",
            "HD_Status_Gas", "Gas");
        cloud.DamageType = Gas;
        cloud.Effects = new IEffectInfo[] {
            new GeneralEffect { Action = Expr.Hit(Gas, GasTick) },
        };
        cloud.StatusEffectsOnTick = new[] { Factory.VanillaStatus("GL-Poisoned") };
        cloud.StatusEffectsOnTickOverrides = System.Array.Empty<StatusEffectOverride>();
        // The *0 in this text is paired with the single DescriptionExpressions entry, which shows
        // the GasTick hit.
        cloud.Description = "Targets in the gas cloud receive *0 shadow damage and a stack of Poisoned each turn.";
        cloud.DescriptionExpressions = new[] { Expr.HitText(Gas, GasTick) };
        cloud.DamageExpressionOverrides = System.Array.Empty<string>();
        // Poisoned's own visual set.
        cloud.ActionStatusVisualSet = Factory.VanillaStatus("GL-Poisoned").ActionStatusVisualSet;
        cloud.StatusIcon = gasBurst.Icon;
        gas.GroundActionStatuses = gas.GroundActionStatuses
            .Select(s => s != null && s.name == "FIRE_Status_BurningGround_Meteor" ? cloud : s).ToArray();
        // Unlike napalm, the description status reference is set to the cloud without a name
        // check, and the action reference is cleared, leaving the cloud as the only description
        // reference.
        gas.GroundEffectDescription = "Targets take *0 shadow damage and a stack of Poisoned each turn while in the gas.";
        gas.GroundEffectDescriptionActionRef = null;
        gas.GroundEffectDescriptionActionStatusRef = cloud;
        Stratagems.Cost(gas, 2, 5);
        GasStrike.Dress(gas, 3);
        Factory.Describe(gasBurst, Dc("A gas shell bursts over the target: [0] shadow damage and {STA=Poisoned} within 3 hexes. The cloud lingers for 3 turns: anyone in it takes [1] shadow damage and another stack of {STA=Poisoned} each turn."),
            Expr.HitText(Gas, 0.9f), Expr.HitText(Gas, GasTick));
        // MD-8 Gas Mines.
        var gasMines = MineSkill("57a3c304-d545-41b4-83fd-6935f5768fb0", "HD_3_A3_Gas Mines",
            "MD-8 Gas Mines", 3, 3f, "Poison Cloud");
        var gasBlast = Stratagems.Mine(gasMines.ActionsGranted[0], "Gas Mine Burst", 2, null);
        Stratagems.Hit(gasBlast, Gas, 1.5f, "GL-Poisoned");
        Stratagems.Minefield(gasMines.ActionsGranted[0], 3, 7, BulletReach);
        Mines.Dress(gasMines.ActionsGranted[0], gasBlast, MineKind.Gas, 2);
        Stratagems.UsesPerBattle(gasMines.ActionsGranted[0], 2);
        Stratagems.Cost(gasMines.ActionsGranted[0], 2, 1);
        Factory.Describe(gasMines, Dc("Scatter 7 to 12 gas mines on random hexes within 3 hexes of the target (2 per battle). A mine that lands on a unit or on another mine sets it off at once. Whoever steps on a mine releases a burst of gas: [0] shadow damage within 2 hexes and {STA=Poisoned}."),
            Expr.HitText(Gas, 1.5f));
        // Gatling Sentry: bursts of six piercing shots.
        var gatlingBurst = TurretGun("BAS_Ranged", "320c3260-bf1e-4479-abe2-1efa2e80f5e1", "Gatling Sentry Burst",
            Phys, 0.3f, shots: 6);
        Stratagems.Pierce(gatlingBurst.ActionsGranted[0], BulletReach);
        var gatling = SentrySkill("cc4e6475-fd7e-4d07-b245-7ae7fe6261e0",
            "HD_3_A4_Gatling Sentry", "A/G-16 Gatling Sentry", 3, 4f, "Volley", "Gatling Sentry",
            "d72b9e21-3111-472f-b20c-1aaa2ecd0310", gatlingBurst, mount, SentryKind.Gatling);
        Stratagems.Cost(gatling.ActionsGranted[0], 2, 6);
        Factory.Describe(gatling, Dc("Deploy a gatling sentry on the target hex. It can't move and shreds a random enemy in sight with 6-shot bursts ([0] physical damage each). The bullets pierce: every unit on that line is hit, whoever they are."),
            Expr.HitText(Phys, 0.3f));

        // ---- Armor perks and boosters ----
        Factory.Describe(Factory.CloneSkill("LGT_2_P3_Glory", "0c46f0e6-0881-4638-98af-90929ed2cd2b",
                "HD_3_P1_Democracy Protects", "Democracy Protects", 3, 1f),
            "Armor perk. The first time you would die in a battle, you survive with 1 health and are immune to damage for 1 turn.");
        // Both effects feed the heal formulas above. HealingReceivedBonus 20 is the last factor in
        // the Stim Pen and Resupply expressions.
        Booster("b0f03187-12ac-442a-bb54-1f83bf1302c9", "648dd7f5-7ca0-4302-a628-4c5dcfe0cd65",
            "HD_3_P2_Experimental Infusion", "Experimental Infusion", 3, 2f,
            "Regenerate", "Healing received, Stim Pens included, is 20% stronger, and they regenerate 2% of their @max health@ each turn.",
            Factory.Effect("HealingReceivedBonus", Base, "20", true),
            Factory.Effect("HealthPerTurnPercent", Base, "2", true));
        // The three Set effects of 1 switch on immunities, as in the other perks, while
        // DamageReduction is added at Base.
        Factory.Passive("70787b3b-1895-4cda-841d-49ca5d2387f3", "HD_3_P3_Unflinching",
            "Unflinching", 3, 3f,
            "Unyielding Contender", "Armor perk. Nothing knocks you off your feet: immune to {STA=Stunned}, {STA=Disabled} and knockback, and you take 5% less damage.",
            Factory.Effect("ImmunityStunned", Set, "1", true),
            Factory.Effect("ImmunityDisabled", Set, "1", true),
            Factory.Effect("ImmunityKnockback", Set, "1", true),
            Factory.Effect("DamageReduction", Base, "5", true));
        // Armor uses PercentAdded while the resistances use Base, the same split as Extra Padding
        // and Fortified.
        Factory.Passive("d1eada36-8473-4378-8992-6ee8f56c624f", "HD_3_P4_Ballistic Padding",
            "Ballistic Padding", 3, 4f,
            "Living Armor", "Armor perk. Heavy plates: increases @Armor@ by 25%, @Physical Resistance@ by 10% and @Fire Resistance@ by 10%. Shrapnel, yours included, bites less.",
            Factory.Effect("Armor", Percent, "25", true),
            Factory.Effect("ResistPhysical", Base, "10", true),
            Factory.Effect("ResistFire", Base, "10", true));
        // Acclimated: the squad walks through its own napalm, gas and arcs.
        Booster("294bd3bc-f96d-412c-b1ba-26bf1f7b2184", "0a760baf-36a2-426d-9b44-06c64adfad8d",
            "HD_4_P2_Acclimated", "Acclimated", 3, 5f,
            "Storm Borne", "immune to {STA=Heat}, {STA=Poisoned} and {STA=Shocked}: the squad walks through your napalm, gas and arcs (the hits still hurt).",
            Factory.Effect("ImmunityHeat", Set, "1", true),
            Factory.Effect("ImmunityPoisoned", Set, "1", true),
            Factory.Effect("ImmunityShocked", Set, "1", true));
        // Engineering Kit: -1 cooldown on every Helldiver skill.
        Factory.Passive("e3d99a45-d1e9-4e41-a888-6d8c0d30e3d4", "HD_2_P3_Engineering Kit", "Engineering Kit", 4, 1f,
            "Bash", "Armor perk. Extra gear in every pocket: reduces the cooldown of all Helldiver skills by 1 (never below 1).",
            Factory.Effect("CooldownModInnate", Base, "-1", true));

        // Eagle 500kg Bomb: a big single hit, once per battle.
        var eagle500 = Factory.CloneSkill(Bomb, "4c6fd942-439a-4fbb-99b8-079e1a08b73e",
            "HD_4_A1_Eagle 500kg Bomb", "Eagle 500kg Bomb", 4, 1f);
        eagle500.Icon = Factory.IconOf("Meteor");
        var pay = eagle500.ActionsGranted[0];
        Stratagems.AimAnywhere(pay);
        Stratagems.Hit(pay, Phys, 3f);
        Stratagems.Radius(pay, 4);
        // The Meteor template's ground effect is switched off and its ground statuses emptied.
        // This bomb therefore leaves no burning ground, unlike the napalm strike built from the
        // same template.
        pay.UseGroundEffect = false;
        pay.GroundActionStatuses = System.Array.Empty<ActionStatusInfo>();
        Stratagems.DangerClose(pay);
        Stratagems.UsesPerBattle(pay, 1);
        Stratagems.Cost(pay, 3, 1);
        Eagle500.Dress(pay, 4);
        Factory.Describe(eagle500, Dc("Eagle-1 drops a 500kg bomb: [0] physical damage within 4 hexes. Once per battle."),
            Expr.HitText(Phys, 3f));
        // Orbital 120mm HE Barrage: 8 shells a turn for 3 turns.
        var barrage = Factory.CloneSkill(Zone, "0f25fdea-9bdb-4e56-81fd-9ee9cd5fc419",
            "HD_4_A2_Orbital 120mm HE Barrage", "Orbital 120mm HE Barrage", 4, 2f);
        barrage.Icon = Factory.IconOf("Meteor Shower");
        // Persistent returns the shell action that lands each turn. Its 4 and 3 repeat the area
        // and the turn count passed again to Barrage below.
        var splash = Stratagems.Persistent(barrage.ActionsGranted[0], "Orbital 120mm Shell", 4, 3, false);
        Stratagems.Range(barrage.ActionsGranted[0], 8);
        Stratagems.Hit(splash, Phys, 1.8f);
        // 8 shells, a 4-hex area, a 1-hex splash and 3 turns match the description and the
        // tooltip; the last value is passed as is. The 380mm barrage uses the same argument layout
        // with 3, 6, 3 and 4.
        Stratagems.Barrage(splash, 8, 4, 1, 3, 0.3f);
        Stratagems.ZoneTooltip(barrage.ActionsGranted[0], "Orbital 120mm HE Barrage",
            "Under orbital bombardment. At the start of its caller's turn, 8 shells land on random hexes here, each hitting everything within 1 hex, friend or foe.");
        Stratagems.DangerClose(splash);
        Stratagems.Cost(barrage.ActionsGranted[0], 3, 7);
        // The 120mm barrage is dressed through Barrage380.DressBarrage with its own name and
        // label, while the 380mm one uses Barrage380.Dress.
        Barrage380.DressBarrage(barrage.ActionsGranted[0], splash, 4, 1, true, "Orbital 120mm HE Barrage", "120mm");
        Factory.Describe(barrage, Dc("Mark an area within 4 hexes. At the start of each of your next 3 turns, 8 shells land on random hexes in it, each dealing [0] physical damage within 1 hex."),
            Expr.HitText(Phys, 1.8f));
        // Orbital Laser: burns an enemy in the area each turn for 3 turns.
        var laser = Factory.CloneSkill(Zone, "4a088bfb-3eb5-4d6e-8b2e-7271a87e61fa",
            "HD_4_A3_Orbital Laser", "Orbital Laser", 4, 3f);
        laser.Icon = Factory.IconOf("Energy Cannon");
        // Persistent gets true here, where both barrages pass false. The 5 and 3 match the plan's
        // Spread and Turns below.
        var line = Stratagems.Persistent(laser.ActionsGranted[0], "Orbital Laser Burn", 5, 3, true);
        Stratagems.Range(laser.ActionsGranted[0], 8);
        Stratagems.Hit(line, Fire, 1.6f, "GL-HeatStatus");
        // Set after Hit, so any multi-hit setting Hit left on the action is overridden.
        line.UseMultipleHits = false;
        Stratagems.Radius(line, 2);
        // The laser's plan is written straight into Barrages.Plans, keyed by the action, instead
        // of going through Stratagems.Barrage. One shell, spread 5 and 3 turns mirror the
        // Persistent call, with EnemyOnly and TickOnPlace set as well.
        Barrages.Plans[line] = new Barrages.Plan { Shells = 1, Spread = 5, Turns = 3, EnemyOnly = true, TickOnPlace = true };
        Stratagems.ZoneTooltip(laser.ActionsGranted[0], "Orbital Laser",
            "Under the orbital laser. At the start of its caller's turn it burns an enemy here and everything within 2 hexes of it, friend or foe.");
        Stratagems.DangerClose(line);
        Stratagems.Cost(laser.ActionsGranted[0], 3, 8);
        OrbitalLaser.Dress(laser.ActionsGranted[0], line, 5, 2);
        Factory.Describe(laser, Dc("Call down the orbital laser over an area within 5 hexes for 3 turns. Each turn it burns an enemy in the area and everything within 2 hexes of it: [0] fire damage and {STA=Heat}."),
            Expr.HitText(Fire, 1.6f));
        // Orbital Railcannon Strike: a point blast that ignores armor.
        var railcannon = Factory.CloneSkill(Sky, "4ecf7c8e-27b7-4c4e-a09f-65152af7161f",
            "HD_4_A4_Orbital Railcannon Strike", "Orbital Railcannon Strike", 4, 4f);
        var slug = railcannon.ActionsGranted[0];
        Stratagems.Hit(slug, Phys, 4f);
        slug.IgnoreArmor = true;
        Stratagems.Radius(slug, 2);
        Stratagems.Range(slug, 8);
        Stratagems.DangerClose(slug);
        Stratagems.Cost(slug, 3, 6);
        Railcannon.Dress(slug, 2);
        Factory.Describe(railcannon, Dc("A railcannon round from orbit: [0] physical damage to everyone within 2 hexes of the target, ignoring @Armor@."),
            Expr.HitText(Phys, 4f));
        // Mortar Sentry: shells a random enemy 5 to 9 hexes away.
        var mortarShell = TurretGun(Thrown, "a7c3e9d2-4b1f-4e8a-9c6d-2f5b8e1a3d70",
            "Mortar Sentry Shell", Phys, 1.4f, shots: 1);
        var mortarShot = mortarShell.ActionsGranted[0];
        Stratagems.AimAnywhere(mortarShot);
        // With the nearest allowed ring at 5 and a radius of 4, an impact can reach hexes next to
        // the sentry but never the sentry's own hex, which is 5 away.
        Stratagems.Radius(mortarShot, 4);
        Stratagems.DangerClose(mortarShot);
        // The simple range is turned off and a range expression is used instead. 'Within 9 but not
        // within 4' leaves rings 5 to 9, the text's '5 to 9 hexes away'.
        foreach (var area in mortarShot.Targets.OfType<Burst2Flame.TargetInfo>()) {
            area.UseSimpleTargetingRange = false;
            area.RangeSelection = Expr.Use("Source.Cell.InRange(Cell, 9) && !Source.Cell.InRange(Cell, 4)");
        }
        var mortar = SentrySkill("0fbb794d-2062-4887-8a69-27d93c35b4b9",
            "HD_4_A5_Mortar Sentry", "A/M-12 Mortar Sentry", 4, 5f, "Meteor Shower", "Mortar Sentry",
            "74766cf0-d370-4287-8533-f952720519a8", mortarShell, mount, SentryKind.Mortar);
        Stratagems.Cost(mortar.ActionsGranted[0], 3, 7);
        Factory.Describe(mortar, Dc("Deploy a mortar sentry on the target hex. It can't move and lobs shells at a random enemy 5 to 9 hexes away: [0] physical damage within 4 hexes of the impact, so anyone near the target gets shelled too."),
            Expr.HitText(Phys, 1.4f));
        // Rocket Sentry: a rocket at a random enemy 2 to 7 hexes away.
        var rocketGun = TurretGun(Thrown, "b31a07f2-6bdd-462e-a1e3-d38b18e4d97a",
            "Rocket Sentry Rocket", Phys, 2f, shots: 1);
        var rocket = rocketGun.ActionsGranted[0];
        Stratagems.Radius(rocket, 1);
        Stratagems.DangerClose(rocket);
        // Same pattern as the mortar: within 7 and not within 1 leaves 2 to 7 hexes. A 1-hex blast
        // at distance 2 therefore stops short of the sentry's own hex.
        foreach (var area in rocket.Targets.OfType<Burst2Flame.TargetInfo>()) {
            area.UseSimpleTargetingRange = false;
            area.RangeSelection = Expr.Use("Source.Cell.InRange(Cell, 7) && !Source.Cell.InRange(Cell, 1)");
        }
        var rocketSentry = SentrySkill("4c661165-a8e1-4e41-bf05-cf6f496c01ad",
            "HD_2_A6_Rocket Sentry", "A/MLS-4X Rocket Sentry", 4, 6f, "Fireball", "Rocket Sentry",
            "c73144b7-ed2f-4182-8a5f-aae86dd00efd", rocketGun, mount, SentryKind.Rocket);
        Stratagems.Cost(rocketSentry.ActionsGranted[0], 2, 6);
        Factory.Describe(rocketSentry, Dc("Deploy a rocket sentry on the target hex. It can't move and fires a rocket at a random enemy 2 to 7 hexes away: [0] physical damage to every unit within 1 hex of the impact."),
            Expr.HitText(Phys, 2f));
        // Tesla Tower: a piercing bolt that chains to nearby units.
        var tesla = TurretGun("LTN_3_A1_Chain Lightning", "43e04fdb-901e-4dcb-8671-5ecf9a719bde",
            "Tesla Tower Discharge", Shock, 1f, shots: 1);
        var bolt = tesla.ActionsGranted[0];
        Stratagems.Range(bolt, TeslaReach);
        // The arc may jump 3 times. Each jump picks a cell within 2 hexes of the current target
        // that holds a unit other than that target, with no team check, which is why the text says
        // 'whoever they are'.
        bolt.ProjectileChainCount = 3;
        bolt.ProjectileChainTarget = Expr.Use("Cell.InRange(Target.Cell, 2) && Cell.Player != Target && Cell.Player != null");
        Stratagems.DangerClose(bolt);
        // Pierce gets TeslaReach, the same value as the range just set.
        Stratagems.Pierce(bolt, TeslaReach);
        var teslaTower = SentrySkill("067cfb43-83ed-4040-bffb-1f3e50beb18b",
            "HD_3_A5_Tesla Tower", "A/ARC-3 Tesla Tower", 4, 7f, "Discharge", "Tesla Tower",
            "b70e47ef-24de-4095-9fd5-305f72da0e55", tesla, mount, SentryKind.Tesla);
        Stratagems.Cost(teslaTower.ActionsGranted[0], 2, 6);
        Factory.Describe(teslaTower, Dc("Deploy a tesla tower on the target hex. It can't move and zaps a random enemy within 3 hexes for [0] lightning damage, and every unit on the bolt's line with it; the arc then jumps to up to 3 more units within 2 hexes, whoever they are. Keep your distance."),
            Expr.HitText(Shock, 1f));

        // Flame Sentry: hoses enemies and leaves the ground burning.
        var flameBurst = TurretGun(Thrown, "5be1c0a7-9d3e-4f6a-b2c8-71e4d0f9a3b6",
            "Flame Sentry Burst", Fire, 0.8f, shots: 1);
        var flames = flameBurst.ActionsGranted[0];
        // Hit is applied a second time, now adding the Heat status to the fire ratio TurretGun
        // already set without one.
        Stratagems.Hit(flames, Fire, 0.8f, "GL-HeatStatus");
        Stratagems.Range(flames, 4);
        Stratagems.Radius(flames, 1);
        var fire = Factory.CloneStatus("FIRE_Status_BurningGround_Meteor", "c4d2e8f1-7a3b-4c9e-8d61-2f0b5a7e9c34",
            "HD_Status_Sentry Flames", "Sentry Flames");
        fire.StackType = StackType.Independent;
        fire.MaxStacks = 1;
        // Borrows the napalm strike's ground visual, so napalm must already be built at this
        // point. LeaveFire falls back to the vanilla bomb's visual if this is null. The 2 is the
        // burning-ground duration in turns.
        LeaveFire(flames, fire, napalm.ActionsGranted[0].GroundEffect, 2);
        var flamer = SentrySkill("4bad45ed-1365-4c5b-8131-a87e555c3361",
            "HD_4_A8_Flame Sentry", "A/FLAM-40 Flame Sentry", 4, 8f,
            "Flame Lash", "Flame Sentry", "9e7f3a12-b6c4-4d58-a0e9-3c1d8b5f2a67", flameBurst, mount, SentryKind.Flame);
        Stratagems.Cost(flamer.ActionsGranted[0], 3, 7);
        // Described without Dc, so the flame sentry's text carries no friendly-fire warning.
        Factory.Describe(flamer, "Deploy a flame sentry next to the target hex. It can't move and hoses enemies within 4 hexes with burning gel: [0] fire damage and {STA=Heat} to the target and every enemy next to it, and those hexes keep burning for 2 turns. An enemy caught in the fire keeps burning for 3 turns, even after it walks out.",
            Expr.HitText(Fire, 0.8f));

        // Hellbomb: once per battle, a huge blast two turns after landing.
        var hellbomb = Factory.CloneSkill(Beacon, "0a951592-6472-4354-b24d-26ee79f6fa51",
            "HD_5_A1_Hellbomb", "NUX-223 Hellbomb", 5, 1f);
        hellbomb.Icon = Factory.IconOf("Shatter");
        // A 2-turn delay and a 6-hex radius, matching the text. Dress receives the radius 6 again.
        var doomsday = Stratagems.CallIn(hellbomb.ActionsGranted[0], "Hellbomb Detonation", 2, 6);
        Stratagems.Range(hellbomb.ActionsGranted[0], 5);
        Stratagems.Hit(doomsday, Phys, 6f);
        Stratagems.UsesPerBattle(hellbomb.ActionsGranted[0], 1);
        Stratagems.Cost(hellbomb.ActionsGranted[0], 3, 1);
        Hellbomb.Dress(hellbomb.ActionsGranted[0], doomsday, 6);
        Factory.Describe(hellbomb, Dc("Call down a Hellbomb by hellpod. It arms on landing and two turns later it detonates: [0] physical damage to every unit within 6 hexes. Run. Once per battle."),
            Expr.HitText(Phys, 6f));
        // Orbital 380mm HE Barrage: 3 heavy shells a turn for 4 turns.
        var longBarrage = Factory.CloneSkill(Zone, "eda4c17a-400c-4a1e-a26a-bc26a896f2a1",
            "HD_5_A2_Orbital 380mm HE Barrage", "Orbital 380mm HE Barrage", 5, 2f);
        longBarrage.Icon = Factory.IconOf("Meteor Shower");
        var heavyShell = Stratagems.Persistent(longBarrage.ActionsGranted[0], "Orbital 380mm Shell", 6, 4, false);
        Stratagems.Range(longBarrage.ActionsGranted[0], 9);
        Stratagems.Hit(heavyShell, Phys, 2.6f);
        Stratagems.Barrage(heavyShell, 3, 6, 3, 4, 0.6f);
        Stratagems.ZoneTooltip(longBarrage.ActionsGranted[0], "Orbital 380mm HE Barrage",
            "Under heavy orbital bombardment. At the start of its caller's turn, 3 heavy shells land on random hexes here, each hitting everything within 3 hexes, friend or foe. Get clear.");
        Stratagems.DangerClose(heavyShell);
        Stratagems.Cost(longBarrage.ActionsGranted[0], 4, 10);
        // Dressed with area 6 and splash 3, repeating the Persistent and Barrage values above.
        Barrage380.Dress(longBarrage.ActionsGranted[0], heavyShell, 6, 3);
        Factory.Describe(longBarrage, Dc("Mark a huge area within 6 hexes. At the start of each of your next 4 turns, 3 heavy shells land on random hexes in it, each dealing [0] physical damage within 3 hexes."),
            Expr.HitText(Phys, 2.6f));

        // Reinforce: once per battle, the first fallen Helldiver drops back in.
        Reinforcements("140e1d95-5845-4113-a773-4f2e7f4a8533", "HD_5_P1_Reinforce", "Reinforce",
            1f, "Reinforce Redeploy", false,
            "Reinforcements on standby: once per battle, the first Helldiver of your squad to fall is dropped back in by hellpod with 50% @health@ and @mana@.");
        // Increased Reinforcement Budget: one more redeploy, once the first is spent.
        Reinforcements("b79ab64d-0427-49a4-9dc8-d670a8095096", "HD_5_P2_Increased Reinforcement Budget", "Increased Reinforcement Budget",
            2f, "Reinforce Budget Redeploy", true,
            "Mission booster. One more reinforcement per battle: the next Helldiver of your squad to fall with no reinforcement left is dropped back in by hellpod with 50% @health@ and @mana@.");
        // Runs only after every tree skill and hidden gun skill exists; resetting Factory's caches
        // is the final step.
        IconArt.Apply();
        Factory.ResetCaches();
    }

    /// <summary>
    /// Clones a skill and only replaces its description, adding no effects. Whatever the template
    /// carries stays in place, such as Fencer's Finesse's dodge for Scout.
    /// </summary>
    private static SkillInfo PassiveFrom(string template, string guid, string asset, string name, int tier, float column,
        string description) {
        var skill = Factory.CloneSkill(template, guid, asset, name, tier, column);
        Factory.Describe(skill, description);
        return skill;
    }

    /// <summary>
    /// Builds a squad-wide booster from two clones. A FireStarter skill is stripped of its own
    /// attribute effects, and a Frost Armor status carries the given effects instead. A copied
    /// start-of-turn trigger puts that status on the owner and allies. Each booster needs two fresh
    /// GUIDs, one for the skill and one for the status.
    /// </summary>
    private static Burst2Flame.SkillInfo Booster(string guid, string statusGuid, string asset, string name,
        int tier, float column, string iconOf, string effectText, params CharacterEffectInfo[] effects) {
        var booster = Factory.CloneSkill("FIRE_2_P1_FireStarter", guid, asset, name, tier, column);
        booster.Icon = Factory.IconOf(iconOf);
        booster.AttributeEffects = System.Array.Empty<CharacterEffectInfo>();
        var status = Factory.CloneStatus("COLD_Status_FrostArmor", statusGuid, $"HD_Status_Booster {name}", name);
        // The status carries the effects only: no triggers and no global damage range of its own.
        status.SkillTriggers = System.Array.Empty<SkillTrigger>();
        status.UseGlobalDamageRange = false;
        // Infinite with a 999-turn duration, the same pairing the sentry mount uses.
        status.Infinite = true;
        status.Duration = Expr.Use("999");
        status.AttributeEffects = effects;
        status.Description = $"Mission booster: {effectText}";
        status.StatusIcon = booster.Icon;
        // A null visual set leaves the status without the Frost Armor visuals.
        status.ActionStatusVisualSet = null;
        // A shallow copy: the new arrays assigned below replace the copy's references without
        // touching the template trigger's arrays.
        var kicker = CopyTrigger(booster.SkillTriggers[0]);
        kicker.ActionStatuses = new[] { status };
        kicker.ActionStatusesOverrides = System.Array.Empty<StatusEffectOverride>();
        // You and every ally on the player's team.
        kicker.Targets = Expr.Use("(Cell.HasAlly(Source) || Cell.IsCurrentHex(Source)) && Cell.Player.TeamIndex == 0");
        // Fires at the start of a turn, and MaxNumUses 1 caps it at one firing.
        kicker.TriggerType = TriggerType.StartTurn;
        kicker.MaxNumUses = Expr.Use("1");
        booster.SkillTriggers = new[] { kicker };
        Factory.Describe(booster, $"Mission booster for the whole squad. From your first turn of each battle, you and every ally get: {effectText}");
        return booster;
    }

    /// <summary>
    /// Swaps the beacon clone's granted action for a Spear Trap clone named after the skill, with
    /// range 4. The old action is removed from Registry.Actions first. Callers then build the mine
    /// blast and the field on this new action.
    /// </summary>
    private static Burst2Flame.SkillInfo MineSkill(string guid, string asset, string name, int tier, float column,
        string iconOf) {
        var mine = Factory.CloneSkill(Beacon, guid, asset, name, tier, column);
        mine.Icon = Factory.IconOf(iconOf);
        Registry.Actions.Remove(mine.ActionsGranted[0]);
        var laying = Factory.CloneAction(Factory.VanillaAction("Spear Trap"), name);
        Stratagems.Range(laying, 4);
        mine.ActionsGranted = new[] { laying };
        return mine;
    }

    /// <summary>A Redemption clone whose once-per-battle trigger drops the fallen Helldiver back
    /// in by hellpod with half health and mana. The second call also needs the target to be down.</summary>
    private static void Reinforcements(string guid, string asset, string name, float column,
        string actionName, bool secondCall, string description) {
        // Tier is fixed at 5 for both reinforcement perks; only the column differs.
        var reinforce = Factory.CloneSkill("LGT_5_P1_Redemption", guid, asset, name, 5, column);
        // secondCall picks the Glory icon; otherwise the Redemption icon is used.
        reinforce.Icon = Factory.IconOf(secondCall ? "Glory" : "Redemption");
        // The drop clones the template trigger's first action. Its effects are replaced by two
        // assignments, not additions: MaxHealth 80 gives Health 40 whatever the health was before,
        // and mana works the same way.
        var drop = Factory.CloneAction(reinforce.SkillTriggers[0].Actions[0], actionName);
        drop.Effects = new IEffectInfo[] {
            new GeneralEffect { Action = Expr.Use("Target[\"Health\"] = Target[\"MaxHealth\"] * .5f") },
            new GeneralEffect { Action = Expr.Use("Target[\"Mana\"] = Target[\"MaxMana\"] * .5f") },
        };
        // Registered in Hellpod.Redeploys and silenced with Quiet before being placed on the
        // trigger.
        Hellpod.Redeploys.Add(drop);
        Quiet(drop, actionName);
        var trigger = CopyTrigger(reinforce.SkillTriggers[0]);
        trigger.Actions = new[] { drop };
        trigger.MaxNumUses = Expr.Use("1");
        // The second perk's condition is the template condition's text with a health check
        // appended, so it fires only when the target's Health is 0 or below.
        if (secondCall) {
            trigger.Condition = Expr.Use($"{trigger.Condition} && Target[\"Health\"] <= 0");
        }
        reinforce.SkillTriggers = new[] { trigger };
        Factory.Describe(reinforce, description);
    }

    /// <summary>Gives the action a private copy of its visual set with every visual slot
    /// emptied; the source's set is never touched.</summary>
    internal static void Quiet(ActionInfo action, string name) {
        // An action without a visual set is left as it is.
        if (action.ActionVisualSet == null) {
            return;
        }

        // Instantiate makes a separate copy. DontUnloadUnusedAsset stops
        // Resources.UnloadUnusedAssets from freeing it while only code refers to it.
        var set = Object.Instantiate(action.ActionVisualSet);
        set.name = "HD_" + name;
        set.hideFlags = HideFlags.DontUnloadUnusedAsset;
        // All five visual slots get fresh, empty ActionVisual objects.
        set.preCastEffect = new ActionVisual();
        set.startCastEffect = new ActionVisual();
        set.applyEffect = new ActionVisual();
        set.endEffectSource = new ActionVisual();
        set.endEffectTarget = new ActionVisual();
        action.ActionVisualSet = set;
    }

    /// <summary>The sentries' permanent mount: rooted for good and immune to knockback and
    /// movement impairment.</summary>
    private static ActionStatusInfo TurretMount() {
        // Clones the one-turn Immobilized status and makes it infinite with a 999-turn duration,
        // replacing its attribute effects with the three listed. Build creates it once and passes
        // the same instance to every sentry.
        var mount = Factory.CloneStatus("GL-Immobilized 1T", "d6f0a3b1-6c2e-4a57-9a0e-1b2c3d4e5f60",
            "HD_Status_Sentry Mount", "Sentry");
        mount.Infinite = true;
        mount.Duration = Expr.Use("999");
        mount.AttributeEffects = new[] {
			Factory.Effect("Rooted", Set, "1", true),
			Factory.Effect("ImmunityKnockback", Set, "1", true),
			Factory.Effect("ImmunityMovementImpairing", Set, "1", true)};
		mount.Description = "An automated sentry: bolted in place.";
		mount.ActionStatusVisualSet = null;
		return mount;
	}

	/// <summary>
	/// The vanilla action's blast effect, for a sentry to go out with on destruction. The
	/// first set slot holding an effect wins; none logs a warning and returns null.
	/// </summary>
	private static GameObject BlastEffect(string action) {
		// set may be null. The null-conditional reads then yield three nulls, so the warning is
		// logged and null is returned.
		var set = Factory.VanillaAction(action).ActionVisualSet;
		// Slots are checked in the order end-source, end-target, apply, and the first non-null
		// effect is returned.
		var effect = new[] { set?.endEffectSource, set?.endEffectTarget, set?.applyEffect }
			.Select(v => v?.effect).FirstOrDefault(e => e != null);
		if (effect == null) {
			Plugin.ModLog.LogWarning($"'{action}' has no blast effect (game update?): destroyed sentries only scatter.");
		}

		return effect;
	}

	/// <summary>A hidden skill holding a sentry's gun: the template's first action, cloned,
	/// with the given damage and number of shots per burst.</summary>
	private static Burst2Flame.SkillInfo TurretGun(string template, string guid, string name, DamageType type,
		float ratio, int shots) {
		// The vanilla skill is instantiated directly rather than through Factory.CloneSkill. The
		// copy gets tier 1, a fixed GUID and the Fire skill type, is kept out of the tree with no
		// dependency or change links, and is registered in Registry.HiddenSkills.
		var source = Factory.VanillaSkill(template);
		var gun = Object.Instantiate(source);
		gun.name = $"HDSentry_{name}";
		gun.Tier = 1;
		gun.hideFlags = HideFlags.DontUnloadUnusedAsset;
		gun.Guid = new System.Guid(guid);
		gun.SkillName = name;
		gun.SkillType = SkillType.Fire;
		gun.DontIncludeInTree = true;
		gun.Dependency = null;
		gun.SkillChangeLinks = new List<SkillChangeLink>();
		Registry.HiddenSkills.Add(gun);
		// Only the template's first action is cloned, under the gun's name; a null ActionsGranted
		// is read as empty.
		var granted = source.ActionsGranted ?? System.Array.Empty<ActionInfo>();
		gun.ActionsGranted = granted.Take(1).Select(a => Factory.CloneAction(a, name)).ToArray();
		var shot = gun.ActionsGranted[0];
		Stratagems.Hit(shot, type, ratio);
		// Above one shot, the shot becomes a fixed multi-hit: 3 for the machine gun and 6 for the
		// gatling, every hit on the selected cell with no randomizing. A single shot keeps the
		// template's hit settings.
		if (shots > 1) {
			shot.UseMultipleHits = true;
			shot.NumHits = shots;
			shot.UseNumHitsEquation = false;
			shot.MultipleHitTarget = Expr.Use("Cell == SelectedCell");
			shot.MultipleHitTargetRandomize = false;
		}

		// Every gun shot gets Cost(1, 0), separate from the cost set on its sentry skill.
		Stratagems.Cost(shot, 1, 0);
		return gun;
	}

	/// <summary>A summon skill for one gun: a copy of the template's summon carrying the gun,
	/// bolted down by the mount the moment it lands.</summary>
	private static Burst2Flame.SkillInfo SentrySkill(string guid, string asset, string name, int tier, float column,
		string iconOf, string unitName, string bodyGuid, Burst2Flame.SkillInfo gun,
		ActionStatusInfo mount, SentryKind kind) {
		// Clones the skeletal archer summon and copies its summoned body into a new character with
		// its own name and GUID. The body's first skill-and-AI entry is swapped for one holding
		// the gun, and only that entry is kept.
		var skill = Factory.CloneSkill(Summon, guid, asset, name, tier, column);
		skill.Icon = Factory.IconOf(iconOf);
		var cast = skill.ActionsGranted[0];
		var body = cast.Summons[0];
		var model = Object.Instantiate(body);
		model.name = unitName;
		model.Guid = new System.Guid(bodyGuid);
		Registry.Characters.Add(model);
		model.hideFlags = HideFlags.DontUnloadUnusedAsset;
		// MemberwiseClone gives a shallow copy of the model's own (instantiated) SkillAndAI, so the
		// summoned body's is left untouched when Skill is reassigned below, and the AI override
		// SentryAim.Apply edits is the model's copy, not the vanilla entry's.
		var program = (Burst2Flame.SkillAndAI)typeof(object)
			.GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic)
			.Invoke(model.SkillsAndAI[0], null);
		program.Skill = gun;
		model.SkillsAndAI = new[] { program };
		// SentryAim.Apply receives the new program and the gun's shot.
		SentryAim.Apply(program, gun.ActionsGranted[0]);
		// Bolted down the moment it lands.
		var bolt = Factory.CloneAction(Factory.VanillaAction("Frost Armor"), $"{unitName} Mount");
		bolt.Effects = System.Array.Empty<IEffectInfo>();
		bolt.StatusEffects = new[] { mount };
		bolt.DamageType = DamageType.None;
		bolt.UseGlobalDamageRange = false;
		model.UseActionOnSpawn = true;
		model.ActionOnSpawn = bolt;
		// The summons list now holds only the new model, replacing the archer.
		cast.Summons = new List<CharacterInfo> { model };
		// Both the summon cast and the spawn action are silenced, each on its own copied visual
		// set.
		Quiet(cast, name);
		Quiet(bolt, $"{unitName} Mount");
		// The cast benefits from caster stats and outlives its caster. SentryPower, SentryModel
		// and TurretShots then dress the model and the gun's shot.
		cast.BenefitFromCasterStats = true;
		SentryPower.Apply(model);
		cast.DieWhenCasterDies = false;
		SentryModel.Dress(model, kind, gun);
		TurretShots.Dress(gun.ActionsGranted[0], kind);
		return skill;
	}

	/// <summary>Copies the vanilla airstrike's ground-effect settings onto a shot, with the
	/// given burning status and duration.</summary>
	private static void LeaveFire(ActionInfo shot, ActionStatusInfo burn, GameObject visual, int turns) {
		// Reflection copies every public instance field of ActionInfo whose name starts with
		// Ground, plus UseGroundEffect and MoveCostOverride, from the vanilla Meteor action onto
		// the shot. Reference values are shared until reassigned, which is why
		// GroundActionStatuses is rebuilt with ToArray below.
		var template = Factory.VanillaSkill(Bomb).ActionsGranted[0];
		foreach (var field in typeof(ActionInfo).GetFields(BindingFlags.Public | BindingFlags.Instance)) {
			if (field.Name.StartsWith("Ground") || field.Name == "UseGroundEffect" || field.Name == "MoveCostOverride") {
				field.SetValue(shot, field.GetValue(template));
			}
		}

		// After the copy, the ground effect is forced on and its duration set to the given turns
		// (2 for the flame sentry).
		shot.UseGroundEffect = true;
		shot.GroundDuration = Expr.Use(turns.ToString());
		// The template's described status names the entry to replace; if it is null, no entry
		// matches.
		var describedStatus = template.GroundEffectDescriptionActionStatusRef;
		shot.GroundActionStatuses = (shot.GroundActionStatuses ?? System.Array.Empty<ActionStatusInfo>())
			.Select(s => s != null && describedStatus != null && s.name == describedStatus.name ? burn : s).ToArray();
		// If nothing was swapped, the list becomes the burn status alone, so the result always
		// contains burn.
		if (!shot.GroundActionStatuses.Contains(burn)) {
			shot.GroundActionStatuses = new[] { burn };
		}

		// The description reference and title now point at the flame status. The visual falls back
		// to the template's ground effect when the passed one is null, and the origin prefab is
		// cleared.
		shot.GroundEffectDescriptionActionStatusRef = burn;
		shot.GroundEffectTitleOverride = "Sentry Flames";
		shot.GroundEffect = visual ?? template.GroundEffect;
		shot.GroundEffectPrefabOnOrigin = null;
	}

	/// <summary>
	/// Calls the protected object.MemberwiseClone through reflection. The new trigger's fields
	/// still refer to the source's arrays and objects, so callers assign new arrays instead of
	/// editing elements.
	/// </summary>
	private static SkillTrigger CopyTrigger(SkillTrigger source) {
		return (SkillTrigger)typeof(object).GetMethod("MemberwiseClone",
			BindingFlags.Instance | BindingFlags.NonPublic).Invoke(source, null);
	}
}
