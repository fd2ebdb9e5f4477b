using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Burst2Flame.Observable;
using HarmonyLib;
using StolenRealmModAPI;
using UnityEngine;

namespace HelldiverTree
{
    internal static class ArmorModel
    {
        /// <summary>
        /// Asset name looked up in the bundle; a missing asset is only logged and the armour shows
        /// without plates.
        /// </summary>
        private const string ModelName = "B01Armor";

        /// <summary>Name prefix of the plate copies put on a character.</summary>
        internal const string PartPrefix = "HD_B01_";

        /// <summary>The child of the rig that holds the body's skinned meshes.</summary>
        private const string BodyRootName = "Modular_Characters";

        private const string HelmetBone = "Head";
        private const string EyebrowsSuffix = "_Eyebrows";

        private static GameObject _model;
        private static bool _tried;
        private static bool _logged;

        private static GameObject Model()
        {
            // Loads at most once: after a failed attempt _tried stays set, so a missing bundle or
            // asset is not searched for on every dress.
            if (_model != null || _tried) return _model;
            _tried = true;
            var bundle = EruptorModel.Bundle();
            _model = bundle != null ? bundle.LoadAsset<GameObject>(ModelName) : null;
            if (bundle != null && _model == null)
            {
                Plugin.ModLog.LogWarning("No 'B01Armor' in " + bundle.name + ": the B-01 Tactical Armor shows its under-suit only.");
            }
            return _model;
        }

        /// <summary>
        /// The armour a character is currently shown wearing, if any.
        /// </summary>
        internal static ItemInfo ShownArmor(Character character)
        {
            var equipped = character?.EquippedItems;
            if (equipped == null) return null;
            var armour = equipped.FirstOrDefault(i => i?.ItemInfo != null && i.ItemInfo.ItemType == ItemType.Body);
            return armour?.CurrentVisualItemInfo;
        }

        /// <summary>Puts the plates on the character in-game, worn or not.</summary>
        internal static void Apply(Character character, ItemInfo shown)
        {
            var pm = character == null ? null : character.PlayerMovement;
            if (pm == null) return;

            // The plates go under the animated model, or under the player itself if it has none.
            var anim = pm.AnimManager != null && pm.AnimManager.Anim != null ? pm.AnimManager.Anim : pm.GetComponentInChildren<Animator>(true);
            var root = anim != null ? anim.transform : pm.transform;
            Dress(root, HelldiverArmor.Is(shown), !character.HelmHidden, HeadParents(pm).ToList(), character.CharacterName);
        }

        /// <summary>
        /// Puts the plates on a character rig without a player, like the ones the inventory and the portraits draw.
        /// </summary>
        internal static void ApplyRig(GameObject rig, Character character)
        {
            if (rig == null || character == null) return;

            var anim = rig.GetComponentInChildren<Animator>(true);
            // Hide the same spots as the head cosmetics on the real model, matched by name.
            var names = new HashSet<string>(
                character.PlayerMovement != null ? HeadParents(character.PlayerMovement).Select(t => t.name) : Enumerable.Empty<string>());
            // Rig transforms are matched by name, so every same-named transform on the rig is
            // hidden, not just one.
            var heads = rig.GetComponentsInChildren<Transform>(true).Where(t => names.Contains(t.name)).ToList();
            Dress(anim != null ? anim.transform : rig.transform, HelldiverArmor.Is(ShownArmor(character)), !character.HelmHidden, heads,
                character.CharacterName + " (preview)");
        }

        /// <summary>The transforms holding the hair and head cosmetics.</summary>
        private static IEnumerable<Transform> HeadParents(PlayerMovement pm)
        {
            return new[] { pm.hairParent, pm.facialHairParent }
                .Concat(pm.headParents ?? new List<Transform>())
                .Concat(pm.helmParents ?? new List<Transform>())
                .Where(t => t != null);
        }

