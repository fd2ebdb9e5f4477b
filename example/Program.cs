// The start: does the host's part and no more. It loads the plugin the way the mod loader does, starts
// the stand-in game with its content and a battle, then takes the player's moves as typed lines and
// prints the log. The scene listing stands in for the screen.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Burst2Flame;
using ModNet;
using UnityEngine;

namespace Example
{
    internal static class Program
    {
        /// <summary>
        /// Printed by the help command. Command words are compared exactly and case-sensitively in
        /// Do, so the names here must match its case labels; quit is the one command checked in
        /// Main instead.
        /// </summary>
        private const string Help = @"Commands (names may be given in part; x y are hex coordinates):
  party                      who is in the battle, where, and how they stand
  select NAME                select a character (the game's CurrentlySelectedCharacter)
  actions                    the selected character's actions
  cast ACTION X Y            the selected character performs the action at the hex
  move NAME X Y              put a character on a hex
  hp NAME VALUE              set a character's health (below 1 and above 0: down, not dead)
  end                        end the turn (the enemies', and the sentries', turn comes and goes)
  wait SECONDS               let time pass
  presets                    the starter presets
  recruit NAME PRESET X Y    a new party member from a preset
  equip NAME ITEM | unequip NAME ITEM | helm NAME on|off | level NAME N
  portrait NAME icon|inventory   draw the character in a portrait rig
  tree                       open the skill tree screen
  tooltip SKILL              show a skill's tooltip
  analytics                  the game's analytics events so far
  scene [DEPTH]              what the scene holds
  sounds                     the sounds played so far
  online host|client|off     play online as the host, as a client, or single player
  ready on|off               whether ModNet knows every player's mods
  join NAME [VERSION|none]   another player joins, with the mod at a version, or without it
  receive X|Y                a Hellpod drop arriving from the host
  sent                       what ModNet has sent to the other players
  help | quit";

        /// <summary>
        /// The character that actions, cast, tooltip and analytics use. It is set to the first
        /// character in battle at start and changed only by select, and every assignment also sets
        /// the game's CurrentlySelectedCharacter so the two stay equal.
        /// </summary>
        private static Character _selected;

        /// <summary>
        /// Order matters here. The log listener, logger and config path are set before any plugin
        /// loads, so its startup output and config go there. ModNet and the local player are
        /// presented before Chainloader.Load runs the plugin.
        /// </summary>
        private static void Main(string[] args)
        {
            Console.WriteLine("Stand-in host: loading the plugin, then the game.");
            ManualLogSource.Listener = Console.WriteLine;
            GameLogic.Logger = line => Console.WriteLine("  " + line);
            BepInEx.Paths.ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "config");

            // The mod loader: the game's mod API is always there; ModNet unless asked not to be.
            Chainloader.Present("com.stolenrealm.modapi", "Stolen Realm Mod API", "1.0.0");
            // With --no-modnet, neither ModNet nor a local player entry is set up. Receive then
            // finds no other player and passes null as the sender.
            if (!args.Contains("--no-modnet"))
            {
                Chainloader.Present("com.belretec.modnet", "ModNet", "1.0.0");
                // Added first, so the Players[0] on the next line is this entry. Its mod list
                // claims the plugin's own version.
                ModNetApi.Players.Add(new PlayerInfo { Name = "You", IsMe = true });
                ModNetApi.Players[0].Mods["com.belretec.helldivertree"] = HelldiverTree.Plugin.PluginVersion;
                ModNetApi.Ready = true;
            }
            Chainloader.Load(typeof(HelldiverTree.Plugin));

            StandInGame.Start();
            var presets = StandInGame.Game.CharacterPresetFiles;
            var helldiver = presets.FirstOrDefault(p => p.PresetName == "Helldiver");
            // Team 0 is the party and team 1 the enemies, followed by x and y. Only Ada gets the
            // Helldiver preset. FirstOrDefault yields null if no preset has exactly that name.
            StandInGame.AddCharacter("Ada", 0, 0, 0, helldiver);
            StandInGame.AddCharacter("Bram", 0, 1, 0);
            StandInGame.AddCharacter("Grunt", 1, 3, 2);
            StandInGame.AddCharacter("Brute", 1, -2, 4);
            // Runs once after all characters are added; recruit repeats the same AddCharacter then
            // LoadParty pair.
            StandInGame.LoadParty();
            // First throws if nobody is in battle.
            _selected = StandInGame.Logic.CharactersInBattle.First();
            StandInGame.Logic.CurrentlySelectedCharacter = _selected;
            Engine.Step();
            Console.WriteLine("The battle is on. Type 'help' for the commands.");

            string line;
            // Reads until end of input, so a piped script stops after its last line. Lines
            // starting with # are skipped, and each command is echoed with a leading > so the log
            // shows what produced the output below it.
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                Console.WriteLine("> " + line);
                if (line == "quit") break;
                // RemoveEmptyEntries makes repeated spaces harmless. Any exception from a command
                // is printed and the loop goes on: a bad number, an unknown name, or an index
                // error from a missing argument.
                try { Do(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)); }
                catch (Exception e) { Console.WriteLine("  ! " + e.Message); }
            }
        }

        /// <summary>
        /// w[0] is the command word and the rest are read by position. A missing argument throws
        /// IndexOutOfRangeException, which Main reports.
        /// </summary>
        private static void Do(string[] w)
        {
            var logic = StandInGame.Logic;
            switch (w[0])
            {
                case "help": Console.WriteLine(Help); break;
                case "party":
                    // Cell?.Coordinates prints empty for a character off the board. Health uses
                    // one decimal, so a downed character at 0.5 shows 0.5 rather than rounding to
                    // 0 or 1.
                    foreach (var c in logic.CharactersInBattle)
                        Console.WriteLine($"  {c.CharacterName,-22} team {c.TeamIndex} on {c.Cell?.Coordinates}  HP {c["Health"]:0.#}/{c["MaxHealth"]:0}  mana {c["Mana"]:0}  AP {c["ActionPoints"]:0}" +
                            (c.IsDead ? "  dead" : "") + (c.Statuses.Count > 0 ? "  [" + string.Join(", ", c.Statuses.Select(s => s.Info.Name)) + "]" : ""));
                    break;
                case "select":
                    _selected = Find(w, 1);
                    logic.CurrentlySelectedCharacter = _selected;
                    Console.WriteLine($"  {_selected.CharacterName} selected.");
                    break;
                case "actions":
                    foreach (var a in _selected.KnownActions())
                        Console.WriteLine($"  {a.name}  (cost {a.Cost} AP, mana {a.GetManaCost(_selected)}, range {GameLogic.Range(a)})");
                    break;
                case "cast":
                {
                    // The action name is every word between the command and the last two, which
                    // form the hex. For example, "cast Big Hit 2 3" has length 5, so Take(2) gives
                    // "Big Hit" and the hex comes from w[3] and w[4].
                    var name = string.Join(" ", w.Skip(1).Take(w.Length - 3));
                    // An exact case-insensitive match wins over a substring match, so a short name
                    // is not shadowed by a longer one containing it. Among substring matches, the
                    // first known action is taken.
                    var action = _selected.KnownActions().FirstOrDefault(a => a.name.Equals(name, StringComparison.OrdinalIgnoreCase))
                        ?? _selected.KnownActions().FirstOrDefault(a => a.name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                        ?? throw new ArgumentException($"{_selected.CharacterName} doesn't know '{name}'.");
                    // A refusal comes back as false, not as an exception, so it is reported here.
                    var ok = _selected.PlayerMovement.ExecuteAction(action, Hex(w, w.Length - 2));
                    if (!ok) Console.WriteLine("  refused.");
                    break;
                }
                case "move": logic.Place(Find(w, 1), Hex(w, 2)); break;
                // InvariantCulture makes "0.5" parse the same under any system locale.
                case "hp": Find(w, 1).SetHealth(float.Parse(w[2], CultureInfo.InvariantCulture)); break;
                case "end":
                    // EndTurn runs twice with a three-second Wait between. The first ends this
                    // side's turn, the wait lets the other side's turn play out, and the second
                    // ends it, so the printed turn is the player's again.
                    logic.EndTurn();
                    StandInGame.Wait(3f);
                    logic.EndTurn();
                    Console.WriteLine($"  Turn {logic.Turn}: your move.");
                    break;
                case "wait": StandInGame.Wait(float.Parse(w[1], CultureInfo.InvariantCulture)); break;
                case "presets":
                    foreach (var p in StandInGame.Game.CharacterPresetFiles)
                        Console.WriteLine($"  {p.PresetName} (Tier {p.Tier}): {p.MainHand?.name}; skills {string.Join(", ", p.StartingSkills.Select(s => s?.SkillName))}" +
                            $"; perks {string.Join(", ", p.SpecialPresetInfo.Select(s => s.Title))}");
                    break;
                case "recruit":
                {
                    // The preset is matched by case-insensitive prefix, and First throws if none
                    // matches. The recruit joins team 0 at x y.
                    var preset = StandInGame.Game.CharacterPresetFiles.First(p => p.PresetName.StartsWith(w[2], StringComparison.OrdinalIgnoreCase));
                    StandInGame.AddCharacter(w[1], 0, int.Parse(w[3]), int.Parse(w[4]), preset);
                    StandInGame.LoadParty();
                    break;
                }
                // Find runs twice, once to equip and once to print. Both calls resolve the same
                // prefix to the same character.
                case "equip": Find(w, 1).Equip(Item(w, 2)); Gear(Find(w, 1)); break;
                case "unequip": Find(w, 1).Unequip(Item(w, 2)); Gear(Find(w, 1)); break;
                // Only "off" hides the helm; any other word shows it.
                case "helm": Find(w, 1).SetHelmHidden(w[2] == "off"); break;
                case "level": Find(w, 1).SetLevel(int.Parse(w[2])); Gear(Find(w, 1)); break;
                case "portrait":
                    // "inventory" picks the kneeled mannequin rig and any other word the portrait
                    // rig. The rig printed next is chosen by the same test, so it is the one just
                    // synced.
                    StandInGame.IconMaker.SyncCharacter(Find(w, 1), w[2] == "inventory" ? ModelType.Mannequin_kneeled : ModelType.Portrait);
                    Print((w[2] == "inventory" ? StandInGame.IconMaker.characterPortraitModelForInventory : StandInGame.IconMaker.characterPortraitModelForIcons).transform, 0, 3);
                    break;
                case "tree":
                {
                    var tree = StandInGame.SkillTree;
                    tree.Initialize();
                    foreach (var tab in tree.TabHolder.GetComponentsInChildren<SkillTreeTab>(true))
                        Console.WriteLine($"  tab '{tab.name}': {tab.GetComponentInChildren<UnityEngine.UI.Text>(true)?.text}");
                    foreach (var pair in tree.Items)
                        Console.WriteLine($"  {pair.Key}: {pair.Value.Count} skills" + (pair.Value.Count > 0 ? " - " + string.Join(", ", pair.Value.Take(40).Select(i => i.Skill.SkillName)) : ""));
                    Console.WriteLine($"  editor list: {tree.EditorSkills.Count} skills");
                    break;
                }
                case "tooltip":
                {
                    var name = string.Join(" ", w.Skip(1));
                    var skill = StandInGame.Game.Skills.First(s => s.SkillName.StartsWith(name, StringComparison.OrdinalIgnoreCase));
                    StandInGame.Tooltip.ShowSkillTooltip(skill, _selected, false, true, false);
                    Console.WriteLine($"  {StandInGame.Tooltip.Title.text} | {StandInGame.Tooltip.Subtitle.text}\n  {StandInGame.Tooltip.FooterText.text}");
                    break;
                }
                case "analytics":
                    // The creation event gets the character's skills plus every game skill whose
                    // Guid is a key in SavedMap. One add event per skill follows. Every event
                    // recorded so far is then printed, not only these.
                    GameAnalyticsInitializer.TriggerCreationSkillAddEvent(_selected.Skills.Concat(StandInGame.Game.Skills.Where(s => _selected.SavedMap.ContainsKey(s.Guid))).ToList());
                    foreach (var s in _selected.Skills) GameAnalyticsInitializer.TriggerSkillAddEvent(s);
                    foreach (var e in GameAnalyticsInitializer.Sent) Console.WriteLine("  " + e);
                    break;
                case "scene":
                    // Only active roots with no hide flags are listed, and roots named "Hex ..."
                    // are left out to keep board cells away. Depth defaults to 1, which prints
                    // just the roots and their child counts.
                    foreach (var root in Engine.Roots().Where(r => r.activeInHierarchy && r.hideFlags == HideFlags.None && !r.name.StartsWith("Hex ")))
                        Print(root.transform, 0, w.Length > 1 ? int.Parse(w[1]) : 1);
                    break;
                case "sounds":
                    foreach (var s in AudioSource.Played) Console.WriteLine($"  {s.at:F2}s {s.clip} (volume {s.volume:F2})");
                    break;
                case "online":
                    NetworkingManager.Instance.IsPlayingAsSinglePlayer = w[1] == "off";
                    // IsServer is true for any word but "client", so "off" also leaves it true
                    // alongside single player.
                    NetworkingManager.Instance.IsServer = w[1] != "client";
                    Console.WriteLine(w[1] == "off" ? "  Single player." : $"  Online, as the {w[1]}.");
                    break;
                case "ready": ModNetApi.Ready = w[1] == "on"; break;
                case "join":
                {
                    var p = new PlayerInfo { Name = w[1] };
                    // With no version word the plugin's own version is used, "none" leaves the mod
                    // out, and any other word is stored as the version exactly as typed.
                    if (w.Length < 3 || w[2] != "none") p.Mods["com.belretec.helldivertree"] = w.Length > 2 ? w[2] : HelldiverTree.Plugin.PluginVersion;
                    ModNetApi.Players.Add(p);
                    Console.WriteLine($"  {p.Name} joins" + (p.Mods.Count > 0 ? $" with Helldiver Tree {p.Mods["com.belretec.helldivertree"]}." : " without the mod."));
                    break;
                }
                // The sender is the first player not marked IsMe; with nobody else joined, it is
                // null.
                case "receive": ModNetApi.Receive("hd-hellpod", w[1], ModNetApi.Players.FirstOrDefault(p => !p.IsMe)); break;
                case "sent":
                    foreach (var m in ModNetApi.Sent) Console.WriteLine($"  {m.Channel}: {m.Payload}");
                    break;
                default: Console.WriteLine("  Unknown command; type 'help'."); break;
            }
        }

        /// <summary>
        /// Depth-first listing of name, non-Transform components, inactive mark and world position.
        /// At depth max-1 it stops and prints only the child count. With max 3, the node, its
        /// children and its grandchildren print; with max 1, only the node.
        /// </summary>
        private static void Print(Transform t, int depth, int max)
        {
            var parts = string.Join(", ", t.GetComponents<Component>().Where(c => !(c is Transform)).Select(c => c.GetType().Name));
            // activeSelf is used, so "(inactive)" marks only objects switched off themselves, not
            // those under an inactive parent.
            Console.WriteLine($"  {new string(' ', depth * 2)}{t.name}{(parts.Length > 0 ? " [" + parts + "]" : "")}{(t.gameObject.activeSelf ? "" : " (inactive)")} at {t.position}");
            if (depth + 1 >= max) { if (t.childCount > 0) Console.WriteLine($"  {new string(' ', depth * 2 + 2)}... {t.childCount} children"); return; }
            foreach (Transform child in t) Print(child, depth + 1, max);
        }

        /// <summary>The character's equipped items as the inventory shows them: level and icon.</summary>
        private static void Gear(Character c)
        {
            // A missing icon sprite or texture prints an empty name rather than throwing.
            foreach (var i in c.EquippedItems)
                Console.WriteLine($"  {c.CharacterName} (level {c.Level}) wears {i.ItemInfo.name}: level {i.EffectiveLevel}, icon '{IconSettings.GetItemIcon(i.ItemInfo).icon?.texture?.name}'");
        }

        /// <summary>
        /// Case-insensitive prefix match, taking the first hit in CharactersInBattle order. For
        /// example, "Br" matches both Bram and Brute, and whichever comes first is used.
        /// </summary>
        private static Character Find(string[] w, int i) =>
            StandInGame.Logic.CharactersInBattle.FirstOrDefault(c => c.CharacterName.StartsWith(w[i], StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException($"Nobody called '{w[i]}'.");

        /// <summary>
        /// w[i] and w[i+1] are read as x and y. A null from StandInGame.Hex becomes an
        /// ArgumentException naming the hex.
        /// </summary>
        private static HexCell Hex(string[] w, int i) =>
            StandInGame.Hex(int.Parse(w[i]), int.Parse(w[i + 1])) ?? throw new ArgumentException($"No hex {w[i]},{w[i + 1]}.");

        private static ItemInfo Item(string[] w, int i)
        {
            // Every word from i on forms the name, so item names with spaces work. The first item
            // in Game.Items with that prefix wins.
            var name = string.Join(" ", w.Skip(i));
            return StandInGame.Game.Items.FirstOrDefault(t => t.name.StartsWith(name, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException($"No item '{name}'.");
        }
    }
}
