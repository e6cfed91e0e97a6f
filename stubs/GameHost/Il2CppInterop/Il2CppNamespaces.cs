// Stand-in for Il2CppInterop namespaces that the mod imports but takes nothing from.
namespace Il2CppInterop.Runtime.Runtime { internal static class Imported { } }
namespace Il2CppInterop.Runtime.InteropTypes.Fields { internal static class Imported { } }
namespace Il2CppInterop.Runtime.Attributes { internal static class Imported { } }
namespace Il2CppInterop.Runtime.Injection { internal static class Imported { } }
