// Stand-in for the game's weather: the environment manager with its enclosures, weather volumes, rain controllers and the rain mask. Nothing is drawn.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Core.Weather;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Effects;
using Il2CppSystem.Collections.Generic;
using UnityEngine;
using UnityEngine.VFX;

namespace Il2CppScheduleOne.Core.Weather
{
    // A box (centre and size in the object's space) that counts as indoors.
    public class BasicEnclosure : MonoBehaviour
    {
        public Vector3 _center { get; set; }
        public Vector3 _size { get; set; }
        public bool _isBlendZone { get; set; }
        public int _collisionLayers { get; set; }
    }

    public class WeatherEnclosure : MonoBehaviour
    {
        public List<BasicEnclosure> _enclosures { get; set; } = new();
        public float _stereoPanLimit { get; set; }
        public float _blendChangeSpeed { get; set; }
    }

    public class RainSettings : Il2CppSystem.Object { }
}

namespace Il2CppScheduleOne.Effects
{
    public class VFXEffectHandler : MonoBehaviour
    {
        public List<VisualEffect> _visualEffects { get; set; } = new();
    }
}

namespace Il2CppScheduleOne.Weather
{
    // Cover and rain height follow from the registered enclosures' boxes.
    public class EnvironmentManager : NetworkSingleton<EnvironmentManager>
    {
        public List<WeatherEnclosure> _weatherEnclosures { get; set; } = new();

        public void RegisterWeatherEnclosure(WeatherEnclosure enclosure) { if (!_weatherEnclosures.Contains(enclosure)) _weatherEnclosures.Add(enclosure); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsPositionUnderCover(Vector3 position) => Cover(position, out var top) && position.y <= top;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetHeightFromPosition(Vector3 position) => Cover(position, out var top) ? top : float.MinValue;

        // The highest enclosure top whose box spans the position's X and Z, and whose bottom is below it.
        private bool Cover(Vector3 position, out float top)
        {
            top = float.MinValue;
            foreach (var enclosure in _weatherEnclosures)
            {
                if (enclosure == null || enclosure._enclosures == null) continue;
                foreach (var box in enclosure._enclosures)
                {
                    if (box == null) continue;
                    var local = box.transform.InverseTransformPoint(position) - box._center;
                    var half = box._size * 0.5f;
                    if (Mathf.Abs(local.x) > half.x || Mathf.Abs(local.z) > half.z || local.y < -half.y) continue;
                    top = Mathf.Max(top, box.transform.TransformPoint(box._center + Vector3.up * half.y).y);
                }
            }
            return top > float.MinValue;
        }
    }

    public class MaskModificationData : Il2CppSystem.Object { }

    // The rain mask: its texture and the modifications with their on/off states.
    public class MaskController : MonoBehaviour
    {
        public Texture2D MaskTexture { get; set; }
        public List<MaskModificationData> _modifications { get; set; } = new();
        public Il2CppStructArray<int> _modificationStates { get; set; } = new(0);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetModificationState(MaskModificationData modification, int state)
        {
            var index = _modifications.IndexOf(modification);
            if (index >= 0 && index < _modificationStates.Length) _modificationStates[index] = state;
            ConvertHeightToArray();
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddHippieModification(MaskModificationData modification)
        {
            _modifications.Add(modification);
            var states = new int[_modifications.Count];
            for (var i = 0; i < _modificationStates.Length && i < states.Length; i++) states[i] = _modificationStates[i];
            _modificationStates = new Il2CppStructArray<int>(states);
            ConvertHeightToArray();
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveHippieModification(MaskModificationData modification)
        {
            var index = _modifications.IndexOf(modification);
            if (index < 0) return;
            _modifications.RemoveAt(index);
            var states = new int[_modifications.Count];
            for (int i = 0, j = 0; i < _modificationStates.Length; i++) if (i != index && j < states.Length) states[j++] = _modificationStates[i];
            _modificationStates = new Il2CppStructArray<int>(states);
            ConvertHeightToArray();
        }
        [MethodImpl(MethodImplOptions.NoInlining)] private void ConvertHeightToArray() { }
    }

    public class RainController : MonoBehaviour
    {
        public List<VFXEffectHandler> visualEffects { get; set; } = new();
        public WeatherVolume Volume { get; private set; }
        public RainSettings Settings { get; private set; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialise(WeatherVolume volume, RainSettings settings) { Volume = volume; Settings = settings; }
    }

    public class WeatherVolume : MonoBehaviour
    {
        public RainController _rainController { get; set; }
    }
}
