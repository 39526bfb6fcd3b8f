namespace HighspeedMonitor;

/// <summary>Holds the application settings.</summary>
public static class ProgramState
{
    /// <summary>
    /// Shared by every window, so replacing the instance changes settings for all readers.
    /// </summary>
    public static AppSettings Settings { get; set; } = new();
}
