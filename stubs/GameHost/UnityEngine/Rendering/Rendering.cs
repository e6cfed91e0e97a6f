// Stand-in for UnityEngine.Rendering, .Rendering.Universal and .VFX: enums and plain holders; GPU readback has no GPU to read from.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum IndexFormat { UInt16, UInt32 }
    public enum VertexAttribute { Position, Normal, TexCoord0 }
    public enum VertexAttributeFormat { Float32, Float16, UNorm8, SNorm8, UNorm16, SNorm16, UInt8, SInt8, UInt16, SInt16, UInt32, SInt32 }
    /// <summary>
    /// In this stub Always has the value 0, but in Unity it is 8, after Disabled and the other
    /// comparisons, so stored numbers do not match the engine's.
    /// </summary>
    public enum CompareFunction { Always }
    public enum CullMode { Off }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture }
    public enum LightProbeUsage { Off }
    public enum ReflectionProbeUsage { BlendProbesAndSkybox }
    public enum ReflectionProbeMode { Realtime }
    public enum ReflectionProbeRefreshMode { ViaScripting }
    public enum ReflectionProbeTimeSlicingMode { NoTimeSlicing }
    public enum ReflectionProbeClearFlags { SolidColor }
    public enum AmbientMode { Trilight }
    public enum DefaultReflectionMode { Skybox }

    public struct SubMeshDescriptor { public int indexStart, indexCount, baseVertex; public Bounds bounds; }

    public struct AsyncGPUReadbackRequest
    {
        public bool hasError { get; internal set; }
        public int width { get; internal set; }
        public int height { get; internal set; }
        public int layerDataSize { get; internal set; }
        /// <summary>
        /// In this stub this gives IntPtr.Zero for any layer, whereas Unity gives a pointer to that
        /// layer's read-back data.
        /// </summary>
        public IntPtr GetDataRaw(int layer) => IntPtr.Zero;
    }

    public static class AsyncGPUReadback
    {
        // Nothing is ever drawn, so a readback completes at once with an error.
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat dstFormat, Il2CppSystem.Action<AsyncGPUReadbackRequest> callback)
        {
            var request = new AsyncGPUReadbackRequest { hasError = true };
            callback?.Invoke(request);
            return request;
        }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public class UniversalAdditionalLightData : MonoBehaviour
    {
        public bool usePipelineSettings { get; set; } = true;
    }
}

namespace UnityEngine.VFX
{
    public class VisualEffect : Behaviour
    {
        private readonly Dictionary<string, object> _exposed = new();
        public bool HasTexture(string name) => _exposed.TryGetValue(name, out var v) && v is Texture;
        public Texture GetTexture(string name) => _exposed.TryGetValue(name, out var v) ? v as Texture : null;
        public void SetTexture(string name, Texture t) => _exposed[name] = t;
        public float GetFloat(string name) => _exposed.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public Vector2 GetVector2(string name) => _exposed.TryGetValue(name, out var v) && v is Vector2 f ? f : default;
    }
}
