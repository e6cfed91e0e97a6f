namespace BaseBuilder;

/// <summary>
/// Shared helpers BaseLighting imports with <c>using static</c>. Everything it calls now lives in
/// BaseLighting itself or in the host, so nothing is left here.
/// </summary>
internal static class BaseHelpers
{
}
