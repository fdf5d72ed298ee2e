namespace dalviNo.Models.RallaRen;

/// <summary>
/// Byte values are protocol values, so do not renumber them.
/// </summary>
public enum AccessLevel : byte
{
    None = 0x00,
    User = 0x01,
    Admin = 0x02,
    Annotation = 0x03,              // My Room Workflow
    Viewer = 0x04,                  // My Room Workflow
    App = 0x05
}
