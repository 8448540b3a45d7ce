using Foundation;

namespace drabeRa.Services;

// Exposes the App Group container path to shared code, which otherwise has no
// way to reach native Foundation APIs.
public static class AppGroupBridge
{
    public const string Identifier = "group.de.selvetro.ralnonoStickies";

    /// <summary>
    /// Returns null when the container cannot be resolved or the lookup throws, so callers must
    /// handle a missing container.
    /// </summary>
    public static string? ContainerPath()
    {
        try
        {
            return NSFileManager.DefaultManager.GetContainerUrl(Identifier)?.Path;
        }
        catch
        {
            return null;
        }
    }
}
