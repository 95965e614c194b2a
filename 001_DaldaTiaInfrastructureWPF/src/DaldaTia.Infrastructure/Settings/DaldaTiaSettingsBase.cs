using System.Text.Json;

namespace DaldaTia.Infrastructure.Settings;

public abstract class DaldaTiaSettingsBase<T> where T : DaldaTiaSettingsBase<T>
{
    /// <summary>A copy that shares nothing with this one, made through its JSON form.</summary>
    public T DeepClone() => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize((T)this))!;
}
