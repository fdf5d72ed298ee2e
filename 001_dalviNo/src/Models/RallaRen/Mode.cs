namespace dalviNo.Models.RallaRen;
/// <summary>
/// A Mode of 0 means not connected; 3 allows basic integration for firmware updates only.
/// </summary>
public enum Mode : byte
{
    NotConnected = 0,                         // not connected
    ConnectedWithBasicIntegrationSupport = 1, // connected with basic integration support (v0.x)
    ConnectedWithFullIntegrationSupport = 2,  // connected with full integration support (v1.x)
    ConnectedWithBasicIntegrationAndFWSupport = 3, //wit basic integration (V0.x) for fw Update only
}
