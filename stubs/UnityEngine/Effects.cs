// Stand-in for the Unity engine, written for this plug-in's tests and example: ParticleSystem (settings as data, modules
// that write through to their system; no particles are simulated), curves and gradients, AudioSource / AudioClip and
// TextMesh as data.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace
    {
        Local,
        World,
        Custom,
    }

    public enum ParticleSystemShapeType
    {
        Sphere = 0,
        Hemisphere = 2,
        Cone = 4,
        Box = 5,
        Mesh = 6,
        Circle = 10,
    }

    public enum ParticleSystemOverlapAction
    {
        Ignore,
        Kill,
        Callback,
    }

    public enum ParticleSystemCurveMode
    {
        Constant,
        Curve,
        TwoCurves,
        TwoConstants,
    }

    public enum ParticleSystemGradientMode
    {
        Color,
        Gradient,
        TwoColors,
        TwoGradients,
        RandomColor,
    }

    public struct Keyframe
    {
        public float time;
        public float value;
        public float inTangent;
        public float outTangent;

        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
            inTangent = 0f;
            outTangent = 0f;
        }

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time;
            this.value = value;
            this.inTangent = inTangent;
            this.outTangent = outTangent;
        }
    }

    public class AnimationCurve
    {
        private Keyframe[] _keys;

        public AnimationCurve(params Keyframe[] keys)
        {
            _keys = keys == null ? new Keyframe[0] : (Keyframe[])keys.Clone();
            Array.Sort(_keys, (a, b) => a.time.CompareTo(b.time));
        }

        public Keyframe[] keys
        {
            get => (Keyframe[])_keys.Clone();
            set => _keys = value == null ? new Keyframe[0] : (Keyframe[])value.Clone();
        }

        public int length => _keys.Length;

        /// <summary>
        /// When timeStart equals timeEnd this stub still returns two keys with a zero slope,
        /// whereas Unity returns a curve holding the single key at timeStart; otherwise both give
        /// the end keys the slope between the two points as their inner tangents.
        /// </summary>
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float slope = timeEnd != timeStart ? (valueEnd - valueStart) / (timeEnd - timeStart) : 0f;
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, slope), new Keyframe(timeEnd, valueEnd, slope, 0f));
        }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    public class Gradient
    {
        private GradientColorKey[] _colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        private GradientAlphaKey[] _alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            _colorKeys = (GradientColorKey[])colorKeys.Clone();
            _alphaKeys = (GradientAlphaKey[])alphaKeys.Clone();
            Array.Sort(_colorKeys, (a, b) => a.time.CompareTo(b.time));
            Array.Sort(_alphaKeys, (a, b) => a.time.CompareTo(b.time));
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
    }

    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constant;
            public float curveMultiplier;
            public AnimationCurve curve;

            public MinMaxCurve(float constant)
            {
                mode = ParticleSystemCurveMode.Constant;
                this.constant = constant;
                curveMultiplier = 1f;
                curve = null;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                mode = ParticleSystemCurveMode.Curve;
                constant = 0f;
                curveMultiplier = multiplier;
                this.curve = curve;
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color;
            public Gradient gradient;

            public MinMaxGradient(Color color)
            {
                mode = ParticleSystemGradientMode.Color;
                this.color = color;
                gradient = null;
            }

            public MinMaxGradient(Gradient gradient)
            {
                mode = ParticleSystemGradientMode.Gradient;
                color = Color.white;
                this.gradient = gradient;
            }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        // The system's settings live here, so that Instantiate copies them with the component; the modules read and
        // write them.
        private bool _playing = true;
        private MinMaxGradient _startColor = new MinMaxGradient(Color.white);
        private ParticleSystemSimulationSpace _simulationSpace;
        private MinMaxCurve _startLifetime = 5f;
        private MinMaxCurve _startSpeed = 5f;
        private MinMaxCurve _startSize = 1f;
        private int _maxParticles = 1000;
        private bool _emissionEnabled = true;
        private MinMaxCurve _rateOverTime = 10f;
        private ParticleSystemShapeType _shapeType = ParticleSystemShapeType.Cone;
        private float _shapeAngle = 25f;
        private float _shapeRadius = 1f;
        private bool _triggerEnabled;
        private ParticleSystemOverlapAction _inside;
        private ParticleSystemOverlapAction _outside;
        private ParticleSystemOverlapAction _enter;
        private ParticleSystemOverlapAction _exit;
        private Component[] _triggerColliders = new Component[0];
        private bool _sizeOverLifetimeEnabled;
        private MinMaxCurve _sizeOverLifetime = 1f;
        private bool _colorOverLifetimeEnabled;
        private MinMaxGradient _colorOverLifetime = new MinMaxGradient(Color.white);
        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public TriggerModule trigger => new TriggerModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);

        public bool isPlaying => _playing && gameObject.activeInHierarchy;
        public void Stop() => Stop(true);

        public void Stop(bool withChildren)
        {
            _playing = false;
            if (withChildren)
            {
                foreach (ParticleSystem p in GetComponentsInChildren<ParticleSystem>(true))
                {
                    p._playing = false;
                }
            }
        }

        public struct MainModule
        {
            private readonly ParticleSystem _ps;

            internal MainModule(ParticleSystem ps)
            {
                _ps = ps;
            }

            public MinMaxGradient startColor { get => _ps._startColor; set => _ps._startColor = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => _ps._simulationSpace; set => _ps._simulationSpace = value; }
            public MinMaxCurve startLifetime { get => _ps._startLifetime; set => _ps._startLifetime = value; }
            public MinMaxCurve startSpeed { get => _ps._startSpeed; set => _ps._startSpeed = value; }
            public MinMaxCurve startSize { get => _ps._startSize; set => _ps._startSize = value; }
            public int maxParticles { get => _ps._maxParticles; set => _ps._maxParticles = value; }

            public float startLifetimeMultiplier
            {
                get => Multiplier(_ps._startLifetime);
                set => _ps._startLifetime = SetMultiplier(_ps._startLifetime, value);
            }
        }

        // A curve's multiplier: the constant for a constant curve, else the curve's scale.
        private static float Multiplier(MinMaxCurve c) => c.mode == ParticleSystemCurveMode.Constant ? c.constant : c.curveMultiplier;

        private static MinMaxCurve SetMultiplier(MinMaxCurve c, float value)
        {
            if (c.mode == ParticleSystemCurveMode.Constant)
            {
                c.constant = value;
            }
            else
            {
                c.curveMultiplier = value;
            }
            return c;
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem _ps;

            internal EmissionModule(ParticleSystem ps)
            {
                _ps = ps;
            }

            public bool enabled { get => _ps._emissionEnabled; set => _ps._emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => _ps._rateOverTime; set => _ps._rateOverTime = value; }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem _ps;

            internal ShapeModule(ParticleSystem ps)
            {
                _ps = ps;
            }

            public ParticleSystemShapeType shapeType { get => _ps._shapeType; set => _ps._shapeType = value; }
            public float angle { get => _ps._shapeAngle; set => _ps._shapeAngle = value; }
            public float radius { get => _ps._shapeRadius; set => _ps._shapeRadius = value; }
        }

        public struct TriggerModule
        {
            private readonly ParticleSystem _ps;

            internal TriggerModule(ParticleSystem ps)
            {
                _ps = ps;
            }

            public bool enabled { get => _ps._triggerEnabled; set => _ps._triggerEnabled = value; }
            public ParticleSystemOverlapAction inside { get => _ps._inside; set => _ps._inside = value; }
            public ParticleSystemOverlapAction outside { get => _ps._outside; set => _ps._outside = value; }
            public ParticleSystemOverlapAction enter { get => _ps._enter; set => _ps._enter = value; }
            public ParticleSystemOverlapAction exit { get => _ps._exit; set => _ps._exit = value; }

            // As in Unity, as many slots as are in use, plus one free.
            public int maxColliderCount => _ps._triggerColliders.Length + 1;

            public Component GetCollider(int index) =>
                index >= 0 && index < _ps._triggerColliders.Length ? _ps._triggerColliders[index] : null;

            public void SetCollider(int index, Component collider)
            {
                if (index < 0)
                {
                    return;
                }
                if (index >= _ps._triggerColliders.Length)
                {
                    Array.Resize(ref _ps._triggerColliders, index + 1);
                }
                _ps._triggerColliders[index] = collider;
            }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem _ps;

            internal SizeOverLifetimeModule(ParticleSystem ps)
            {
                _ps = ps;
            }

            public bool enabled { get => _ps._sizeOverLifetimeEnabled; set => _ps._sizeOverLifetimeEnabled = value; }
            public MinMaxCurve size { get => _ps._sizeOverLifetime; set => _ps._sizeOverLifetime = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem _ps;

            internal ColorOverLifetimeModule(ParticleSystem ps)
            {
                _ps = ps;
            }

            public bool enabled { get => _ps._colorOverLifetimeEnabled; set => _ps._colorOverLifetimeEnabled = value; }
            public MinMaxGradient color { get => _ps._colorOverLifetime; set => _ps._colorOverLifetime = value; }
        }
    }

    public class AudioClip : Object
    {
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        // How many one-shots were played, and the last one (nothing is heard here).
        [NonSerialized] public int oneShotCount;
        [NonSerialized] public AudioClip lastOneShot;

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        /// <summary>
        /// volumeScale is ignored and nothing is played; the call only counts the clip and
        /// remembers it. Unity plays the clip once at volumeScale times the source's volume,
        /// alongside whatever the source is already playing.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null)
            {
                return;
            }
            oneShotCount++;
            lastOneShot = clip;
        }
    }

    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter,
        UpperRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        LowerLeft,
        LowerCenter,
        LowerRight,
    }

    public enum TextAlignment
    {
        Left,
        Center,
        Right,
    }

    public sealed class TextMesh : Component
    {
        public string text = "";
        public TextAnchor anchor = TextAnchor.UpperLeft;
        public TextAlignment alignment = TextAlignment.Left;
        public float characterSize = 1f;
        public float lineSpacing = 1f;
        public Color color = Color.white;
    }
}
