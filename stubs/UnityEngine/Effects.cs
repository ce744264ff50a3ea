// Stand-in for the engine's effects (ParticleSystem, LineRenderer, AudioSource, Animator): they hold their settings, nothing plays.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemStopAction { None, Disable, Destroy, Callback }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }

    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constant;
            public MinMaxCurve(float constant) { this.constant = constant; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }
        public struct MinMaxGradient
        {
            public Color color; public Gradient gradient;
            public MinMaxGradient(Color color) { this.color = color; gradient = null; }
            public MinMaxGradient(Gradient gradient) { color = Color.white; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }
        internal sealed class Settings
        {
            public bool loop = true, playOnAwake = true, emission = true, shape = true, fade, collision, trigger;
            public float duration = 5f; public int maxParticles = 1000;
            public ParticleSystemSimulationSpace space; public MinMaxCurve gravity; public MinMaxGradient startColor = Color.white;
            public ParticleSystemStopAction stopAction; public MinMaxGradient fadeColor;
        }
        internal Settings m_settings = new Settings();
        private readonly List<EmitParams> m_particles = new List<EmitParams>();
        public bool isPlaying { get; private set; }
        public int particleCount => m_particles.Count;

        public struct MainModule
        {
            internal Settings s;
            public bool loop { get => s.loop; set => s.loop = value; }
            public float duration { get => s.duration; set => s.duration = value; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.space; set => s.space = value; }
            public MinMaxCurve gravityModifier { get => s.gravity; set => s.gravity = value; }
            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
            public ParticleSystemStopAction stopAction { get => s.stopAction; set => s.stopAction = value; }
        }
        public struct EmissionModule { internal Settings s; public bool enabled { get => s.emission; set => s.emission = value; } }
        public struct ShapeModule { internal Settings s; public bool enabled { get => s.shape; set => s.shape = value; } }
        public struct CollisionModule { internal Settings s; public bool enabled { get => s.collision; set => s.collision = value; } }
        public struct TriggerModule { internal Settings s; public bool enabled { get => s.trigger; set => s.trigger = value; } }
        public struct ColorOverLifetimeModule
        {
            internal Settings s;
            public bool enabled { get => s.fade; set => s.fade = value; }
            public MinMaxGradient color { get => s.fadeColor; set => s.fadeColor = value; }
        }
        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public Color32 startColor { get; set; }
            public float startLifetime { get; set; }
            public float startSize { get; set; }
            public float rotation { get; set; }
        }

        public MainModule main => new MainModule { s = m_settings };
        public EmissionModule emission => new EmissionModule { s = m_settings };
        public ShapeModule shape => new ShapeModule { s = m_settings };
        public CollisionModule collision => new CollisionModule { s = m_settings };
        public TriggerModule trigger => new TriggerModule { s = m_settings };
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule { s = m_settings };

        public void Play(bool withChildren = true) { isPlaying = true; if (withChildren) foreach (var p in GetComponentsInChildren<ParticleSystem>(true)) if (p != this) p.isPlaying = true; }
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            isPlaying = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) m_particles.Clear();
            if (withChildren) foreach (var p in GetComponentsInChildren<ParticleSystem>(true)) if (p != this) p.Stop(false, stopBehavior);
        }
        /// <summary>
        /// withChildren is ignored and only this system is cleared, unlike Unity, where Clear(true)
        /// also clears the child systems.
        /// </summary>
        public void Clear(bool withChildren = true) => m_particles.Clear();
        /// <summary>
        /// Emitted entries are only stored, up to maxParticles, and never age or die, so
        /// particleCount falls only on Clear or on a Stop with StopEmittingAndClear; in Unity
        /// particles expire after their lifetime.
        /// </summary>
        public void Emit(EmitParams emitParams, int count) { for (int i = 0; i < count && m_particles.Count < m_settings.maxParticles; i++) m_particles.Add(emitParams); }
        public void Emit(int count) { for (int i = 0; i < count && m_particles.Count < m_settings.maxParticles; i++) m_particles.Add(new EmitParams { position = transform.position }); }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
    }

    public enum LineAlignment { View, TransformZ }
    public class LineRenderer : Renderer
    {
        private Vector3[] m_positions = new Vector3[0];
        public int positionCount { get => m_positions.Length; set => System.Array.Resize(ref m_positions, value); }
        public void SetPosition(int index, Vector3 position) => m_positions[index] = position;
        public Vector3 GetPosition(int index) => m_positions[index];
        /// <summary>
        /// This replaces the array, so positionCount becomes positions.Length, unlike Unity, where
        /// SetPositions writes into the existing positionCount entries and positionCount must be
        /// set first.
        /// </summary>
        public void SetPositions(Vector3[] positions) { m_positions = (Vector3[])positions.Clone(); }
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; }
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioSourceCurveType { CustomRolloff, SpatialBlend, ReverbZoneMix, Spread }
    public sealed class AudioClip : Object { public float length { get; set; } }
    public class AudioMixerGroup : Object { }
    public class AudioSource : Behaviour
    {
        private readonly Dictionary<AudioSourceCurveType, AnimationCurve> m_curves = new Dictionary<AudioSourceCurveType, AnimationCurve>();
        private float m_playedAt = float.NegativeInfinity;
        public AudioClip clip { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float spread { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public int priority { get; set; } = 128;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public AudioRolloffMode rolloffMode { get; set; }
        /// <summary>
        /// Nothing plays here: a non-looping source counts as playing for clip.length divided by
        /// pitch (floored at 0.01) after Play, so a 2-second clip at pitch 2 reports true for 1
        /// second of Time.time, and a looping one stays true until Stop.
        /// </summary>
        public bool isPlaying => clip != null && (loop ? m_playedAt > float.NegativeInfinity : Time.time < m_playedAt + clip.length / System.Math.Max(pitch, 0.01f));
        public void Play() => m_playedAt = Time.time;
        public void Stop() => m_playedAt = float.NegativeInfinity;
        /// <summary>
        /// This replaces clip and restarts the source, unlike Unity, where PlayOneShot plays c
        /// without changing clip or stopping what is already playing.
        /// </summary>
        public void PlayOneShot(AudioClip c) { clip = c; Play(); }
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => m_curves[type] = curve;
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => m_curves.TryGetValue(type, out var c) ? c : new AnimationCurve();
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<string, object> m_params = new Dictionary<string, object>();
        public float speed { get; set; } = 1f;
        public void SetTrigger(string name) => m_params[name] = true;
        public void SetBool(string name, bool value) => m_params[name] = value;
        public bool GetBool(string name) => m_params.TryGetValue(name, out var v) && v is bool b && b;
        public void SetFloat(string name, float value) => m_params[name] = value;
        public float GetFloat(string name) => m_params.TryGetValue(name, out var v) && v is float f ? f : 0f;
    }
}
