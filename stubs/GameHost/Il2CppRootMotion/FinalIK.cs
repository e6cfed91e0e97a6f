// Stand-in for the inverse-kinematics library's namespace: the mod imports it but takes nothing from it.
namespace Il2CppRootMotion.FinalIK { internal static class Imported { } }
