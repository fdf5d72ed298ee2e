/*
 * Byte enums naming two title-bar buttons and one action, with Triggered as an alias of Clicked
 * (0).
 */
using System;
using System.Windows.Threading;
using dalviNo.Models;

namespace dalviNo.Events
{
    [Serializable]
    public enum TitleBarSender : byte
    {
        SearchButton,
        AddDeviceButton
    }

    [Serializable]
    public enum TitleBarAction : byte
    {
        Clicked,
        Triggered = Clicked
    }
}
