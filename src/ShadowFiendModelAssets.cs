/*
 * Parses a binary skeletal model (bones with bind poses, mesh parts with bone weights and embedded
 * PNG textures, and keyframed clips) and plays those clips on a character's bone transforms every
 * frame. Parse builds the shared data that the animator reads from the loader's Data; the animator
 * maps each data bone to a child Transform by name once. Each Update then picks a clip from the
 * body's state in priority order (death, stun, a pending one-shot action, then run or idle),
 * advances its time and writes a sampled pose onto the bones. Skill code starts one-shot clips
 * through the static PlaySkill helpers, which find the animator under the body's model. Two clips
 * are tracked at once so a new clip can cross-fade from the one it replaces.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace ShadowFiendMod
{
    [DisallowMultipleComponent]
    public sealed class ShadowFiendModelAnimator : MonoBehaviour
    {
        private ShadowFiendModelData _data;
        private Transform[] _bones;
        /// <summary>
        /// Reused every frame to avoid allocation, and index-aligned with _data.Bones; during a
        /// fade the blended result is written into _activePose itself.
        /// </summary>
        private BonePose[] _activePose;
        private BonePose[] _previousPose;
        private RoR2.CharacterBody _body;
        private RoR2.HealthComponent _health;
        private RoR2.CharacterMotor _motor;
        private RoR2.SetStateOnHurt _hurt;
        private ShadowFiendModelData.Clip _active;
        /// <summary>
        /// Non-null only while a cross-fade is in progress; Advance clears it once the fade time
        /// runs out.
        /// </summary>
        private ShadowFiendModelData.Clip _previous;
        private float _activeTime;
        private float _previousTime;
        /// <summary>
        /// Seconds elapsed in the current fade, measured in real frame time and not scaled by
        /// either clip's speed.
        /// </summary>
        private float _blend;
        private float _blendDuration;
        private float _activeSpeed = 1f;
        private float _previousSpeed = 1f;
        /// <summary>
        /// True while an action clip plays through to its end; Update then returns to run or idle.
        /// </summary>
        private bool _oneShot;
        /// <summary>
        /// The _stunned and _dead flags latch, so the stun or death clip starts once and is not
        /// restarted every frame while the state lasts.
        /// </summary>
        private bool _stunned;
        private bool _dead;
        private bool _initialized;

        private void Awake()
        {
            Initialize();
        }

        public void InitializeForPrefab()
        {
            Initialize();
        }

        /// <summary>
        /// Idempotent because it is reached from Awake, InitializeForPrefab, Update and both
        /// PlayAction methods. With no loaded data the component disables itself, so Update stops
        /// running.
        /// </summary>
        private void Initialize()
        {
            if (_initialized) return;
            _initialized = true;
            _data = ShadowFiendModelLoader.Data;
            if (_data == null) { enabled = false; return; }

            var transforms = new Dictionary<string, Transform>(StringComparer.OrdinalIgnoreCase);
            Transform[] all = GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                // Names match case-insensitively, and on duplicates the first Transform in
                // GetComponentsInChildren order wins.
                if (!transforms.ContainsKey(all[i].name)) transforms[all[i].name] = all[i];
            }
            _bones = new Transform[_data.Bones.Length];
            for (int i = 0; i < _data.Bones.Length; i++)
            {
                Transform found;
                if (!transforms.TryGetValue(_data.Bones[i].Name, out found))
                {
                    ShadowFiendPlugin.Log.LogWarning("ShadowFiend bone was not found: " + _data.Bones[i].Name);
                    // A null entry keeps _bones index-aligned with _data.Bones, which Sample and
                    // ApplyPose rely on, and ApplyPose skips it.
                    found = null;
                }
                _bones[i] = found;
            }
            _activePose = new BonePose[_data.Bones.Length];
            _previousPose = new BonePose[_data.Bones.Length];
            // A prefab may have no body above it yet; EnsureBody retries the lookup on every
            // Update.
            _body = GetComponentInParent<RoR2.CharacterBody>();
            if (_body)
            {
                _health = _body.healthComponent;
                _motor = _body.characterMotor;
                _hurt = _body.GetComponent<RoR2.SetStateOnHurt>();
            }
            // Puts the bones into the first idle frame straight away, without a fade, so the model
            // never shows an unposed frame.
            PlayImmediate("idle");
            ApplyPose();
        }

        /// <summary>
        /// Each branch advances and applies the pose, then returns, so death overrides stun, stun
        /// overrides a one-shot action, and an action overrides locomotion.
        /// </summary>
        private void Update()
        {
            if (!_initialized) Initialize();
            if (_data == null || _bones == null) return;
            EnsureBody();

            float dt = Time.deltaTime;
            // A zero delta, as when the game is paused, skips the frame entirely and leaves the
            // bones as last written.
            if (dt <= 0f) return;

            if (_health && !_health.alive)
            {
                if (!_dead)
                {
                    _dead = true;
                    _oneShot = false;
                    Play("death", 0.08f);
                }
                Advance(dt);
                ApplyPose();
                return;
            }
            // Clearing the latch here means a body that comes back to life will play death again
            // the next time it dies.
            _dead = false;

            if (_hurt && _hurt.targetStateMachine && _hurt.targetStateMachine.state is EntityStates.StunState)
            {
                if (!_stunned)
                {
                    _stunned = true;
                    _oneShot = false;
                    Play("stun", 0.05f);
                }
                Advance(dt);
                ApplyPose();
                return;
            }
            _stunned = false;

            if (_oneShot)
            {
                Advance(dt);
                // Advance clamps non-looping time to exactly Duration, so the small epsilon makes
                // the end test fire reliably. A null clip also ends the action.
                if (_active == null || _activeTime >= _active.Duration - 0.0001f)
                {
                    _oneShot = false;
                    Play(IsMoving() ? "run" : "idle", 0.14f);
                }
                ApplyPose();
                return;
            }

            bool moving = IsMoving();
            string wanted = moving ? "run" : "idle";
            // Only a change of name triggers a switch. If the wanted clip is missing, Play leaves
            // the current clip running.
            if (_active == null || !string.Equals(_active.Name, wanted, StringComparison.OrdinalIgnoreCase))
            {
                Play(wanted, 0.14f);
            }
            // Overrides the speed of 1 that Play sets. For example, 7 units/s gives 1.0, 3.5 gives
            // 0.5 and is raised to 0.7, and 14 gives 2.0 and is capped at 1.7.
            _activeSpeed = moving ? Mathf.Clamp(GetHorizontalSpeed() / 7f, 0.7f, 1.7f) : 1f;
            Advance(dt);
            ApplyPose();
        }

        /// <summary>
        /// Unlike Play, there is no same-clip check, so calling it again restarts the clip from
        /// time zero and fades from the copy already playing. Clearing the death and stun latches
        /// only matters for one frame, because Update re-enters those states if they still hold.
        /// </summary>
        public void PlayAction(string clipName, float duration)
        {
            if (!_initialized) Initialize();
            if (_data == null) return;
            var clip = _data.FindClip(clipName);
            if (clip == null)
            {
                ShadowFiendPlugin.Log.LogWarning("ShadowFiend animation clip is missing: " + clipName);
                return;
            }
            _previous = _active;
            _previousTime = _activeTime;
            _previousSpeed = _activeSpeed;
            _blend = 0f;
            _blendDuration = 0.06f;
            _active = clip;
            _activeTime = 0f;
            // Scales playback to fit the requested duration. A 1.2 s clip asked to last 0.6 s
            // plays at 2.0; asked to last 0.3 s it would need 4.0 and is capped at 2.6. Durations
            // of 0.01 s or less keep the natural speed.
            _activeSpeed = duration > 0.01f ? Mathf.Clamp(clip.Duration / duration, 0.4f, 2.6f) : 1f;
            _oneShot = true;
            _dead = false;
            _stunned = false;
        }

        /// <summary>
        /// The same as PlayAction, except that the caller gives the playback speed directly,
        /// clamped to the range 0.15 to 3.
        /// </summary>
        public void PlayActionSpeed(string clipName, float speed)
        {
            if (!_initialized) Initialize();
            if (_data == null) return;
            var clip = _data.FindClip(clipName);
            if (clip == null)
            {
                ShadowFiendPlugin.Log.LogWarning("ShadowFiend animation clip is missing: " + clipName);
                return;
            }
            _previous = _active;
            _previousTime = _activeTime;
            _previousSpeed = _activeSpeed;
            _blend = 0f;
            _blendDuration = 0.06f;
            _active = clip;
            _activeTime = 0f;
            _activeSpeed = Mathf.Clamp(speed, 0.15f, 3f);
            _oneShot = true;
            _dead = false;
            _stunned = false;
        }

        /// <summary>
        /// Searches the model transform's children, inactive ones included. Any missing link
        /// returns null, and the PlaySkill helpers then do nothing.
        /// </summary>
        public static ShadowFiendModelAnimator Find(RoR2.CharacterBody body)
        {
            if (!body) return null;
            var locator = body.modelLocator;
            if (!locator) return null;
            var model = locator.modelTransform;
            if (!model) return null;
            return model.GetComponentInChildren<ShadowFiendModelAnimator>(true);
        }

        public static void PlaySkill(RoR2.CharacterBody body, string clipName, float duration)
        {
            var animator = Find(body);
            if (animator) animator.PlayAction(clipName, duration);
        }

        public static void PlaySkillSpeed(RoR2.CharacterBody body, string clipName, float speed)
        {
            var animator = Find(body);
            if (animator) animator.PlayActionSpeed(clipName, speed);
        }

        /// <summary>
        /// Cuts without fading. A missing clip leaves _active null, and ApplyPose then writes
        /// nothing.
        /// </summary>
        private void PlayImmediate(string clipName)
        {
            if (_data == null) return;
            _active = _data.FindClip(clipName);
            _activeTime = 0f;
            _activeSpeed = 1f;
            _previous = null;
            _blend = 0f;
            _blendDuration = 0f;
            _oneShot = false;
        }

        /// <summary>
        /// A missing clip keeps the current one playing, and the same clip instance is not
        /// restarted. The new clip always starts at speed 1.
        /// </summary>
        private void Play(string clipName, float blendDuration)
        {
            if (_data == null) return;
            var clip = _data.FindClip(clipName);
            if (clip == null) return;
            if (ReferenceEquals(_active, clip)) return;
            _previous = _active;
            _previousTime = _activeTime;
            _previousSpeed = _activeSpeed;
            _active = clip;
            _activeTime = 0f;
            _activeSpeed = 1f;
            _blend = 0f;
            _blendDuration = blendDuration;
        }

        /// <summary>
        /// Unity's overloaded bool treats destroyed components as false, so references are
        /// re-fetched whenever they are lost.
        /// </summary>
        private void EnsureBody()
        {
            if (!_body) _body = GetComponentInParent<RoR2.CharacterBody>();
            if (_body)
            {
                if (!_health) _health = _body.healthComponent;
                if (!_motor) _motor = _body.characterMotor;
                if (!_hurt) _hurt = _body.GetComponent<RoR2.SetStateOnHurt>();
            }
        }

        /// <summary>
        /// Counts as moving above 0.8 units/s of horizontal velocity, or when horizontal input
        /// exceeds 0.1 in length (sqrMagnitude 0.01), so the run clip starts as soon as input is
        /// held.
        /// </summary>
        private bool IsMoving()
        {
            if (!_body) return false;
            if (GetHorizontalSpeed() > 0.8f) return true;
            var input = _body.inputBank;
            if (input)
            {
                Vector3 move = input.moveVector; move.y = 0f;
                if (move.sqrMagnitude > 0.01f) return true;
            }
            return false;
        }

        /// <summary>
        /// Vertical velocity is dropped, so falling or jumping alone does not count as running
        /// speed.
        /// </summary>
        private float GetHorizontalSpeed()
        {
            if (!_motor) return 0f;
            Vector3 v = _motor.velocity; v.y = 0f;
            return v.magnitude;
        }

        /// <summary>
        /// Looping clips wrap with modulo. For example, with a 1.0 s clip, a time of 0.95 plus a
        /// step of 0.1 gives 0.05. Non-looping clips hold at Duration.
        /// </summary>
        private void Advance(float dt)
        {
            if (_active != null)
            {
                _activeTime += dt * _activeSpeed;
                if (_active.Loop)
                {
                    if (_active.Duration > 0.001f) _activeTime %= _active.Duration;
                    else _activeTime = 0f;
                }
                else if (_activeTime > _active.Duration)
                {
                    _activeTime = _active.Duration;
                }
            }
            if (_previous != null)
            {
                _previousTime += dt * _previousSpeed;
                if (_previous.Loop)
                {
                    if (_previous.Duration > 0.001f) _previousTime %= _previous.Duration;
                }
                else if (_previousTime > _previous.Duration)
                {
                    _previousTime = _previous.Duration;
                }
                // The fade ends once its time reaches _blendDuration, or at once if the duration
                // is zero; the outgoing clip is then dropped.
                _blend += dt;
                if (_blendDuration <= 0f || _blend >= _blendDuration)
                {
                    _previous = null;
                    _blend = 0f;
                    _blendDuration = 0f;
                }
            }
        }

        /// <summary>
        /// Samples both clips into separate buffers, blends them into _activePose, and then writes
        /// the result to the bones.
        /// </summary>
        private void ApplyPose()
        {
            if (_active == null) return;
            Sample(_active, _activeTime, _activePose);
            if (_previous != null && _blendDuration > 0f)
            {
                Sample(_previous, _previousTime, _previousPose);
                float weight = Mathf.Clamp01(_blend / _blendDuration);
                // A smoothstep curve, so the fade eases in and out. A linear weight of 0.25
                // becomes 0.15625, and 0.5 stays 0.5.
                weight = weight * weight * (3f - 2f * weight);
                for (int i = 0; i < _activePose.Length; i++)
                {
                    _activePose[i].Position = Vector3.Lerp(_previousPose[i].Position, _activePose[i].Position, weight);
                    _activePose[i].Rotation = Quaternion.Slerp(_previousPose[i].Rotation, _activePose[i].Rotation, weight);
                    _activePose[i].Scale = Vector3.Lerp(_previousPose[i].Scale, _activePose[i].Scale, weight);
                }
            }
            // Bones missing from the hierarchy are skipped, so their Transforms keep whatever
            // values they already had.
            for (int i = 0; i < _bones.Length; i++)
            {
                Transform bone = _bones[i];
                if (!bone) continue;
                bone.localPosition = _activePose[i].Position;
                bone.localRotation = _activePose[i].Rotation;
                bone.localScale = _activePose[i].Scale;
            }
        }

        /// <summary>
        /// Starts from the bind pose, so a bone or channel with no track in this clip holds its
        /// base value.
        /// </summary>
        private void Sample(ShadowFiendModelData.Clip clip, float time, BonePose[] pose)
        {
            for (int i = 0; i < _data.Bones.Length; i++)
            {
                var bone = _data.Bones[i];
                pose[i].Position = bone.BasePosition;
                pose[i].Rotation = bone.BaseRotation;
                pose[i].Scale = bone.BaseScale;
            }

            // Maps time to a fractional frame. For a 2 s clip with 30 frames, 0.5 s gives
            // normalized 0.25 and frame 7.25, so f0 is 7, f1 is 8 and t is 0.25. At the end, frame
            // 29 pairs with itself.
            float normalized = clip.Duration > 0.0001f ? Mathf.Clamp01(time / clip.Duration) : 0f;
            float frame = normalized * Mathf.Max(0, clip.FrameCount - 1);
            int f0 = Mathf.FloorToInt(frame);
            int f1 = Mathf.Min(f0 + 1, clip.FrameCount - 1);
            float t = frame - f0;
            foreach (ShadowFiendModelData.Track track in clip.Tracks)
            {
                int bone = track.Bone;
                if (bone < 0 || bone >= pose.Length) continue;
                if (track.Positions != null && track.Positions.Length > 0)
                {
                    // A single-key channel is constant, so both indices point to key 0 whatever
                    // the frame.
                    int id0 = track.Positions.Length == 1 ? 0 : f0;
                    int id1 = track.Positions.Length == 1 ? 0 : f1;
                    pose[bone].Position = Vector3.Lerp(track.Positions[id0], track.Positions[id1], t);
                }
                if (track.Rotations != null && track.Rotations.Length > 0)
                {
                    int id0 = track.Rotations.Length == 1 ? 0 : f0;
                    int id1 = track.Rotations.Length == 1 ? 0 : f1;
                    pose[bone].Rotation = Quaternion.Slerp(track.Rotations[id0], track.Rotations[id1], t);
                }
                if (track.Scales != null && track.Scales.Length > 0)
                {
                    int id0 = track.Scales.Length == 1 ? 0 : f0;
                    int id1 = track.Scales.Length == 1 ? 0 : f1;
                    pose[bone].Scale = Vector3.Lerp(track.Scales[id0], track.Scales[id1], t);
                }
            }
        }

        /// <summary>
        /// A mutable struct held in arrays, so writes through pose[i] update the element in place.
        /// </summary>
        private struct BonePose
        {
            public Vector3 Position;
            public Quaternion Rotation;
            public Vector3 Scale;
        }
    }

    /// <summary>
    /// A plain container filled by Parse and then only read by the animator.
    /// </summary>
    internal sealed class ShadowFiendModelData
    {
        internal sealed class Bone
        {
            public int Parent;
            public string Name;
            public Vector3 BasePosition;
            public Quaternion BaseRotation;
            public Vector3 BaseScale;
            public Matrix4x4 InverseBind;
        }

        internal sealed class Part
        {
            public string Name;
            public Vector3[] Positions;
            public Vector3[] Normals;
            public Vector2[] Uvs;
            public BoneWeight[] Weights;
            public int[] Indices;
            public byte[] ColorPng;
            public byte[] NormalPng;
        }

        internal sealed class Track
        {
            public int Bone;
            public Vector3[] Positions;
            public Quaternion[] Rotations;
            public Vector3[] Scales;
        }

        internal sealed class Clip
        {
            public string Name;
            public float Duration;
            public bool Loop;
            public int FrameCount;
            public Track[] Tracks;
        }

        internal Bone[] Bones;
        internal Part[] Parts;
        internal Clip[] Clips;
        /// <summary>
        /// Case-insensitive, matching the way FindClip and the animator's name comparisons treat
        /// clip names.
        /// </summary>
        internal readonly Dictionary<string, Clip> ClipsByName = new Dictionary<string, Clip>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A null or empty name, or an unknown one, returns null instead of throwing.
        /// </summary>
        internal Clip FindClip(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            Clip clip;
            return ClipsByName.TryGetValue(name, out clip) ? clip : null;
        }

        /// <summary>
        /// Sums the vertex counts of all non-null parts, and is 0 when Parts is null.
        /// </summary>
        internal int TotalVertexCount
        {
            get
            {
                int total = 0;
                if (Parts == null) return total;
                for (int i = 0; i < Parts.Length; i++)
                {
                    if (Parts[i] != null && Parts[i].Positions != null) total += Parts[i].Positions.Length;
                }
                return total;
            }
        }

        /// <summary>
        /// Reads, in order, a 4-byte signature, a version that must be 2, and then the bones, parts
        /// and clips, all little-endian through BinaryReader. A wrong signature or version throws
        /// InvalidDataException.
        /// </summary>
        internal static ShadowFiendModelData Parse(byte[] bytes)
        {
            using (var stream = new MemoryStream(bytes, false))
            using (var reader = new BinaryReader(stream, Encoding.UTF8, true))
            {
                byte[] magic = reader.ReadBytes(4);
                if (magic.Length != 4 || magic[0] != 'T' || magic[1] != 'H' || magic[2] != 'M' || magic[3] != '1')
                {
                    throw new InvalidDataException("ShadowFiend model has an unknown format.");
                }
                ushort version = reader.ReadUInt16();
                if (version != 2) throw new InvalidDataException("ShadowFiend model version " + version + " is not supported.");
                var result = new ShadowFiendModelData();
                // Counts are 16-bit, so there are at most 65535 bones, parts, clips, tracks or
                // vertices per part.
                int boneCount = reader.ReadUInt16();
                result.Bones = new Bone[boneCount];
                for (int i = 0; i < boneCount; i++)
                {
                    var bone = new Bone
                    {
                        Parent = reader.ReadInt16(),
                        Name = ReadString(reader),
                        BasePosition = ReadVector3(reader),
                        BaseRotation = ReadQuaternion(reader),
                        BaseScale = ReadVector3(reader)
                    };
                    // Reads the 16 floats row by row into the matrix.
                    var m = new Matrix4x4();
                    for (int row = 0; row < 4; row++)
                    {
                        for (int col = 0; col < 4; col++) m[row, col] = reader.ReadSingle();
                    }
                    bone.InverseBind = m;
                    result.Bones[i] = bone;
                }
                int partCount = reader.ReadUInt16();
                result.Parts = new Part[partCount];
                for (int i = 0; i < partCount; i++)
                {
                    var part = new Part { Name = ReadString(reader) };
                    int vertexCount = reader.ReadUInt16();
                    part.Positions = new Vector3[vertexCount];
                    part.Normals = new Vector3[vertexCount];
                    part.Uvs = new Vector2[vertexCount];
                    part.Weights = new BoneWeight[vertexCount];
                    for (int v = 0; v < vertexCount; v++)
                    {
                        part.Positions[v] = ReadVector3(reader);
                        part.Normals[v] = ReadVector3(reader);
                        part.Uvs[v] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                        byte b0 = reader.ReadByte();
                        byte b1 = reader.ReadByte();
                        byte b2 = reader.ReadByte();
                        byte b3 = reader.ReadByte();
                        float w0 = reader.ReadSingle();
                        float w1 = reader.ReadSingle();
                        float w2 = reader.ReadSingle();
                        float w3 = reader.ReadSingle();
                        // Weights are normalized to sum to 1, so 2, 1, 1, 0 becomes 0.5, 0.25,
                        // 0.25, 0. An all-zero set gives the first listed bone full weight.
                        float sum = w0 + w1 + w2 + w3;
                        if (sum > 0.0001f)
                        {
                            w0 /= sum; w1 /= sum; w2 /= sum; w3 /= sum;
                        }
                        else
                        {
                            w0 = 1f; w1 = w2 = w3 = 0f;
                        }
                        part.Weights[v] = new BoneWeight
                        {
                            boneIndex0 = b0, boneIndex1 = b1, boneIndex2 = b2, boneIndex3 = b3,
                            weight0 = w0, weight1 = w1, weight2 = w2, weight3 = w3
                        };
                    }
                    // The count is 32-bit, but each index is stored in 16 bits, which matches the
                    // 16-bit vertex count.
                    int indexCount = (int)reader.ReadUInt32();
                    part.Indices = new int[indexCount];
                    for (int index = 0; index < indexCount; index++) part.Indices[index] = reader.ReadUInt16();
                    // Kind 0 is the color image and kind 1 the normal map. Other kinds are read
                    // and discarded, and a later entry of the same kind replaces an earlier one.
                    byte textureCount = reader.ReadByte();
                    for (int texture = 0; texture < textureCount; texture++)
                    {
                        byte kind = reader.ReadByte();
                        int length = (int)reader.ReadUInt32();
                        byte[] pngBytes = reader.ReadBytes(length);
                        if (kind == 0) part.ColorPng = pngBytes;
                        else if (kind == 1) part.NormalPng = pngBytes;
                    }
                    result.Parts[i] = part;
                }
                int clipCount = reader.ReadUInt16();
                result.Clips = new Clip[clipCount];
                for (int i = 0; i < clipCount; i++)
                {
                    var clip = new Clip
                    {
                        Name = ReadString(reader),
                        Duration = reader.ReadSingle(),
                        Loop = reader.ReadByte() != 0,
                        FrameCount = reader.ReadUInt16()
                    };
                    int trackCount = reader.ReadUInt16();
                    clip.Tracks = new Track[trackCount];
                    for (int t = 0; t < trackCount; t++)
                    {
                        var track = new Track { Bone = reader.ReadUInt16() };
                        byte mask = reader.ReadByte();
                        // Bits 1, 2 and 4 mark which channels are present. Bits 8, 16 and 32 mark
                        // a channel as holding a single constant key instead of FrameCount keys.
                        if ((mask & 1) != 0) track.Positions = ReadVector3Array(reader, (mask & 8) != 0 ? 1 : clip.FrameCount);
                        if ((mask & 2) != 0) track.Rotations = ReadQuaternionArray(reader, (mask & 16) != 0 ? 1 : clip.FrameCount);
                        if ((mask & 4) != 0) track.Scales = ReadVector3Array(reader, (mask & 32) != 0 ? 1 : clip.FrameCount);
                        clip.Tracks[t] = track;
                    }
                    result.Clips[i] = clip;
                    // With duplicate names, the later clip wins the lookup while Clips keeps both.
                    result.ClipsByName[clip.Name] = clip;
                }
                return result;
            }
        }

        /// <summary>
        /// Strings are stored as a 16-bit byte length followed by that many bytes of UTF-8.
        /// </summary>
        private static string ReadString(BinaryReader reader)
        {
            int length = reader.ReadUInt16();
            return Encoding.UTF8.GetString(reader.ReadBytes(length));
        }

        private static Vector3 ReadVector3(BinaryReader reader)
        {
            return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }

        private static Quaternion ReadQuaternion(BinaryReader reader)
        {
            return new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }

        private static Vector3[] ReadVector3Array(BinaryReader reader, int count)
        {
            var values = new Vector3[count];
            for (int i = 0; i < count; i++) values[i] = ReadVector3(reader);
            return values;
        }

        private static Quaternion[] ReadQuaternionArray(BinaryReader reader, int count)
        {
            var values = new Quaternion[count];
            for (int i = 0; i < count; i++) values[i] = ReadQuaternion(reader);
            return values;
        }
    }
}
