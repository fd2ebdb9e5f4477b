// Stand-in for the game's start-up: the scene a battle is played in (the game's managers, the hex
// board, the skill tree screen, the icon maker), its content loaded into Game, and a party on the
// board against a few enemies. Not part of the game's API: it is the hook the stand-in host drives.
using System;
using System.Collections.Generic;
using System.Linq;
using Burst2Flame;
using UnityEngine;

public static class StandInGame
{
    public const int BoardRadius = 10;

    public static GameLogic Logic => GameLogic.Instance;
    public static Game Game => global::Game.Instance;
    public static SkillTreeManager SkillTree { get; private set; }
    public static Tooltip Tooltip { get; private set; }
    public static CharacterIconMaker IconMaker { get; private set; }
    public static GameObject Managers { get; private set; }

    /// <summary>Starts the game: its managers, content and the board. Call once per process.</summary>
    public static void Start()
    {
        if (Managers != null) return;
        Managers = new GameObject("Game");
        Managers.SetActive(false);
        Managers.AddComponent<Game>();
        Managers.AddComponent<GameLogic>();
        Managers.AddComponent<VisualEffectManager>();
        Managers.AddComponent<HexCellManager>();
        Managers.AddComponent<CameraController>();
        Managers.AddComponent<GUIManager>();
        Managers.AddComponent<NetworkingManager>();
        Managers.AddComponent<GlobalSettingsManager>();
        Managers.AddComponent<NotificationManager>();
        Managers.AddComponent<SoundManager>().sfxMixerGroup = new UnityEngine.Audio.AudioMixerGroup { name = "SFX" };
        Managers.SetActive(true);
        NetworkingManager.Instance.NetworkManager.Root = GameLogic.Instance;

        var camera = new GameObject("Main Camera") { tag = "MainCamera" };
        camera.AddComponent<Camera>();
        camera.transform.position = new Vector3(0f, 14f, -12f);
        camera.transform.LookAt(Vector3.zero);

        GameContent.Load(global::Game.Instance, GlobalSettingsManager.instance.miscSettings);
        HexCellManager.instance.Build(BoardRadius);
        SkillTree = GameContent.SkillTreeScreen();
        Tooltip = GameContent.TooltipPanel();
        IconMaker = GameContent.IconMaker();
    }

    /// <summary>A new character of the party (team 0) or an enemy (team 1), on the hex.</summary>
    public static Character AddCharacter(string name, int team, int x, int y, CharacterPresetFile preset = null)
    {
        var c = new Character { CharacterName = name, TeamIndex = team, IsAI = team != 0, CharacterInfo = GameContent.Hero };
        c["MaxHealth"] = c["Health"] = 100f;
        c["MaxMana"] = c["Mana"] = 50f;
        c["MaxActionPoints"] = c["ActionPoints"] = 4f;
        c["AbilityPower"] = 10f;
        if (preset != null)
        {
            c.CharacterPresetFileGuid = preset.Guid.ToString();
            c.Skills.AddRange(preset.StartingSkills.Where(s => s != null));
            if (preset.MainHand != null) c.Equip(preset.MainHand);
            if (preset.Armor != null) c.Equip(preset.Armor);
        }
        if (team == 0) Logic.AddToParty(c);
        Logic.Spawn(c, HexCellManager.instance.cells.Get(x, y));
        return c;
    }

    /// <summary>Clears the board for a new battle: nobody on it, no ground effects, turn 0, every effect gone.</summary>
    public static void NewBattle()
    {
        foreach (var g in Logic.GroundEffects.ToList()) Logic.RemoveGroundEffect(g);
        foreach (var c in Logic.CharactersInBattle.ToList())
        {
            if (c.Cell != null && c.Cell.Player == c) c.Cell.Player = null;
            if (c.PlayerMovement != null) UnityEngine.Object.Destroy(c.PlayerMovement.gameObject);
        }
        Logic.CharactersInBattle.Clear();
        Logic.MyCharacters.Clear();
        Logic.CurrentTeam = 0;
        Logic.Turn = 0;
        Engine.Run(10f);
    }

    /// <summary>The party is loaded into the battle (the game's LoadCharacters).</summary>
    public static void LoadParty() => Logic.LoadCharacters();

    /// <summary>Frames until the seconds have passed.</summary>
    public static void Wait(float seconds) => Engine.Run(seconds);

    public static HexCell Hex(int x, int y) => HexCellManager.instance.cells.Get(x, y);
}
