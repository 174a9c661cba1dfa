namespace GalveVik.Client;

/// <summary>The applications a machine publishes, as the app picker lists them.</summary>
public static class PublishedAppsClient
{
    /// <summary>One published slot; IconUrl is a portal path or an absolute URL of its PNG.</summary>
    public sealed record PublishedApp(int Slot, string Name, string? IconUrl);
}
