using System;
using System.Collections.Generic;

namespace BaseBuilder
{
    // Maps each Anchor to its property code and remembers one interior-light switch per property code.
    internal sealed class BaseLightGroups
    {
        private readonly Dictionary<string, string> _anchorProperties = new(StringComparer.Ordinal);
        private readonly Dictionary<string, bool> _switches = new(StringComparer.Ordinal);

        internal BaseLightGroups(World world)
        {
            if (world == null) return;
            foreach (var anchor in world.Anchors)
            {
                // A repeated anchor Id keeps the last property code seen.
                _anchorProperties[anchor.Id] = anchor.PropertyCode;
                // Only the first anchor seen for a property code sets its switch; later anchors
                // sharing that code never change it.
                if (!_switches.ContainsKey(anchor.PropertyCode))
                    _switches.Add(anchor.PropertyCode, anchor.InteriorLightsOn);
            }
        }

        // The group code to seat the door/light pair in and whether it comes up interior. The
        // first-surveyed switch wins for a property code; an unknown code comes up interior.
        internal (string Code, bool On) Resolve(string anchorId, string nativePropertyCode)
        {
            // An anchor's own property code takes precedence over the game's native code.
            var code = _anchorProperties.TryGetValue(anchorId, out var own)
                ? own
                : nativePropertyCode ?? "";
            // When the code has no recorded switch, including the empty code used for a null
            // native code, the lights come up interior; a recorded false is the only way to start
            // them off.
            return (code, !_switches.TryGetValue(code, out var on) || on);
        }
    }
}
