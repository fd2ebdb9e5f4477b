using System;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace HelldiverTree;

// ────────────────────────────────────────────────────────────────────────
//  The R-36 Eruptor's look.
//  A clone of the template gun's prefab with its own renderers and colliders
//  taken off, the bundle's model (Models/helldiver.bundle) put in their
//  place, turned so that its muzzle points where the template's did, and the
//  template's WeaponEffectSpawn moved onto our muzzle.
// ────────────────────────────────────────────────────────────────────────
static class EruptorModel
{
    private const string BundleFile = "helldiver.bundle";
    private const  string ModelName  = "Eruptor";

    // the muzzle in the bundle model's own space
    internal static readonly UnityEngine.Vector3 Muzzle = new(0f, 0.085f, 0.7f);

    private static AssetBundle? _bundle;
    private static bool _bundleTried, _tried;
    private static UnityEngine.GameObject? _prefab;

    internal static UnityEngine.GameObject? Prefab()
    {
        // Built at most once per run: after a failed attempt _tried stays set, so the getter keeps
        // handing back null and the template's own prefab is used rather than retrying every call.
        if (_prefab != null || _tried) return _prefab;
        _tried = true;
        // Build returning null leaves _prefab as it was, which here is still null.
        try { _prefab = Build() ?? _prefab; }
        catch (Exception e) { Plugin.ModLog.LogError($"{Eruptor.Name}: building its model failed, using the template's: {e}"); }
        return _prefab;
    }

    /// <summary>
    /// Builds the gun's prefab on a clone of the template's, or null without a template or a model.
    /// </summary>
    private static UnityEngine.GameObject? Build()
    {
        var template = Eruptor.Template;
        if (template == null) return null;

        var bundleModel = LoadModel();
        if (bundleModel == null) return null;

        var holder = new UnityEngine.GameObject("HD_Eruptor.PrefabHolder");
        // The holder stays inactive so the clone's components don't wake up; DontDestroyOnLoad and
        // HideAndDontSave keep the prefab alive across scene loads and out of the hierarchy.
        holder.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(holder);
        holder.hideFlags = HideFlags.HideAndDontSave;

        var model = UnityEngine.Object.Instantiate(template.ItemPrefab, holder.transform, false);
        model.name = Eruptor.Name;

        // strip the template's look, keeping the layer its renderers were on
        int layer = model.layer;
        // The layer kept is that of the last mesh renderer found, so the bundle model is drawn on
        // the same layer as the template's look.
        foreach (var renderer in model.GetComponentsInChildren<Renderer>(true))
            if (renderer is MeshRenderer or SkinnedMeshRenderer)
            {
                layer = renderer.gameObject.layer;
                var mesh = renderer.GetComponent<MeshFilter>();
                // DestroyImmediate rather than Destroy, because the prefab is handed out in this
                // same frame and a deferred destroy would still show the template's mesh.
                UnityEngine.Object.DestroyImmediate(renderer);
                if (mesh != null) UnityEngine.Object.DestroyImmediate(mesh);
            }
        foreach (var col in model.GetComponentsInChildren<Collider>(true))
            UnityEngine.Object.DestroyImmediate(col);

        var ejector = model.GetComponentInChildren<WeaponEffectSpawn>(true);
        // The template's muzzle direction in the clone's space; without a WeaponEffectSpawn our
        // own muzzle is used, which makes the rotation below the identity.
        var templateMuzzle = ejector != null ? model.transform.InverseTransformPoint(ejector.transform.position) : Muzzle;

        // turn our model so that its muzzle lies in the direction of the template's
        var ourModel = UnityEngine.Object.Instantiate(bundleModel, model.transform, false);
        ourModel.name = "HD_Eruptor.Model";
        ourModel.transform.localPosition = UnityEngine.Vector3.zero;
        // Rotating by the inverse of our muzzle's direction and then by the template's maps Muzzle
        // onto the template's line of fire, so shots leave from the barrel of the new model.
        ourModel.transform.localRotation =
            UnityEngine.Quaternion.LookRotation(templateMuzzle.normalized, UnityEngine.Vector3.up) *
            UnityEngine.Quaternion.Inverse(UnityEngine.Quaternion.LookRotation(Muzzle.normalized, UnityEngine.Vector3.up));
        foreach (var col in ourModel.GetComponentsInChildren<Collider>(true))
            UnityEngine.Object.DestroyImmediate(col);
        foreach (var t in ourModel.GetComponentsInChildren<Transform>(true))
            t.gameObject.layer = layer;

        // Moves the effect spawn to our muzzle so muzzle effects appear at the new barrel tip.
        if (ejector != null)
            ejector.transform.position = ourModel.transform.TransformPoint(Muzzle);

        Plugin.ModLog.LogInfo($"{Eruptor.Name}: model on '{template.name}' (its muzzle at {templateMuzzle}, ours at " +
                              $"{model.transform.InverseTransformPoint(ourModel.transform.TransformPoint(Muzzle))}).");
        return model;
    }

    /// <summary>
    /// The mod's asset bundle from Models next to the assembly, loaded once; null if it can't be loaded.
    /// </summary>
    internal static AssetBundle? Bundle()
    {
        // _bundleTried stops a missing or broken bundle from being looked up on disk again.
        if (_bundle == null && !_bundleTried)
        {
            _bundleTried = true;
            var path = Path.Combine(Path.GetDirectoryName(typeof(EruptorModel).Assembly.Location)!, "Models", BundleFile);
            _bundle = File.Exists(path) ? AssetBundle.LoadFromFile(path) : null;
            if (_bundle == null)
                Plugin.ModLog.LogWarning($"Couldn't load {path}: the Helldiver's gun and armor use vanilla looks.");
        }
        return _bundle;
    }

    /// <summary>
    /// The gun's model from the bundle, or null.
    /// </summary>
    private static UnityEngine.GameObject? LoadModel()
    {
        if (Bundle() == null) return null;
        var model = _bundle!.LoadAsset<UnityEngine.GameObject>(ModelName);
        if (model == null) Plugin.ModLog.LogWarning("No 'Eruptor' in helldiver.bundle: the R-36 Eruptor uses the template's model.");
        return model;
    }
}

/// <summary>
/// ItemInfo.ItemPrefab: the R-36 Eruptor answers with its own model, when there is one.
/// </summary>
[HarmonyPatch(typeof(ItemInfo), nameof(ItemInfo.ItemPrefab), MethodType.Getter)]
static class Eruptor_ItemPrefab_Patch
{
    private static bool Prefix(ItemInfo __instance, ref UnityEngine.GameObject? __result)
    {
        // Any other item falls through to the original getter, as does the Eruptor when its model
        // couldn't be built.
        if (__instance == null || __instance != Eruptor.Info) return true;
        var prefab = EruptorModel.Prefab();
        if (prefab == null) return true;
        __result = prefab;
        return false;
    }
}