        /// <summary>
        /// Rebuilds the plates for a character: bone-for-bone copies of the gear mesh, made to cover the body's
        /// bones. Collision is switched off.
        /// </summary>
        private static void Dress(Transform root, bool wear, bool helmet, List<Transform> headParents, string who)
        {
            // Old plate copies are removed first so repeated dressing never stacks a second set;
            // they are found by the name prefix, so nothing else on the rig may start with it.
            foreach (var part in root.GetComponentsInChildren<Transform>(true).Where(t => t.name.StartsWith(PartPrefix)).Select(t => t.gameObject).ToList())
                UnityEngine.Object.DestroyImmediate(part);

            var visibility = root.GetComponent<PlateVisibility>();
            if (!wear)
            {
                // Removing the component runs its OnDestroy, which makes the head renderers it had
                // hidden visible again.
                if (visibility != null) UnityEngine.Object.DestroyImmediate(visibility);
                return;
            }

            var model = Model();
            if (model == null) return;

            // Falls back to any deeper child of that name, then to the root itself, so a rig laid
            // out differently still gets searched.
            var bodyRoot = root.Find(BodyRootName) ?? root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == BodyRootName) ?? root;
            var bind = BindPose(root, bodyRoot);
            // No skinned mesh with matching bones means there is nothing to fit to.
            if (bind.Count == 0)
            {
                Plugin.ModLog.LogWarning(who + ": no skinned body under '" + root.name + "': B-01 Tactical Armor plates not shown.");
                return;
            }

            // The gear sits on a rig with its own proportions: scale it to the body's, around the same place.
            var pairs = new List<(Vector3 from, Vector3 to)>();
            // Only gear parts whose bone exists on the body take part in the fit; the others
            // cannot be placed anyway.
            foreach (Transform t in model.transform)
            {
                if (bind.TryGetValue(BoneName(t), out var at))
                    pairs.Add((t.localPosition, at.bind.GetColumn(3)));
            }
            var scale = Fit(pairs, out var worst);
            // A scale outside 0.25 to 4 is taken as a bad fit and ignored, leaving the gear at its
            // own size.
            if (scale < 0.25f || scale > 4f) scale = 1f;

            var parts = new List<Renderer>();
            var unbound = new List<string>();
            var onHead = false;
            foreach (Transform t in model.transform)
            {
                var isHelmet = BoneName(t) == HelmetBone;
                // A hidden helmet skips the head part, so onHead stays false and no head cosmetics
                // are hidden.
                if (isHelmet && !helmet) continue;

                // Parts with no matching bone are only listed for the log.
                if (!bind.TryGetValue(BoneName(t), out var to)) { unbound.Add(t.name); continue; }
                onHead |= isHelmet;

                var copy = UnityEngine.Object.Instantiate(t.gameObject, to.at, false);
                copy.name = PartPrefix + t.name;
                copy.transform.localPosition = Vector3.zero;
                // Undoes the bone's bind rotation so the part keeps the orientation it had on the
                // gear rig.
                copy.transform.localRotation = Quaternion.Inverse(to.bind.rotation) * t.localRotation;
                // Divides out the bone's own world scale, using x only, so the plate ends up at
                // the fitted size whatever scale the bone carries.
                copy.transform.localScale = t.localScale * (scale / to.bind.lossyScale.x);

                var layer = to.at.gameObject.layer;
                // Children take the bone's layer so the same cameras and culling that draw the
                // body draw the plates.
                foreach (Transform c in copy.GetComponentsInChildren<Transform>(true)) c.gameObject.layer = layer;
                // Colliders go so the plates never take part in physics or clicks.
                foreach (var collider in copy.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(collider);
                parts.AddRange(copy.GetComponentsInChildren<Renderer>(true));
            }

            // With the helmet on, the head cosmetics and eyebrows are hidden.
            var hidden = onHead
                ? headParents.Concat(bodyRoot.GetComponentsInChildren<Transform>(true).Where(p => p.name.EndsWith(EyebrowsSuffix, StringComparison.Ordinal)))
                      .SelectMany(p => p.GetComponentsInChildren<SkinnedMeshRenderer>(true)).Cast<Renderer>().Distinct().ToList()
                : new List<Renderer>();

            if (visibility == null) visibility = root.gameObject.AddComponent<PlateVisibility>();
            visibility.Init(bodyRoot, parts, hidden);

            // Logs the first dressing, then only ones with unplaced parts or a pivot more than 2
            // cm off.
            if (unbound.Count > 0 || worst > 0.02f || !_logged)
            {
                _logged = true;
                Plugin.ModLog.LogInfo($"{who}: B-01 Tactical Armor plates on ({parts.Count} renderers, scale {scale:F3}, worst pivot "
                    + $"{worst * 100:F1} cm off its bone{(unbound.Count > 0 ? ", no bone for " + string.Join(", ", unbound) : "")}).");
            }
        }

