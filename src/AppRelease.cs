/// <summary>
/// Holds the application's release version as a compile-time constant string.
/// </summary>
internal static class AppRelease { public const string Version="1.5.2"; }
