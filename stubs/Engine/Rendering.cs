// Stand-in for UnityEngine's renderers, materials, lights, particles, audio, animators and cameras:
// plain holders of what the code sets and reads (nothing is drawn or played), and AssetBundle, where
// any existing file loads as a bundle holding one empty GameObject prefab named after the file.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public sealed class Material : Object
    {
        private static readonly string[] DefaultProperties = { "_Color", "_BaseColor" };

        public Material(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// This is true only for these two names, whatever the shader; in Unity the answer depends
        /// on the material's shader.
        /// </summary>
        public bool HasProperty(string propertyName) => Array.IndexOf(DefaultProperties, propertyName) >= 0;
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();

        public void Clear() => _colors.Clear();
        public void SetColor(string propertyName, Color value) => _colors[propertyName] = value;

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            _colors.Clear();
            foreach (KeyValuePair<string, Color> pair in other._colors)
            {
                _colors[pair.Key] = pair.Value;
            }
        }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        private readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();

        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.CopyFrom(_block);
        public void SetPropertyBlock(MaterialPropertyBlock properties) => _block.CopyFrom(properties);
    }

    public class MeshRenderer : Renderer
    {
    }

    public enum LightType
    {
        Spot,
        Directional,
        Point
    }

    public sealed class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public float range = 10f;
        public float intensity = 1f;
    }

    public sealed class AudioClip : Object
    {
    }

    public sealed class AudioSource : Behaviour
    {
        public bool playOnAwake = true;
        public float spatialBlend;
        public float volume = 1f;

        public void Stop()
        {
        }
    }

    public sealed class AudioLowPassFilter : Behaviour
    {
    }

    public sealed class Camera : Behaviour
    {
    }

    public sealed class ParticleSystem : Component
    {
        private bool _loop = true;
        private bool _playOnAwake = true;
        private MinMaxCurve _startLifetime = new MinMaxCurve(5f);
        private MinMaxCurve _startSpeed = new MinMaxCurve(5f);
        private MinMaxCurve _startSize = new MinMaxCurve(1f);
        private int _maxParticles = 1000;
        private bool _emissionEnabled = true;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);

        public struct MinMaxCurve
        {
            public float constant;

            public MinMaxCurve(float constant)
            {
                this.constant = constant;
            }
        }

        /// <summary>Like Unity's modules, a copy of the struct still writes to its particle system.</summary>
        public struct MainModule
        {
            private readonly ParticleSystem _system;

            internal MainModule(ParticleSystem system)
            {
                _system = system;
            }

            public bool loop { get => _system._loop; set => _system._loop = value; }
            public bool playOnAwake { get => _system._playOnAwake; set => _system._playOnAwake = value; }
            public MinMaxCurve startLifetime { get => _system._startLifetime; set => _system._startLifetime = value; }
            public MinMaxCurve startSpeed { get => _system._startSpeed; set => _system._startSpeed = value; }
            public MinMaxCurve startSize { get => _system._startSize; set => _system._startSize = value; }
            public int maxParticles { get => _system._maxParticles; set => _system._maxParticles = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem _system;

            internal EmissionModule(ParticleSystem system)
            {
                _system = system;
            }

            public bool enabled { get => _system._emissionEnabled; set => _system._emissionEnabled = value; }
        }
    }

    public struct AnimatorStateInfo
    {
        public float normalizedTime;
    }

    /// <summary>
    /// Every state lasts one second: normalizedTime counts from the last parameter change, so a death
    /// state set by a trigger finishes a second later.
    /// </summary>
    public sealed class Animator : Behaviour
    {
        private float _stateStartedAt;

        /// <summary>
        /// The parameter and the value are ignored, so any call restarts the state clock, even one
        /// that changes nothing.
        /// </summary>
        public void SetBool(string parameter, bool value) => _stateStartedAt = Time.time;

        public void SetTrigger(string parameter) => _stateStartedAt = Time.time;

        /// <summary>
        /// This is always false in this stub, whereas Unity reports true while a transition blends
        /// between states.
        /// </summary>
        public bool IsInTransition(int layerIndex) => false;

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) =>
            new AnimatorStateInfo { normalizedTime = Time.time - _stateStartedAt };
    }

    public sealed class AssetBundle : Object
    {
        private readonly GameObject _prefab;

        private AssetBundle(GameObject prefab)
        {
            _prefab = prefab;
        }

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path))
            {
                Debug.LogError($"Unable to open archive file: {path}");
                return null;
            }

            string prefabName = Path.GetFileNameWithoutExtension(path);
            return new AssetBundle(new GameObject(prefabName, true)) { name = Path.GetFileName(path) };
        }

        public T LoadAsset<T>(string assetName) where T : Object =>
            string.Equals(assetName, _prefab.name, StringComparison.OrdinalIgnoreCase) ? _prefab as T : null;

        public T[] LoadAllAssets<T>() where T : Object => _prefab is T asset ? new[] { asset } : Array.Empty<T>();

        /// <summary>With false, assets already loaded stay usable.</summary>
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
            {
                _prefab.destroyed = true;
            }

            destroyed = true;
        }
    }
}
