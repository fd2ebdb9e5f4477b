using UnityEngine;

namespace HelldiverTree
{
    // The beacon a placed mine shows itself on, and the behaviour that sets off a mine's blast.
    internal class MineMarker : MonoBehaviour
    {
        public MineKind             Kind;
        internal Vector3            At;
        internal bool               Placed;
        internal bool               Spent;
        internal bool               Claimed;

        private static MaterialPropertyBlock _block;
        private Transform           _fx;            // the shown mine, kept apart from the beacon
        private Transform           _mine;          // dropped from above onto its cell when shown
        private Transform           _lamp;
        private Transform           _pulse;
        private MeshRenderer        _lampR, _pulseR;
        private MineShell           _shell;
        private Puffs               _dust;
        private float               _t, _phase;

        internal bool Shown => _shown;
        private float _shownAt; private bool _shown;

        private void OnEnable()
        {
            _t = 0f;
            Placed = Spent = Claimed = false;
            _shown = false;
            _shell = null;
            Mines.Track(this, true);
        }

        private void OnDisable()
        {
            // Disabling a placed beacon spends it, hiding its shown mine.
            if (Placed) Spend();
        }

        private void OnDestroy()
        {
            Mines.Track(this, false);
            _dust?.Clear();
            if (_fx != null) Destroy(_fx.gameObject);
        }

        internal float SpentAt = -100f;

        internal void Spend()
        {
            if (Spent) return;
            // Spending an unplaced beacon places it first, so At and the mine exist before it is
            // hidden.
            if (!Placed) Place();
            Spent = true;
            SpentAt = Time.time;
            if (_fx != null) _fx.gameObject.SetActive(false);
        }

        // The shell still on its way to this cell; null once it has been taken over or is gone.
        internal MineShell PendingShell => _shell != null && !_shell.Adopted && !_shell.Gone ? _shell : null;

        // Marks the mine as claimed and spends it.
        internal void Claim() { Claimed = true; Spend(); }

        private void Update()
        {
            if (!Placed) Place();
            if (_fx == null || Spent) return;
            float dt = Time.deltaTime;
            _t += dt;

            if (!_shown)
            {
                // The mine is shown once the shell lands, is gone, never existed, or ShellWait
                // runs out, so a beacon never waits on a round forever.
                if (_shell == null || _shell.Gone || _shell.Landed || _t > ShellWait)
                {
                    // Takes over the round only if it actually landed; otherwise the mine drops in
                    // on its own.
                    Show(_shell != null && _shell.Landed && !_shell.Gone);
                }
                else return;
            }

            float age = Time.time - _shownAt;

            // It drops onto its cell over DropIn seconds.
            float drop = age < DropIn ? age / DropIn : 1f;
            // Falls from 1.2 above the cell over DropIn, accelerating; half way it is 0.9 up.
            _mine.localPosition = Vector3.up * 1.2f * (1f - drop * drop);

            // The lamp fades in half a second after the mine shows and then blinks; a ring pulses out
            // from it on every blink.
            float live = Mathf.Clamp01((age - 0.5f) / 0.3f);
            // The random phase keeps nearby beacons from blinking together; the lamp is lit for
            // the first 12% of each 1.6s period.
            float beat = Mathf.Repeat(_t + _phase, BlinkPeriod) / BlinkPeriod;
            float flash = beat < 0.12f ? 1f : 0f;

            if (_block == null) _block = new MaterialPropertyBlock();
            _lamp.localScale = Vector3.one * (0.04f + 0.025f * flash * live);
            _block.SetColor(ColorId, new Color(Mines.LampRed.r, Mines.LampRed.g + 0.4f * flash * live, Mines.LampRed.b + 0.2f * flash * live,
                                               0.35f + 0.65f * Mathf.Max(flash * live, 0.3f * live)));
            _lampR.SetPropertyBlock(_block);

            // The ring grows over the first 40% of each period, then holds full size at zero alpha
            // until the next blink.
            float e = Mathf.Clamp01(beat / 0.4f);
            _pulse.localScale = new Vector3(0.15f + 0.45f * e, 1f, 0.15f + 0.45f * e);
            _block.SetColor(ColorId, new Color(Mines.LampRed.r, Mines.LampRed.g, Mines.LampRed.b, 0.35f * (1f - e) * live));
            _pulseR.SetPropertyBlock(_block);

            _dust?.Update(_t);
        }

        private void Place()
        {
            Placed = true;
            Sfx.Play("mine_arm", 0.8f);
            At = Mines.OnGround(transform.position);
            if (_fx == null) Build();

            _fx.position = At;
            _fx.gameObject.SetActive(false);
            _phase = Random.Range(0f, BlinkPeriod);
            // Looks for the round on its way to this cell, which the beacon may later take over.
            _shell = Mines.ShellFor(Kind, At);
        }

        private void Build()
        {
            _fx = new GameObject("HD_Mine").transform;
            _fx.gameObject.layer = gameObject.layer;
            _mine = Mines.BuildMine(_fx, Kind, out _lamp);
            _lampR = _lamp.GetComponent<MeshRenderer>();
            _pulse = Barrage380.Piece(_fx, "Pulse", Barrage380.Ring, Mines.RingMat, new Vector3(0f, 0.04f, 0f), Vector3.one * 0.2f);
            _pulseR = _pulse.GetComponent<MeshRenderer>();
            _dust = new Puffs(_fx);
        }

        // Show the mine: taking over the shell that landed on this cell, or dropping it in on its own.
        private void Show(bool fromShell)
        {
            _shown = true;
            _fx.gameObject.SetActive(true);

            if (fromShell)
            {
                _fx.rotation = Quaternion.Euler(0f, _shell.Yaw, 0f);
                _shell.Adopt();

                // Backdated, so the mine starts already down on the cell the round landed on.
                _shownAt = Time.time - DropIn;
            }
            else
            {
                // A round still out that was not taken is dropped so the mine does not show twice.
                if (_shell != null && !_shell.Adopted) _shell.Drop();
                _fx.rotation = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
                _shownAt = Time.time;

                _dust.Add(new Vector3(0f, 0.1f, 0f), new Vector3(0f, 0.3f, 0f), 0.45f, 0.8f, 0.5f, new Color(0.55f, 0.5f, 0.44f));
            }
            _shell = null;
        }

        const float BlinkPeriod = 1.6f;
        const float DropIn = 0.2f;
        // How long the beacon waits for the round on its way here before showing the mine on its own.
        const float ShellWait = 2.5f;
        private static readonly int ColorId = Shader.PropertyToID("_Color");
    }

    // Sets off the blast for its mine kind where it stands, once, on the first frame after it is enabled.
    internal class MineBlast : MonoBehaviour
    {
        public MineKind Kind;
        public int      Radius = 2;
        private bool    _pending;

        private void OnEnable()
        {
            // Each enable arms exactly one blast, fired on the next LateUpdate.
            _pending = true;
        }

        private void LateUpdate()
        {
            if (!_pending) return;
            _pending = false;
            // The blast runs on its own object, so it continues if this one is disabled or
            // destroyed.
            new GameObject("HD_MineBlast").AddComponent<MineBlastRun>().Init(Kind, transform.position, Radius, gameObject.layer);
        }
    }
}
