/*
 * Finds out whether the process runs under Wine by looking up an ntdll export through kernel32
 * and, when it exists, calls it to read the Wine version string. The outcome and the version are
 * cached in static fields after the first successful check, and Version reads Detected first, so
 * it returns an empty string when not under Wine.
 */
using System.Runtime.InteropServices;
using MelonLoader;
using Il2Cpp;
using Il2CppScheduleOne.Audio;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.Core.Services;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Level;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.UI;
using UnityEngine;
using UnityEngine.UI;
using UnityObject = UnityEngine.Object;
using Il2CppFishNet.Connection;
using Il2CppFishNet.Serializing;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Attributes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace BaseBuilder;

static partial class WinePlatform
{
    static string _version = "";
    /// <summary>
    /// Null means detection has not finished yet.
    /// </summary>
    static bool? _detected;

    [DllImport("kernel32", CharSet = CharSet.Ansi)]
    static extern nint GetModuleHandleA(string name);
    [DllImport("kernel32", CharSet = CharSet.Ansi)]
    static extern nint GetProcAddress(nint module, string name);
    /// <summary>
    /// Describes the export as a cdecl function that takes no arguments and returns a pointer to an
    /// ANSI string.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate nint VersionCall();

    /// <summary>
    /// Wine's ntdll exports wine_get_version; Windows' does not. Checked once; where there is no
    /// kernel32 at all, this is not Wine either.
    /// </summary>
    internal static bool Detected
    {
        get
        {
            if (_detected is bool known) return known;
            try
            {
                nint call = GetProcAddress(GetModuleHandleA("ntdll.dll"), "wine_get_version");
                // A null string pointer becomes an empty version.
                if (call != 0) _version = Marshal.PtrToStringAnsi(Marshal.GetDelegateForFunctionPointer<VersionCall>(call)()) ?? "";
                _detected = call != 0;
            }
            catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { _detected = false; }
            return _detected.Value;
        }
    }

    internal static string Version => Detected ? _version : "";
}
