using System.Text.Json.Serialization;
using Color = System.Windows.Media.Color;
using Colors = System.Windows.Media.Colors;

namespace dalviNo.Models
{
    /// <summary>
    /// Serialized by name, so renaming a member breaks stored JSON, while the byte values matter on
    /// the wire.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum DeviceType : byte
    {
        /// <summary>
        /// Members with no explicit value count up from 0x01, so inserting one shifts every later
        /// value in the block.
        /// </summary>
        VZ3 = 0x01,
        VZ8,
        VZ8L,
        VZ8_2,      // VZ8-2 is VZ8 (2020+)
        VZ8L_2,     // VZ8L-2 is VZ8L (2020+)
        VZ8P_3,     // VZ8P-3 is VZ8 (2021+)
        VZ8L_3,     // VZ8L-3 is VZ8L (2021+)
        VZ8P_4,     // VZ8P-4 is VZ8 (2021+ scaler 2022+)
        VZ8L_4,     // VZ8L-4 is VZ8L (2021+ scaler 2022+)
        VZ9,
        VZ9P,
        VZ9P_3,     // VZ9P-3 is VZ9 (2020+)
        VZ9_4L,
        VZ9_4F,
        VZ3_NEO,
        VZ8_NEO,
        VCAM,
        VZ8_NEOP,
        VZ8_UHD,
        VZ17,
        VZ37,
        VZ47,
        VZ27,
        VZ27P,
        VZ27P_2,
        VZ57,
        VZ57P,
        VZP18,
        VZP38,
        VZ3_NEO_UHD,
        VZ8_NEO_UHD,
        VZ2_UHD,

        /// <summary>
        /// Each family starts at a fixed value so that its codes stay stable when another family
        /// grows.
        /// </summary>
        VZC6 = 0x28,
        VZC10,
        VZC11,
        VZC12,
        VZC12_2,
        VZC12_3,    // VZC12 (3.Gen.)
        VZC30,
        VZC32,
        VZC32_3,    // VZC32 (3.Gen.)

        EYE12 = 0x3c,
        EYE14,

        VZC3D = 0x46,

        CB1 = 0x50,
        CBC,
        CBP,
        CPP,
        CCP,
        CPR,
        CBR,
        CPM,
        CVB,

        FB4 = 0x60,
        FB3,
        FB2,

        VGA2USB = 0x64,

        VSOLUTION_CONNECT = 0x65,

        CBB_ROCK5T = 0x6E,
        CPM_ROCK5T,
        CBP_ROCK5T,
        CPP_ROCK5T,
        CBC_WVCORE,


        /// <summary>
        /// 0xFF is the fallback for a model that is not recognised.
        /// </summary>
        UNKNOWN = 0xFF

    };

    // Power - States
    public enum PowerState : byte
    {
        /// <summary>
        /// Byte values follow the device's reported power state.
        /// </summary>
        PowerSaving = 0,
        SwitchingOff = 1,
        On = 2,

        Unknown = 255

    }
}
