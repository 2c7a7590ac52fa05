/*
 * Animates one short-lived procedural effect object. Configure stores the shape and its timing and
 * size, and zeroes the scale so nothing shows before the start. Each frame, Update advances the
 * age, waits out the delay, then snaps once to the origin and base rotation. It then maps elapsed
 * time to a 0..1 progress t, sets position, rotation and scale from the shape's curve, and fades
 * the material through ApplyOpacity. The object destroys itself once t reaches 1.
 */
using BepInEx;
using UnityEngine;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using EntityStates;

namespace ShadowFiendMod
{
    [DisallowMultipleComponent]
    internal sealed class ShadowFiendMeshVfx : MonoBehaviour
    {
        /// <summary>
        /// Each Shape chooses which position, rotation and scale curve Update applies.
        /// </summary>
        internal enum Shape { Wave, Ring, Arc, Tentacle, Trail, Droplet, Sprite, Bolt }

        private Shape _shape;
        /// <summary>
        /// _life and _delay are in seconds, because _age advances by Time.deltaTime.
        /// </summary>
        private float _life, _width, _height, _radius, _travel, _delay;
        private Vector3 _origin, _direction, _velocity;
        private float _age;
        private bool _started;

        private MeshRenderer _renderer;
        private MaterialPropertyBlock _block;
        private Quaternion _baseRotation = Quaternion.identity;
        private Color _baseColor = Color.white;
        private bool _hasColor, _hasCutoff, _hasFade;

