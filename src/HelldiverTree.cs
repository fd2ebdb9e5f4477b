using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using Burst2Flame;
using Burst2Flame.Observable;
using HarmonyLib;
using ModNet;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace HelldiverTree
{
    // B-01 Tactical Armor: Super Earth issue, not loot. No shop sells it, and its level keeps
    // pace with its wearer's (1..30), whatever level that is. Flame reads a second time now:
    // 20% Fire Resistance. Its look is an under-suit taken from other body armours, dyed.
    internal static class HelldiverArmor
    {
        internal const string Name = "B-01 Tactical Armor";
        internal const int MaxLevel = 30;

        // The body item the armour is cloned from.
        private const string TypeTemplate = "Primitive Rags";

        // Only materials with the Synty custom character shader are dyed.
        private const string SyntyShader = "SyntyStudios/CustomCharacter";

        // Each part of the under-suit is taken from a body armour of its own. A part with
        // nowhere to go (a game update's renames) is left bare, never the whole suit.
        private static readonly (string Template, string[] Parts)[] UnderSuit =
        {
            ("Shadowstalker Body Armor", new[] { "Chr_Torso_", "Chr_ArmUpper", "Chr_ArmLower", "Chr_Hand" }),
            ("Leather Armor", new[] { "Chr_Hips_", "Chr_LegLeft_", "Chr_LegRight_" }),
        };

        // The shader's colours are dyed per property, so all costumes agree whichever one is
        // equipped: this suit goes for fatigue, not the path's grey.
        private static readonly (string Property, Color Colour)[] Fatigues =
        {
            ("_Color_Primary", new Color(0.13f, 0.14f, 0.15f)),       // base: charcoal
            ("_Color_Secondary", new Color(0.22f, 0.23f, 0.25f)),     // edge/trim: graphite
            ("_Color_Leather_Primary", new Color(0.08f, 0.08f, 0.09f)),
            ("_Color_Leather_Secondary", new Color(0.20f, 0.20f, 0.22f)),
            ("_Color_Metal_Primary", new Color(0.38f, 0.40f, 0.43f)),
            ("_Color_Metal_Secondary", new Color(0.30f, 0.31f, 0.33f)),
            ("_Color_Metal_Dark", new Color(0.11f, 0.11f, 0.13f)),    // iron, not bronze
        };

        // The item's fixed GUID, so it is found by the same key on every machine.
        internal static readonly Guid ItemGuid = new Guid("e7a1d3c5-36f0-4b8e-9c21-5d0e7f3a8b63");

        internal static ItemInfo Info { get; private set; }

        private static bool _failed;

        private static readonly AccessTools.FieldRef<Game, Dictionary<Guid, ItemInfo>> ItemsDict =
            AccessTools.FieldRefAccess<Game, Dictionary<Guid, ItemInfo>>("_Items_Dict");

        // Each item's level as of its last effect refresh, so the effects are only rebuilt
        // when that level changed.
        private static readonly ConditionalWeakTable<Item, StrongBox<int>> RefreshedAt = new ConditionalWeakTable<Item, StrongBox<int>>();

        internal static bool Is(ItemInfo info) => info != null && ReferenceEquals(info, Info);

        internal static void EnsureRegistered(Game game)
        {
            // An empty item list means the game's items are not loaded yet; returning leaves
            // _failed unset so a later call can still build the armour.
            if (_failed || game == null || game.Items == null || game.Items.Count == 0)
                return;
            if (Info == null)
            {
                try { Info = Build(game.Items); }
                catch (Exception e) { Plugin.ModLog.LogError($"Couldn't build the {Name}: {e}"); }
                // A null result, whether from a throw or a missing template, sets _failed so later
                // calls return at once instead of retrying and logging the same error.
                if (Info == null) { _failed = true; return; }
            }
            // The item list can be swapped or reset between calls while Info is kept, so
            // membership is checked every time and the same instance is added again only when it
            // is absent.
            if (!game.Items.Contains(Info))
            {
                game.Items.Add(Info);
                Plugin.ModLog.LogInfo($"Registered the {Name} as item #{game.Items.Count - 1}.");
            }
            // The GUID -> item dictionary, so the item is also found by its GUID.
            var dict = ItemsDict(game);
            // Setting by key rather than adding overwrites any earlier entry under the same GUID,
            // so calling this again is harmless.
            if (dict != null) dict[ItemGuid] = Info;
        }

        private static ItemInfo Build(List<ItemInfo> items)
        {
            // The armour itself is left out so a rebuild never uses its own clone as a template or
            // under-suit source.
            var bodies = items.Where(i => i != null && i.ItemType == ItemType.Body && !ReferenceEquals(i, Info)).ToList();
            var template = bodies.FirstOrDefault(i => i.name == TypeTemplate);
            if (template == null)
            {
                Plugin.ModLog.LogError($"No '{TypeTemplate}' (game update?): the {Name} isn't built.");
                return null;
            }
            // Instantiate copies the template asset, so the fields set below change only the clone
            // and leave the original item as it was.
            var info = UnityEngine.Object.Instantiate(template);
            info.name = Name;
            info.hideFlags = HideFlags.DontUnloadUnusedAsset;
            info.Guid = ItemGuid;
            info.OptionalDescription = "Super Earth issue, not loot: it keeps pace with its Helldiver, its level always theirs " +
                $"(up to {MaxLevel}). Inflammable: +20% Fire Resistance.";

            // never sold by any shopkeeper
            info.AllowInAllShops = false;
            info.AllowedShops = Array.Empty<Shopkeeper>();
            info.RemoveFromUnassignedPool = true;
            info.ItemSourcingInfo = new List<TerrainAndTime>();
            info.Rarity = ItemQuality.Divine;
            info.ArmorRatio = 3f;
            info.MagicArmorRatio = 3f;
            info.Might = 1f;
            info.Dexterity = 0f;
            info.Intelligence = 0f;
            info.Vitality = 2f;
            info.Reflex = 0f;
            info.SkillTriggers = new List<SkillTrigger>();
            info.AttributeEffects = new List<CharacterEffectInfo> { Factory.Effect("ResistFire", CharacterEffectMethod.SetToValue, "20", true) };
            // One scaling flag per attribute effect, kept in step with AttributeEffects; false
            // keeps Fire Resistance at 20 at every level.
            info.AttributeEffectsScaling = new List<bool> { false };

            // The under-suit part by part, each material a dyed copy: the parts keep their own
            // textures, only the colour properties change.
            int dyed = 0;
            info.ArmorVisuals = new List<ArmorVisual>();
            var suits = new List<string>();
            foreach (var (sourceName, parts) in UnderSuit)
            {
                var from = bodies.FirstOrDefault(i => i.name == sourceName);
                // Visuals are matched by name prefix, ordinal and case-sensitive, so a part whose
                // name no longer starts with a listed prefix is dropped silently rather than
                // failing the build.
                var under = from?.ArmorVisuals?.Where(v => v?.VisualName != null && parts.Any(p => v.VisualName.StartsWith(p, StringComparison.Ordinal))).ToList();
                if (under == null || under.Count == 0)
                {
                    Plugin.ModLog.LogWarning($"{Name}: no '{sourceName}' parts (game update?): that part of the under-suit is bare.");
                    continue;
                }
                // New ArmorVisual objects with their own material arrays, so dyeing never reaches
                // the source armours' visuals.
                info.ArmorVisuals.AddRange(under.Select(v => new ArmorVisual
                {
                    VisualName = v.VisualName,
                    Materials = v.Materials?.Select(m => Dyed(m, ref dyed)).ToArray(),
                }));
                suits.Add($"{sourceName} ({under.Count})");
            }
            Plugin.ModLog.LogInfo($"{Name}: {info.Rarity}, armor {info.ArmorRatio}/{info.MagicArmorRatio}, M{info.Might} V{info.Vitality}, " +
                $"levels with its wearer; under-suit of {string.Join(" + ", suits)}, {dyed} material(s) dyed.");
            return info;
        }

        // A copy of a Synty custom character material with the Fatigues colours over its own;
        // any material with another shader passes through.
        private static Material Dyed(Material source, ref int dyed)
        {
            if (source == null || source.shader == null || source.shader.name != SyntyShader)
                return source;
            // The copy is dyed, never the shared source material, which other items still use.
            var copy = new Material(source) { name = source.name + " (Helldiver)", hideFlags = HideFlags.DontUnloadUnusedAsset };
            // Properties the material lacks are skipped, so a shader revision missing one colour
            // still dyes the rest.
            foreach (var (property, colour) in Fatigues)
                if (copy.HasProperty(property))
                    copy.SetColor(property, colour);
            // Counts dyed materials for the build log only; materials that pass through are not
            // counted.
            dyed++;
            return copy;
        }

        internal static void RefreshIfLevelChanged(Character character)
        {
            if (character == null || !character.IsLoaded || character.Items == null)
                return;
            // A snapshot, so refreshing effects while looping cannot break the enumeration if the
            // item collection changes.
            var items = character.Items.ToList();
            foreach (var item in items)
            {
                if (item == null || !Is(item.ItemInfo)) continue;
                int level = item.EffectiveLevel;
                // Only owned characters get the stored itemLevel written; for others the level is
                // still read through the patched getter.
                if (character.Owned && item.itemLevel != level) item.itemLevel = level;
                if (character.EquippedItems != null && character.EquippedItems.Contains(item))
                {
                    // GetOrCreateValue starts at 0, which no clamped level (1..30) equals, so the
                    // first pass for an equipped item always refreshes.
                    var at = RefreshedAt.GetOrCreateValue(item);
                    // Effects are rebuilt only when the level moved, so level-ups past 30 cost
                    // nothing.
                    if (at.Value != level) { at.Value = level; item.RefreshCharacterEffects(); }
                }
            }
        }
    }

    // The armour's effective level is its owner's level, clamped to 1..30.
    [HarmonyPatch(typeof(Item), "EffectiveLevel", MethodType.Getter)]
    internal static class Item_EffectiveLevel_Patch
    {
        private static void Postfix(Item __instance, ref int __result)
        {
            if (!HelldiverArmor.Is(__instance.ItemInfo)) return;
            var wearer = __instance.Owner;
            // Example: a level 42 wearer gives 30 and a level 0 wearer gives 1. With no owner, the
            // item's own level is left unchanged.
            if (wearer != null) __result = Mathf.Clamp(wearer.Level, 1, HelldiverArmor.MaxLevel);
        }
    }

    // A level-up updates the armour's level and, when it is equipped, its character effects.
    [HarmonyPatch(typeof(Character), "ExperienceLevelDidSet")]
    internal static class Character_ExperienceLevel_Patch
    {
        private static void Postfix(Character __instance)
        {
            // An exception here would escape into the game's level-up code, so it is logged and
            // absorbed.
            try { HelldiverArmor.RefreshIfLevelChanged(__instance); }
            catch (Exception e) { Plugin.ModLog.LogError($"{HelldiverArmor.Name}: level-up refresh failed: {e}"); }
        }
    }

    // The Helldiver's Hellpod: when a redeploy action is performed, the caster and the characters
    // on the targeted hexes that are alive but below 1 health are dropped back in by a Hellpod.
    // The host decides, and tells the other players the hex of each drop.
    internal static class Hellpod
    {
        // The redeploy actions; only these trigger a Hellpod drop.
        internal static readonly HashSet<ActionInfo> Redeploys = new HashSet<ActionInfo>();

        private const string Channel = "hd-hellpod";

        // Whether the host passes its drops on over the network.
        private static bool _sync;

        internal static void Init()
        {
            _sync = true;
            Bridge.Hook();
        }

        internal static void OnPerform(Character caster, ActionInfo action, StructList<HexCell> targeted)
        {
            // Only the host chooses who drops; clients act only on what Received gets.
            if (action == null || !Redeploys.Contains(action) || !IsHost) return;
            var who = new List<Character>();
            for (int i = 0; i < targeted.Count; i++)
            {
                var cell = targeted[i];
                if (cell != null && cell.Player != null) who.Add(cell.Player);
            }
            // The caster is added after the targets; Distinct then removes them if they also stood
            // on a targeted hex.
            who.Add(caster);
            // Only characters alive but below 1 health drop; dead ones and anyone at 1 health or
            // more are passed over.
            foreach (var c in who.Distinct().Where(c => c != null && !c.IsDead && c["Health"] < 1f))
            {
                Play(c);
                var cell = c.Cell;
                // Only the hex is sent, so the receiver finds the character by position; that
                // works only if the same living character is on that hex on both machines.
                if (_sync && cell != null) Bridge.Send($"{cell.Coordinates.X}|{cell.Coordinates.Y}");
            }
        }

        // Drops a sentry in by Hellpod, unless a drop is already under way.
        internal static void DropSentry(Character sentry)
        {
            var movement = sentry?.PlayerMovement;
            // One HellpodDrop per movement object; a second drop while one is under way is
            // ignored.
            if (movement == null || movement.GetComponent<HellpodDrop>() != null) return;
            movement.gameObject.AddComponent<HellpodDrop>().Begin(sentry, false);
        }

        // Single player, or the server when playing online.
        private static bool IsHost
        {
            get
            {
                var m = NetworkingManager.Instance;
                // With no networking manager, play counts as local, so the host path runs.
                return m == null || m.IsPlayingAsSinglePlayer || m.IsServer;
            }
        }

        private static void Play(Character c)
        {
            var movement = c.PlayerMovement;
            if (movement == null) return;
            if (movement.GetComponent<HellpodDrop>() != null) return;    // already in the air
            // The true flag marks a redeploy and the false flag in DropSentry a sentry drop; what
            // HellpodDrop does with each is up to Begin.
            movement.gameObject.AddComponent<HellpodDrop>().Begin(c, true);
            Plugin.ModLog.LogInfo($"Hellpod: redeploying {c.CharacterName}.");
        }

        private static void Received(string payload)
        {
            var parts = payload.Split('|');
            // Payloads not of the form x|y with two integers are dropped without logging.
            if (parts.Length != 2
                || !int.TryParse(parts[0], out int x)
                || !int.TryParse(parts[1], out int y)) return;
            // Any break in the chain to the battle roster gives null, which is logged as nobody
            // found rather than throwing.
            var who = NetworkingManager.Instance?.NetworkManager?.Root?.CharactersInBattle?
                .FirstOrDefault(ch => ch != null && !ch.IsDead && ch.Cell != null && ch.Cell.Coordinates.X == x && ch.Cell.Coordinates.Y == y);
            // Play's own check means a drop that already started on this machine is not started a
            // second time.
            if (who != null) { Play(who); return; }
            Plugin.ModLog.LogWarning($"Hellpod: nobody on hex {x},{y} to redeploy.");
        }

        private static class Bridge
        {
            internal static void Hook() => ModNet.ModNetApi.Register(Channel, m => Received(m.Payload));
            internal static void Send(string payload) => ModNetApi.Send(Channel, payload, null);
        }
    }
}
