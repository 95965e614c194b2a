namespace DaldaTia.Infrastructure.Settings;

public enum DaldaTiaSettingsLocationOptions
{
    /// <summary>The user's roaming application-data folder, then company, then application.</summary>
    RoamingAppData
}
