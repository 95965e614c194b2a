namespace DaldaTia.Infrastructure.Settings;

public interface IDaldaTiaSettings
{
    /// <summary>Sets the values a first start, with no settings file yet, begins from.</summary>
    void InitializeDefaultSettings();

    /// <summary>Corrects loaded values that are no longer valid.</summary>
    void ValidateSettings();
}
