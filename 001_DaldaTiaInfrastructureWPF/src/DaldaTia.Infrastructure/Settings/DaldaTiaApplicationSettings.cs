/*
 * Keeps one settings object of type T for the application in a per-user JSON file. A derived class
 * is built with company and application names, passed to Initialize, then LoadSettings fills
 * MySettings; until then MySettings is a fresh T with no defaults applied. SaveSettings creates
 * the folder and writes through DaldaTiaAtomicFileWriter as indented UTF-8 without a byte-order
 * mark.
 */
using System.Text.Json;
using DaldaTia.Infrastructure.Classes;
using DaldaTia.Infrastructure.Extensions;

namespace DaldaTia.Infrastructure.Settings;

/// <summary>
/// The application's settings registry: one instance, set by <see cref="Initialize"/>, that keeps
/// <see cref="MySettings"/> as JSON in the application's settings folder.
/// </summary>
public abstract class DaldaTiaApplicationSettings<T> where T : DaldaTiaSettingsBase<T>, IDaldaTiaSettings, new()
{
    private const string SETTINGS_FILE_NAME = "Settings.json";

    protected DaldaTiaApplicationSettings(string companyName, string appName, DaldaTiaSettingsLocationOptions location)
    {
        // Only RoamingAppData is mapped; any other value, such as a cast integer, throws, so the
        // constructor fails.
        MySettingsFolderPath = location switch
        {
            DaldaTiaSettingsLocationOptions.RoamingAppData =>
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), companyName, appName),

            _ => throw new ArgumentOutOfRangeException(nameof(location), location, null)
        };
    }

    public static DaldaTiaApplicationSettings<T> Instance { get; private set; }

    public static DaldaTiaApplicationSettings<T> Current => Instance;

    public T MySettings { get; private set; } = new T();

    public string MySettingsFolderPath { get; }

    private string MySettingsFilePath => Path.Combine(MySettingsFolderPath, SETTINGS_FILE_NAME);

    public static void Initialize(DaldaTiaApplicationSettings<T> instance)
    {
        Instance = instance;
    }

    /// <summary>Reads the settings file, or starts from the defaults when there is none, then validates.</summary>
    public void LoadSettings()
    {
        if (File.Exists(MySettingsFilePath))
        {
            // A file whose JSON is null gives a fresh T, and this path never calls
            // InitializeDefaultSettings.
            MySettings = JsonSerializer.Deserialize<T>(File.ReadAllText(MySettingsFilePath)) ?? new T();
        }
        else
        {
            MySettings = new T();
            MySettings.InitializeDefaultSettings();
        }

        MySettings.ValidateSettings();
    }

    public void SaveSettings()
    {
        Directory.CreateDirectory(MySettingsFolderPath);
        DaldaTiaAtomicFileWriter.WriteAllText(
            MySettingsFilePath,
            JsonSerializer.Serialize(MySettings, new JsonSerializerOptions { WriteIndented = true }),
            FileEncodingStyle.Utf8NoBom);
    }

    /// <summary>
    /// A copy made through JSON, so edits to it leave MySettings unchanged.
    /// </summary>
    public T DeepClone() => MySettings.DeepClone();
}
