using Burst2Flame;
using UnityEngine;

namespace HelldiverTree
{
    /// <summary>
    /// Medical Stim (Stim Pen): a custom syringe look on top of the action's tick prefab and visual.
    /// </summary>
    internal static class Stim
    {
        /// <summary>When the plunger hits bottom and the life arrives.</summary>
        internal const float HealAt = 0.55f;

        /// <summary>Where the cast point floats: above the chest.</summary>
        internal const float ChestHeight = 1.1f;

        internal static void Dress(ActionInfo stim)
        {
            try
            {
                // A null tick prefab leaves the action as it was, with its vanilla look.
                var tick = Barrage380.TickPrefab(stim, "HD_Stim Pen", "Stim Pen");
                if (tick == null) return;
                tick.AddComponent<StimShot>();
                Barrage380.TickVisual(stim, tick, "HD_Stim Pen", HealAt);
                // The animation is changed only when the custom look was set up.
                stim.ActionVisualSet.animationType = AnimationType.Kneel;
            }
            catch (System.Exception ex) { Plugin.ModLog.LogWarning($"Stim Pen: custom look failed, keeping the vanilla one: {ex}"); }
        }

        // ---- the look: a low-poly syringe ----------------------------------------------------------------

        internal static Material Body => _body ?? (_body = SentryModel.Mat("StimBody", new Color(0.88f, 0.9f, 0.88f), 0.6f, 0f));
        /// <summary>
        /// Each material is created on first use and cached in its backing field.
        /// </summary>
        internal static Material Glass => _glass ?? (_glass = SentryModel.Mat("StimGlass", new Color(0.3f, 0.34f, 0.32f), 0.9f, 0.1f));
        internal static Material Fluid => _fluid ?? (_fluid = SentryModel.Mat("StimFluid", new Color(0.25f, 0.9f, 0.35f), 0.9f, 0f, new Color(0.2f, 1f, 0.3f) * 1.6f));
        // the motes use the hellpod smoke texture
        internal static Material MoteMat => _mote ?? (_mote = Shared("StimMote", HellpodDrop.SmokeTex));
        internal static Material CrossMat => _cross ?? (_cross = Shared("StimCross", null));

        private static Material Shared(string name, Texture tex)
        {
            // Both shared materials use the same glow colour and the value 3063; they differ only
            // in name and texture.
            var m = Barrage380.Glow(name, Color.white, tex, 3063);
            m.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return m;
        }
        private static Material _body, _glass, _fluid, _mote, _cross;
        internal static readonly Color Green = new Color(0.3f, 1f, 0.42f);
        internal static readonly Color Pale = new Color(0.82f, 1f, 0.86f);
    }

    /// <summary>A low-poly syringe modelled along local +Y: a glass barrel with fluid, a label band, a collar,
    /// a hub, a thin needle, a flange and a plunger rod with a thumb pad. The root is named "StimPen".</summary>
    internal sealed class Syringe
    {
        internal const float TipDepth = 0.235f;
        private const float FluidBottom = -0.085f;
        private const float FluidFull = 0.21f;
        private const float Travel = 0.095f;

        internal readonly Transform Root;
        private readonly Transform _fluid, _plunger;

        internal Syringe(Transform parent)
        {
            Root = new GameObject("StimPen").transform;
            Root.SetParent(parent, false);
            // Pieces take the parent's layer so the pen renders with the effect it belongs to.
            Root.gameObject.layer = parent.gameObject.layer;

            // The barrel's height equals FluidFull, so a full syringe fills the glass.
            Barrage380.Piece(Root, "Barrel", SentryModel.Prism(10), Stim.Glass, new Vector3(0f, 0.02f, 0f), new Vector3(0.066f, FluidFull, 0.066f));
            _fluid = Barrage380.Piece(Root, "Fluid", SentryModel.Prism(10), Stim.Fluid, Vector3.zero, Vector3.one);
            Barrage380.Piece(Root, "Label", SentryModel.Prism(10), SentryModel.Trim, new Vector3(0f, 0.112f, 0f), new Vector3(0.076f, 0.014f, 0.076f));
            Barrage380.Piece(Root, "Collar", SentryModel.Prism(10), Stim.Body, new Vector3(0f, -0.1f, 0f), new Vector3(0.084f, 0.03f, 0.084f));
            Barrage380.Piece(Root, "Hub", SentryModel.Prism(6), SentryModel.Steel, new Vector3(0f, -0.128f, 0f), new Vector3(0.03f, 0.026f, 0.03f));
            Barrage380.Piece(Root, "Needle", SentryModel.Prism(6), SentryModel.Steel, new Vector3(0f, -0.186f, 0f), new Vector3(0.009f, 0.098f, 0.009f));
            Barrage380.Piece(Root, "Flange", SentryModel.Cube, Stim.Body, new Vector3(0f, 0.13f, 0f), new Vector3(0.13f, 0.014f, 0.045f));

            _plunger = new GameObject("Plunger").transform;
            _plunger.SetParent(Root, false);
            _plunger.gameObject.layer = Root.gameObject.layer;
            Barrage380.Piece(_plunger, "Rod", SentryModel.Prism(6), SentryModel.Steel, new Vector3(0f, 0.18f, 0f), new Vector3(0.022f, 0.1f, 0.022f));
            Barrage380.Piece(_plunger, "Thumb", SentryModel.Prism(10), Stim.Body, new Vector3(0f, 0.235f, 0f), new Vector3(0.062f, 0.014f, 0.062f));

            // Starts with the plunger up and the barrel full.
            Push(0f);
        }

        internal void Push(float p)
        {
            // Out-of-range progress is clamped, so the plunger never travels more than Travel.
            p = Mathf.Clamp01(p);
            // The column shrinks linearly: at p = 0.5 the liquid is 0.105 tall and centred at
            // -0.0325.
            float liquid = FluidFull * (1f - p);
            // Near-empty fluid is hidden rather than scaled to zero; the 0.001 floor below also
            // avoids a zero scale.
            _fluid.gameObject.SetActive(liquid > 0.002f);
            _fluid.localPosition = new Vector3(0f, FluidBottom + liquid * 0.5f, 0f);
            _fluid.localScale = new Vector3(0.072f, Mathf.Max(liquid, 0.001f), 0.072f);
            // At p = 1 the plunger sits 0.095 lower than at rest.
            _plunger.localPosition = new Vector3(0f, -Travel * p, 0f);
        }
    }

    /// <summary>Marks the tick prefab and starts the pen's own run each time it is enabled.</summary>
    internal class StimShot : MonoBehaviour
    {
        bool _pending;
        /// <summary>
        /// Set on every enable so a pooled prefab that is reused starts a new run each time.
        /// </summary>
        void OnEnable() => _pending = true;

        // LateUpdate, not Start: the prefab is positioned by then
        void LateUpdate()
        {
            if (!_pending) return;
            // Cleared first so each enable starts exactly one run.
            _pending = false;
            new GameObject("HD_StimRun").AddComponent<StimRun>().Begin(transform.position, 0, gameObject.layer);
        }
    }
}
