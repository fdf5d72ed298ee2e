using System.Net;
using System.Text.Json.Serialization;
using System.Windows;
using Prism.Mvvm;
using dalviNo.Interfaces;
using dalviNo.Models.Communication;
using dalviNo.Models.RallaRen;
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

    /// <summary>
    /// A room device as discovery found it, with its connection and command set. Views bind to it,
    /// so every state a view shows raises PropertyChanged.
    /// </summary>
    public class Device : BindableBase
    {
        // Firmware versions are compared as strings (CompareTo), as the rest of the app does. The
        // values are the minimum versions Commands names for the commands each capability gates.
        private const string FW_SSL = "v1.10";              // below: no WSS, every command fails
        private const string FW_VIEWER = "v1.35";           // 0xCCAD viewer support
        private const string FW_VMEETING = "v1.49";         // 0xCCD7/0xCCCB vMeeting
        private const string FW_SIMPLE_WINDOWS = "v1.52";   // 0xCD73 simple windows basic
        private const string FW_MEETINGS = "v1.54";         // 0xCD4B/0xCD49 status, 0xCD5F, 0xCD71/0xCD72
        private const string FW_MEETING_URL = "v1.66";      // meeting URLs share natively

        private string m_serialNumber;
        private string m_typeString;
        private string m_description;
        private PowerState m_powerState = PowerState.Unknown;
        private ScreenSaverState m_screenSaverState;
        private PasswordType m_passwordType;
        private bool m_isLoginRequired, m_isComposerMode, m_isUSBMode, m_isConnecting, m_isSelected;
        private bool m_streamingEnabled, m_rtspEnabled, m_withinRequiredBTSignalRange;
        private Visibility m_beaconDetected = Visibility.Collapsed;
        private double? m_filteredDistance;

        /// <summary>
        /// An empty device: a placeholder for the list skeleton, or the target of CopyData.
        /// </summary>
        public Device()
        {
        }

        /// <summary>
        /// A device found at address, reached through the local interfaceAddress. A name given by
        /// the device is shown in place of the description.
        /// </summary>
        public Device(string serialNumber, string firmwareVersion, string typeString, string name, string description,
                      IPAddress address, IPAddress interfaceAddress, ICommands? commands = null)
        {
            m_serialNumber = serialNumber;
            FirmwareVersion = firmwareVersion;
            TypeString = typeString;
            Description = string.IsNullOrEmpty(name) ? description : name;
            Address = address;
            InterfaceAddress = interfaceAddress;
            FoundDevice = true;
            Commands = commands ?? new Commands();
            Connection = new Communicator(this);
        }

        #region Identity

        public ICommunicator Connection { get; set; }
        public ICommands Commands { get; private set; }

        public IPAddress Address { get; set; }
        public IPAddress InterfaceAddress { get; set; }
        /// <summary>
        /// The address discovery asked at when the device answered from another one.
        /// </summary>
        public IPAddress ManualDeviceDiscoveryAddress { get; set; }

        /// <summary>
        /// The access token is stored under the serial number, so its credential name follows it.
        /// </summary>
        public string SerialNumber
        {
            get => m_serialNumber;
            set { m_serialNumber = value; Connection?.GenerateAccessTokenCredentialName(); }
        }
        public string FirmwareVersion { get; set; }
        public string TypeString
        {
            get => m_typeString;
            set
            {
                m_typeString = value;
                DevType = Enum.TryParse((value ?? string.Empty).Replace('-', '_'), true, out DeviceType type) ? type : DeviceType.UNKNOWN;
            }
        }
        public DeviceType DevType { get; private set; } = DeviceType.UNKNOWN;
        public string Description { get => m_description; set => SetProperty(ref m_description, value); }
        public string DescriptionForSort => Description?.ToLowerInvariant() ?? string.Empty;
        public bool UseSSL { get; set; }

        #endregion

        #region State

        public bool FoundDevice { get; set; }
        public DateTime LastSeen_ConnectionCheck { get; set; }
        public DateTime LastSeen_DeviceDiscovery { get; set; }
        public PowerState PowerState
        {
            get => m_powerState;
            set { SetProperty(ref m_powerState, value); RaisePropertyChanged(nameof(IsAvailableForActions)); }
        }
        public ScreenSaverState ScreenSaverState
        {
            get => m_screenSaverState;
            set { SetProperty(ref m_screenSaverState, value); RaisePropertyChanged(nameof(IsAvailableForActions)); }
        }
        /// <summary>
        /// A device can be opened while it is on and its screen is not off.
        /// </summary>
        public bool IsAvailableForActions => PowerState == PowerState.On && ScreenSaverState is not (ScreenSaverState.ScreenOff or ScreenSaverState.Unknown);
        public PasswordType PasswordType { get => m_passwordType; set => SetProperty(ref m_passwordType, value); }
        public bool IsLoginRequired { get => m_isLoginRequired; set => SetProperty(ref m_isLoginRequired, value); }
        public bool IsComposerMode { get => m_isComposerMode; set => SetProperty(ref m_isComposerMode, value); }
        public bool IsUSBMode { get => m_isUSBMode; set => SetProperty(ref m_isUSBMode, value); }
        public bool IsConnecting { get => m_isConnecting; set => SetProperty(ref m_isConnecting, value); }
        public bool IsSelected { get => m_isSelected; set => SetProperty(ref m_isSelected, value); }
        public bool StreamingEnabled { get => m_streamingEnabled; set => SetProperty(ref m_streamingEnabled, value); }
        public bool RTSPEnabled { get => m_rtspEnabled; set => SetProperty(ref m_rtspEnabled, value); }
        public Visibility BeaconDetected { get => m_beaconDetected; set => SetProperty(ref m_beaconDetected, value); }
        public double? FilteredDistance { get => m_filteredDistance; set => SetProperty(ref m_filteredDistance, value); }
        public bool WithinRequiredBTSignalRange { get => m_withinRequiredBTSignalRange; set => SetProperty(ref m_withinRequiredBTSignalRange, value); }
        public string BTDeviceDiscoveryLog { get; set; }

        #endregion

        #region Capabilities

        /// <summary>
        /// The Melnotro models (CB/CP families) speak the Prot2 protocol over WebSocket.
        /// </summary>
        public bool IsMelnotro => DevType is (>= DeviceType.CB1 and <= DeviceType.CVB) or (>= DeviceType.CBB_ROCK5T and <= DeviceType.CBC_WVCORE);
        public bool SupportsAuthentication => FirmwareAtLeast(FW_SSL);
        public bool Supports4K => IsMelnotro;
        public bool SupportsStreaming => IsMelnotro;
        public bool SupportsTouchEvents => IsMelnotro;
        public bool SupportsvCast => IsMelnotro;
        public bool RequiresPollingOfAppRecordingState => IsMelnotro;
        public bool SupportsViewerMode => FirmwareAtLeast(FW_VIEWER);
        public bool SupportsvCastPIN => FirmwareAtLeast(FW_VIEWER);
        public bool SupportsvMeeting => FirmwareAtLeast(FW_VMEETING);
        public bool SupportsSimpleWindowsBasic => FirmwareAtLeast(FW_SIMPLE_WINDOWS);
        public bool SupportsGenericMeetings => FirmwareAtLeast(FW_MEETINGS);
        public bool SupportsNativeScreenShare => FirmwareAtLeast(FW_MEETINGS);
        public bool SupportsComposerMode => FirmwareAtLeast(FW_MEETINGS);
        public bool SupportsCameraBack => FirmwareAtLeast(FW_MEETINGS);
        public bool SupportsBYODEndlessWindowMode => FirmwareAtLeast(FW_MEETING_URL);

        private bool FirmwareAtLeast(string version) => IsMelnotro && FirmwareVersion != null && FirmwareVersion.CompareTo(version) >= 0;

        #endregion

        /// <summary>
        /// Takes over every value of other, including its connection and command set.
        /// </summary>
        public void CopyData(Device other)
        {
            Commands = other.Commands;
            Connection = other.Connection;
            Address = other.Address;
            InterfaceAddress = other.InterfaceAddress;
            ManualDeviceDiscoveryAddress = other.ManualDeviceDiscoveryAddress;
            m_serialNumber = other.SerialNumber;
            FirmwareVersion = other.FirmwareVersion;
            TypeString = other.TypeString;
            Description = other.Description;
            UseSSL = other.UseSSL;
            FoundDevice = other.FoundDevice;
            LastSeen_ConnectionCheck = other.LastSeen_ConnectionCheck;
            LastSeen_DeviceDiscovery = other.LastSeen_DeviceDiscovery;
            PowerState = other.PowerState;
            ScreenSaverState = other.ScreenSaverState;
            PasswordType = other.PasswordType;
            IsLoginRequired = other.IsLoginRequired;
            IsComposerMode = other.IsComposerMode;
            IsUSBMode = other.IsUSBMode;
            StreamingEnabled = other.StreamingEnabled;
            RTSPEnabled = other.RTSPEnabled;
            BeaconDetected = other.BeaconDetected;
            FilteredDistance = other.FilteredDistance;
            WithinRequiredBTSignalRange = other.WithinRequiredBTSignalRange;
            BTDeviceDiscoveryLog = other.BTDeviceDiscoveryLog;
        }

        /// <summary>
        /// A device found again (by another discovery source or in a later round) is the same
        /// device: same address and serial number. Devices without an address (placeholders) are
        /// each only themselves.
        /// </summary>
        public override bool Equals(object obj)
        {
            return ReferenceEquals(this, obj) || (obj is Device other && Address != null && Address.Equals(other.Address) && SerialNumber == other.SerialNumber);
        }

        public override int GetHashCode() => Address?.GetHashCode() ?? 0;
    }
}
