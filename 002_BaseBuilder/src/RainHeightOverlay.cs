/*
 * Tells RainHeightOverlay when the game's rain mask controller may have changed its modifications.
 * It does so after every add or remove of a hippie modification. It also does so after
 * SetModificationState, unless that call is shown to have left the modification's state as it was.
 * The prefix records the modification's index and prior state, and the postfix compares the
 * current state against that record.
 */
using System;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Weather;
using Il2CppSystem.Collections.Generic;

namespace BaseBuilder;

[HarmonyPatch(typeof(MaskController), nameof(MaskController.SetModificationState))]
internal static class PlacedRainNativeModificationPatch
{
    private static void Prefix(MaskController __instance, MaskModificationData __0,
        out Modification __state)
    {
        __state = default;
        var modifications = __instance._modifications;
        var states = __instance._modificationStates;
        if (modifications == null || states == null || __0 == null) return;
        // IndexOf gives -1 for an unknown modification, and the bounds check also covers a states
        // array shorter than the list; either way the state stays default, with Known false.
        var index = modifications.IndexOf(__0);
        if (index >= 0 && index < states.Length)
            __state = new Modification(index, states[index], true);
    }
    private static void Postfix(MaskController __instance, Modification __state)
    {
        var states = __instance._modificationStates;
        // A missing record, an array now too short or a changed value all count as a change. Only
        // a known, unchanged state skips the notice, for example index 2 staying at 1.
        if (!__state.Known || states == null || __state.Index >= states.Length
            || states[__state.Index] != __state.Before)
            RainHeightOverlay.NativeSourceChanged();
    }
    private readonly record struct Modification(int Index, int Before, bool Known);
}

[HarmonyPatch(typeof(MaskController), nameof(MaskController.AddHippieModification))]
internal static class PlacedRainNativeAddModificationPatch
{
    private static void Postfix() => RainHeightOverlay.NativeSourceChanged();
}

[HarmonyPatch(typeof(MaskController), nameof(MaskController.RemoveHippieModification))]
internal static class PlacedRainNativeRemoveModificationPatch
{
    private static void Postfix() => RainHeightOverlay.NativeSourceChanged();
}
