using System;
using System.Linq;

namespace BaseBuilder;

public static class BasePermissions
{
    // The host, the owner, or anyone on an unowned base is always allowed.
    // Access, renaming and automation stay with the owner; painting, removing and
    // building can be opened up to trusted players or everyone.
    public static bool Allows(Anchor a, string code, string action, bool host = false)
    {
        if (host || string.IsNullOrEmpty(a.OwnerCode) || a.OwnerCode == code) return true;
        if (action is "access" or "rename" or "automatic" or "automaticbase") return false;
        BaseAccess level = action == "paint" ? a.PaintAccess
            : action is "remove" or "restore" ? a.RemoveAccess : a.BuildAccess;
        // The trusted list is a plain comma split with no trimming, so a code stored with a space
        // next to its comma will not match.
        return level == BaseAccess.Everyone || (level == BaseAccess.Trusted && a.TrustedPlayers.Split(',').Contains(code));
    }
}
