// Stand-in for MelonLoader's mod classes: the loaded mod's identity, log, Harmony instance and the lifecycle calls.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace MelonLoader
{
    public abstract class MelonBase
    {
        public MelonInfoAttribute Info { get; private set; }
        public MelonLogger.Instance LoggerInstance { get; private set; }
        public HarmonyLib.Harmony HarmonyInstance { get; private set; }
        public MelonAssembly MelonAssembly { get; private set; }

        // What the loader does before OnInitializeMelon: the preferences file read (as at its start), identity from the
        // assembly's MelonInfo, a log and a Harmony instance.
        protected void Load(Assembly assembly)
        {
            // Every Register clears all categories made so far and rereads the file; MelonLoader
            // reads preferences once and keeps earlier mods' categories.
            MelonPreferences.Load();
            Info = assembly.GetCustomAttribute<MelonInfoAttribute>() ?? throw new InvalidOperationException(assembly.GetName().Name + " has no MelonInfo");
            LoggerInstance = new MelonLogger.Instance(Info.Name);
            HarmonyInstance = new HarmonyLib.Harmony(assembly.FullName);
            MelonAssembly = new MelonAssembly(assembly);
        }

        public virtual void OnInitializeMelon() { }
        public virtual void OnDeinitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnLateUpdate() { }
    }

    public abstract class MelonTypeBase<T> : MelonBase where T : MelonTypeBase<T>
    {
        private static readonly List<T> Registered = new();
        public static IReadOnlyList<T> RegisteredMelons => Registered;

        public void Register(Assembly assembly)
        {
            Load(assembly);
            Registered.Add((T)this);
        }
    }

    public abstract class MelonMod : MelonTypeBase<MelonMod>
    {
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnSceneWasUnloaded(int buildIndex, string sceneName) { }
    }

    public abstract class MelonPlugin : MelonTypeBase<MelonPlugin> { }

    // The loader's Harmony build has UnpatchSelf; here it removes every patch made under the instance's id.
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this HarmonyLib.Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }

    public sealed class MelonAssembly
    {
        public MelonAssembly(Assembly assembly) => Assembly = assembly;
        public Assembly Assembly { get; }
        public string Location => Assembly.Location;
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        {
            SystemType = type; Name = name; Version = version; Author = author; DownloadLink = downloadLink;
        }
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
        public string DownloadLink { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
        public MelonGameAttribute(string developer = null, string name = null) { Developer = developer; Name = name; }
        public string Developer { get; }
        public string Name { get; }
    }
}
