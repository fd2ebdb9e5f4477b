using System;
using System.Collections.Generic;
using UnityEngine;

namespace HelldiverTree;

/// <summary>
/// A vanilla icon in Super Earth's colours: a copy whose darks go navy and whose lights go gold, its own
/// texture and sprite, made once per icon.
/// </summary>
internal static class IconTint
{
    private static readonly Color Navy = new(0.05f, 0.08f, 0.15f), Gold = new(1f, 0.84f, 0.22f);
    private static readonly Dictionary<Sprite, Sprite> Tinted = new();
    private static readonly HashSet<Sprite> Made = new();

    internal static Sprite SuperEarth(Sprite icon)
    {
        // A tinted icon comes back as it is, so nothing is tinted twice.
        if (icon == null || Made.Contains(icon)) return icon;
        if (Tinted.TryGetValue(icon, out var done) && done != null) return done;
        try { done = Tint(icon); }
        catch (Exception e)
        {
            Plugin.ModLog.LogWarning($"Couldn't tint icon '{icon.name}', keeping it as it is: {e.Message}");
            return icon;
        }
        Tinted[icon] = done;
        Made.Add(done);
        return done;
    }

    private static Sprite Tint(Sprite icon)
    {
        var src = icon.texture;
        var r = icon.textureRect;
        int w = Mathf.Max(1, (int)r.width), h = Mathf.Max(1, (int)r.height);
        // Read back through a render texture, as the game's icons are not readable in place.
        var rt = RenderTexture.GetTemporary(src.width, src.height, 0);
        Graphics.Blit(src, rt);
        var was = RenderTexture.active;
        RenderTexture.active = rt;
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = src.name + " (Super Earth)", hideFlags = HideFlags.DontUnloadUnusedAsset };
        tex.ReadPixels(new Rect(r.x, r.y, w, h), 0, 0);
        RenderTexture.active = was;
        RenderTexture.ReleaseTemporary(rt);

        var px = tex.GetPixels();
        for (var i = 0; i < px.Length; i++)
        {
            // Each pixel's brightness picks its place from navy to gold; a quarter of its own colour stays.
            var c = px[i];
            var t = Color.Lerp(Navy, Gold, c.grayscale);
            px[i] = new Color(t.r * 0.75f + c.r * 0.25f, t.g * 0.75f + c.g * 0.25f, t.b * 0.75f + c.b * 0.25f, c.a);
        }
        tex.SetPixels(px);
        tex.Apply();
        var sprite = Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(icon.pivot.x / w, icon.pivot.y / h), icon.pixelsPerUnit);
        sprite.name = icon.name;
        sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return sprite;
    }
}

/// <summary>
/// The mod's own icon art: Sprites in Models/helldiver.bundle named after the skill's asset name. A skill
/// without art keeps its tinted vanilla icon.
/// </summary>
internal static class IconArt
{
    internal static Sprite Load(string assetName)
    {
        var bundle = string.IsNullOrEmpty(assetName) ? null : EruptorModel.Bundle();
        return bundle != null ? bundle.LoadAsset<Sprite>(assetName) : null;
    }

    /// <summary>Gives every tree skill, and the actions it grants, its art where there is some.</summary>
    internal static void Apply()
    {
        var given = 0;
        foreach (var skill in Registry.Skills)
        {
            var icon = skill != null ? Load(skill.name) : null;
            if (icon == null) continue;
            skill.Icon = icon;
            foreach (var action in skill.ActionsGranted ?? [])
                if (action != null) action.IconOverride = icon;
            given++;
        }
        Plugin.ModLog.LogInfo($"Icon art for {given} of {Registry.Skills.Count} Helldiver skills; the rest keep their tinted icons.");
    }
}