        /// <summary>
        /// Which bone a gear part is keyed to: the part of its name before the first "__".
        /// </summary>
        private static string BoneName(Transform part)
        {
            // A name without "__" is used whole.
            return part.name.Split(new[] { "__" }, StringSplitOptions.None)[0];
        }

        /// <summary>
        /// Where each bone the body's meshes are bound to currently sits: transform and bind pose,
        /// relative to the root.
        /// </summary>
        private static Dictionary<string, (Transform at, Matrix4x4 bind)> BindPose(Transform root, Transform bodyRoot)
        {
            var pose = new Dictionary<string, (Transform at, Matrix4x4 bind)>();
            // Bone poses are made relative to the root so they match the gear parts' local
            // positions.
            var toBody = root.worldToLocalMatrix;
            foreach (var mesh in bodyRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                var shared = mesh.sharedMesh;
                var bones = mesh.bones;
                if (shared == null || bones == null) continue;
                var binds = shared.bindposes;
                // Meshes whose bind poses do not pair one-to-one with their bones are skipped.
                if (binds.Length != bones.Length) continue;
                // The inverse bind pose, carried through the mesh's transform, gives where the
                // bone sat at bind time; column 3 of it is the bone's position.
                var world = toBody * mesh.transform.localToWorldMatrix;
                for (var i = 0; i < bones.Length; i++)
                {
                    // The first mesh listing a bone name decides its pose; later meshes with the
                    // same bone name are ignored.
                    if (bones[i] != null && !pose.ContainsKey(bones[i].name))
                        pose[bones[i].name] = (bones[i], world * binds[i].inverse);
                }
            }
            return pose;
        }

        /// <summary>
        /// The uniform scale that fits the gear's bone-to-bone distances onto the body's, and the distance its
        /// worst pivot ends up from the bone it was taken from once scaled and pushed out to the body's proportions.
        /// </summary>
        private static float Fit(List<(Vector3 from, Vector3 to)> pairs, out float worst)
        {
            worst = 0f;
            // With fewer than two points there is no distance to compare, so the scale is 1 and
            // worst 0.
            if (pairs.Count < 2) return 1f;

            var c0 = Vector3.zero; var c1 = Vector3.zero;
            foreach (var p in pairs) { c0 += p.from; c1 += p.to; }
            c0 /= pairs.Count; c1 /= pairs.Count;

            var after = 0f; var before = 0f;
            // Compares mean spread around each centroid. Gear points (0,0,0) and (0,2,0) spread
            // 1+1=2 around (0,1,0); body points (0,0,0) and (0,3,0) spread 1.5+1.5=3, so the scale
            // is 3/2=1.5.
            foreach (var p in pairs) { after += (p.to - c1).magnitude; before += (p.from - c0).magnitude; }
            // A gear with all pivots in one spot has no spread to scale by.
            var scale = before > 1e-5f ? after / before : 1f;

            // In that example both scaled pivots land on their bones, so worst is 0.
            foreach (var p in pairs) worst = Mathf.Max(worst, (p.to - c1 - scale * (p.from - c0)).magnitude);
            return scale;
        }
    }

    /// <summary>Shows a <see cref="ArmorModel"/>'s plates only while the body's own meshes are drawn, and keeps the covered head renderers hidden.</summary>
    [DefaultExecutionOrder(20000)]
    internal class PlateVisibility : MonoBehaviour
    {
        private readonly List<Renderer> _body = new List<Renderer>();
        private List<Renderer> _plates = new List<Renderer>();
        private List<Renderer> _hidden = new List<Renderer>();
        private Transform _bodyRoot;
        private float _nextRescan;
        private bool _shown = true;

