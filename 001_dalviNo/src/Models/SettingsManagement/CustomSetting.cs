using System.Text.Json;

namespace dalviNo.Models.SettingsManagement;

/// <summary>
/// One setting of the custom settings file: the name of a user setting, how it is rolled out and
/// its value as written in the file (true/false, a number, a string, or any JSON for other types).
/// </summary>
public class CustomSetting
{
    public string Name { get; set; } = string.Empty;
    public Rollout Rollout { get; set; }
    public JsonElement Value { get; set; }

    /// <summary>
    /// True if the value is a JSON true or false.
    /// </summary>
    public bool TryGetBoolean(out bool value)
    {
        value = Value.ValueKind == JsonValueKind.True;
        return Value.ValueKind == JsonValueKind.True || Value.ValueKind == JsonValueKind.False;
    }

    /// <summary>
    /// The value if it is a JSON string, otherwise null.
    /// </summary>
    public string? GetString()
    {
        return Value.ValueKind == JsonValueKind.String ? Value.GetString() : null;
    }
}
