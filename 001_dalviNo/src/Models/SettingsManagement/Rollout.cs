/*
 * How a managed setting rolls out, written to JSON by member name rather than by number.
 */
using System.Text.Json.Serialization;

namespace dalviNo.Models.SettingsManagement;


[JsonConverter(typeof(JsonStringEnumConverter))]
public enum Rollout : byte
{
    UpdateDefault = 0,
    ForcedButEditable = 0x01,
    ForcedAndNotEditable = 0x02,
}
