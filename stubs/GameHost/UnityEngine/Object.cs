// Stand-in for UnityEngine.Object and the scene object bases (GameObject, Component, Behaviour, MonoBehaviour).
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        public string name { get; set; } = "";
    }

    public class Component : Object
    {
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public sealed class GameObject : Object
    {
    }

    public class Transform : Component
    {
    }
}