        internal void Init(Transform bodyRoot, List<Renderer> plates, List<Renderer> hidden)
        {
            // Restores what the previous setup hid before taking the new list, so renderers no
            // longer covered do not stay hidden.
            Show(_hidden); // the renderers the previous call hid
            _bodyRoot = bodyRoot;
            _plates = plates;
            _hidden = hidden;
            _shown = true;
            // Zero forces a body rescan on the next frame.
            _nextRescan = 0f;
            Hide();
        }

        private void Hide()
        {
            foreach (var r in _hidden) if (r != null) r.forceRenderingOff = true;
        }

        private static void Show(List<Renderer> renderers)
        {
            foreach (var r in renderers) if (r != null) r.forceRenderingOff = false;
        }

        private void OnDestroy() { Show(_hidden); }

        private void LateUpdate()
        {
            // Re-asserted every frame, after the game's own updates.
            Hide();
            if (_bodyRoot == null) return;

            // Drawn while a body mesh is on.
            if (Time.unscaledTime >= _nextRescan)
            {
                _body.Clear();
                foreach (var r in _bodyRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true)) _body.Add(r);
                _nextRescan = Time.unscaledTime + 1f;
            }
            var visible = false;
            foreach (var r in _body)
            {
                if (r != null && r.enabled && !r.forceRenderingOff && r.gameObject.activeInHierarchy) { visible = true; break; }
            }
            // Plates are only switched on a change, leaving their enabled state alone otherwise.
            if (visible == _shown) return;
            _shown = visible;
            foreach (var r in _plates) if (r != null) r.enabled = visible;
        }
    }

    /// <summary>Puts (or takes off) the B-01 Tactical Armor the moment the worn armour changes.</summary>
    [HarmonyPatch(typeof(Character), "EquipArmorVisually")]
    internal static class Character_EquipArmorVisually_Patch
    {
        private static void Postfix(Character __instance, ItemInfo itemInfo)
        {
            // Exceptions are logged and swallowed so a failed dressing never breaks the game's own
            // equip.
            try { ArmorModel.Apply(__instance, itemInfo); }
            catch (Exception e) { Plugin.ModLog.LogError($"B-01 Tactical Armor visual failed: {e}"); }
        }
    }

    /// <summary>
    /// Re-dresses the character when its helmet is put on, taken off or hidden while the armour is worn.
    /// </summary>
    [HarmonyPatch]
    internal static class Character_EquipHelmVisually_Patch
    {
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Character), "EquipHelmVisually");
            yield return AccessTools.Method(typeof(Character), "HelmHiddenDidSet");
        }

        private static void Postfix(Character __instance)
        {
            try
            {
                var shown = ArmorModel.ShownArmor(__instance);
                // Only re-dresses while this armour is shown; otherwise the helmet change needs
                // nothing from here.
                if (HelldiverArmor.Is(shown))
                    ArmorModel.Apply(__instance, shown);
            }
            catch (Exception e) { Plugin.ModLog.LogError($"B-01 Tactical Armor helmet failed: {e}"); }
        }
    }

    /// <summary>Dresses the portrait rigs the inventory and the icons draw.</summary>
    [HarmonyPatch(typeof(CharacterIconMaker), "SyncCharacter")]
    internal static class CharacterIconMaker_SyncCharacter_Patch
    {
        private static void Postfix(CharacterIconMaker __instance, Character character, ModelType modelType)
        {
            try
            {
                // The kneeled mannequin is the inventory model; every other model type draws the
                // icon portrait.
                ArmorModel.ApplyRig(modelType == ModelType.Mannequin_kneeled ? __instance.characterPortraitModelForInventory : __instance.characterPortraitModelForIcons,
                    character);
            }
            catch (Exception e) { Plugin.ModLog.LogError($"B-01 Tactical Armor preview failed: {e}"); }
        }
    }
}