        internal void Configure(Shape shape, float life, float width, float height, float radius, float travel,
            Vector3 direction, Vector3 origin, float delay, Vector3 velocity = default, Quaternion baseRotation = default)
        {
            _shape = shape;
            // Life is at least 0.05 s, so the divisor of t stays above zero.
            _life = Mathf.Max(0.05f, life);
            _width = width;
            _height = height;
            _radius = radius;
            _travel = travel;
            // A near-zero direction falls back to world forward instead of normalizing to garbage.
            _direction = direction.sqrMagnitude > 0.001f ? direction.normalized : Vector3.forward;
            _origin = origin;
            _delay = delay;
            _velocity = velocity;
            // default(Quaternion) is all zeros and not a valid rotation, so it is replaced with
            // identity. Equals compares the components; == would call zero unequal to itself.
            _baseRotation = baseRotation.Equals(default(Quaternion)) ? Quaternion.identity : baseRotation;
            transform.localScale = Vector3.zero;
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            // A paused frame (dt of zero) does not advance the age.
            if (dt <= 0f) return;
            _age += dt;
            if (_age < _delay) return;
            // This runs once, when the delay has passed. Ring, Tentacle and Sprite keep this
            // position, while the moving shapes overwrite it each frame.
            if (!_started)
            {
                _started = true;
                transform.position = _origin;
                transform.rotation = _baseRotation;
            }

            // For example, with delay 0.2, life 1 and age 0.7, t is 0.5.
            float t = (_age - _delay) / _life;
            if (t >= 1f) { Destroy(gameObject); return; }

            // Emerge reaches 1 at t = 0.16 and fade starts dropping after t = 0.70. Alpha smooths
            // the smaller of the two: at t = 0.85, fade is 0.5 and alpha is 0.5.
            float emerge = Mathf.Clamp01(t / 0.16f);
            float fade = Mathf.Clamp01((1f - t) / 0.30f);
            float alpha = Mathf.SmoothStep(0f, 1f, Mathf.Min(emerge, fade));
            // Ease-out curve: at t = 0.5, eased is 1 − 0.5^2.2 ≈ 0.78.
            float eased = 1f - Mathf.Pow(1f - t, 2.2f);

            switch (_shape)
            {
                case Shape.Wave:
                    transform.position = _origin + _direction * (_travel * eased);
                    // Height rises from 35% to full while emerging and shrinks to 62% by the end;
                    // the Z scale goes from 0.85 to 1.4, independent of the configured sizes.
                    float heightEmerge = Mathf.Lerp(0.35f, 1f, emerge);
                    transform.localScale = new Vector3(_width, _height * heightEmerge * Mathf.Lerp(1f, 0.62f, t), Mathf.Lerp(0.85f, 1.4f, t));
                    break;
                case Shape.Arc:
                    // Travel follows emerge rather than eased, so the arc reaches its full
                    // distance at t = 0.16 and then stays in place.
                    transform.position = _origin + _direction * (_travel * emerge);
                    transform.localScale = new Vector3(_width * Mathf.Lerp(0.55f, 1f, emerge), _height * Mathf.Lerp(0.6f, 1f, emerge) * Mathf.Lerp(1f, 0.75f, t), Mathf.Lerp(1.25f, 0.8f, t));
                    break;
                case Shape.Ring:
                    // The X and Z scales are both set to the current radius, growing with the
                    // eased curve.
                    float ringR = _radius * eased;
                    transform.position = _origin;
                    transform.localScale = new Vector3(ringR, _height * Mathf.Lerp(1f, 0.55f, t), ringR);
                    break;
                case Shape.Trail: {
                    transform.position = _origin + _direction * (_travel * eased);
                    float scale = _radius * Mathf.Lerp(0.55f, 1f, eased);
                    transform.localScale = new Vector3(scale, _height * Mathf.Lerp(1f, 0.4f, t), _radius * Mathf.Lerp(0.5f, 1.2f, eased));
                    break;
                }
                case Shape.Tentacle: {
                    // Grow along the local Y axis, hold, then shrink back while swaying.
                    float grow = Mathf.Clamp01(t / 0.20f);
                    float shrink = Mathf.Clamp01((1f - t) / 0.28f);
                    // Length is full between t = 0.20 and t = 0.72, and the minimum of 0.01 keeps
                    // the scale from collapsing to zero.
                    float len = _height * Mathf.Min(grow, shrink);
                    // Sway oscillates with total age and fades to zero at t = 1; it is applied at
                    // half strength on X and 0.8 on Z around the base rotation.
                    float sway = Mathf.Sin(_age * 5.5f) * 9f * (1f - t);
                    var e = _baseRotation.eulerAngles;
                    transform.rotation = Quaternion.Euler(e.x + sway * 0.5f, e.y, e.z + sway * 0.8f);
                    transform.localScale = new Vector3(_width, Mathf.Max(0.01f, len), _width);
                    break;
                }
                case Shape.Droplet: {
                    // Ballistic motion since the start: the velocity term plus a drop of 4.9·s²,
                    // which is half of a 9.8 gravity.
                    transform.position = _origin + _velocity * (_age - _delay) + Vector3.down * (4.9f * Mathf.Pow(_age - _delay, 2));
                    var cam = Camera.main;
                    // The object turns toward the main camera each frame; it is skipped when there
                    // is no camera or the camera sits on the object.
                    if (cam)
                    {
                        var toCam = transform.position - cam.transform.position;
                        if (toCam.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(toCam.normalized, Vector3.up);
                    }
                    float s = Mathf.Lerp(1f, 0.35f, t);
                    transform.localScale = new Vector3(_width * s, _height * s, _height * s);
                    break;
                }
                case Shape.Sprite: {
                    var cam = Camera.main;
                    if (cam)
                    {
                        var toCam = transform.position - cam.transform.position;
                        if (toCam.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(toCam.normalized, Vector3.up);
                    }
                    float grow = Mathf.Clamp01(t / 0.25f);
                    // The sprite grows to full size by t = 0.25, then shrinks from t = 0.45 down
                    // to 15% at the end.
                    float dissolve = Mathf.Lerp(1f, 0.15f, Mathf.Clamp01((t - 0.45f) / 0.55f));
                    float scale = Mathf.Lerp(0.25f, 1f, grow) * dissolve;
                    transform.localScale = new Vector3(_width * scale, _height * scale, _height * scale);
                    break;
                }
                case Shape.Bolt: {
                    transform.position = _origin + _direction * (_travel * eased);
                    var cam = Camera.main;
                    if (cam)
                    {
                        var toCam = transform.position - cam.transform.position;
                        if (toCam.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(toCam.normalized, Vector3.up);
                    }
                    float grow = Mathf.Clamp01(t / 0.08f);
                    float shrink = Mathf.Clamp01((1f - t) / 0.25f);
                    // A very fast grow (full at t = 0.08), then a shrink to 35% over the last
                    // quarter of the life.
                    float scale = Mathf.Lerp(0.4f, 1f, grow) * Mathf.Lerp(0.35f, 1f, shrink);
                    transform.localScale = new Vector3(_width * scale, _height * scale, _height * scale);
                    break;
                }
            }
            // This runs after the shape has set the scale, because ApplyOpacity multiplies that
            // fresh scale; every shape sets the scale anew each frame, so the shrink does not
            // compound.
            ApplyOpacity(alpha);
        }

        private void ApplyOpacity(float opacity)
        {
            // On the first call, the renderer and the shared material's properties are cached: the
            // base color comes from _Color, or else from _TintColor.
            if (!_renderer)
            {
                _renderer = GetComponent<MeshRenderer>();
                if (!_renderer) return;
                var mat = _renderer.sharedMaterial;
                if (mat)
                {
                    if (mat.HasProperty("_Color")) { _baseColor = mat.GetColor("_Color"); _hasColor = true; }
                    else if (mat.HasProperty("_TintColor")) { _baseColor = mat.GetColor("_TintColor"); _hasColor = true; }
                    _hasCutoff = mat.HasProperty("_Cutoff");
                    _hasFade = mat.HasProperty("_Fade");
                }
                _block = new MaterialPropertyBlock();
            }
            float a = Mathf.Clamp01(opacity);
            if (_block != null)
            {
                if (_hasColor)
                {
                    Color c = _baseColor; c.a *= a;
                    // The same color is written under three property names so that whichever one
                    // the shader uses receives it. A property block is used so the shared material
                    // stays unchanged.
                    _block.SetColor("_Color", c); _block.SetColor("_TintColor", c); _block.SetColor("_MainColor", c);
                }
                // The cutoff rises as opacity drops, from 0.20 at full opacity to 0.92 at zero.
                if (_hasCutoff) _block.SetFloat("_Cutoff", Mathf.Lerp(0.92f, 0.20f, a));
                if (_hasFade) _block.SetFloat("_Fade", a);
                if (_renderer) _renderer.SetPropertyBlock(_block);
            }
            // Below nearly full opacity, X and Z also narrow, down to 45% at zero opacity; Y is
            // left unchanged.
            if (a >= 0.995f) return;
            var s = transform.localScale;
            s.x *= Mathf.Lerp(0.45f, 1f, a); s.z *= Mathf.Lerp(0.45f, 1f, a);
            transform.localScale = s;
        }
    }
}
