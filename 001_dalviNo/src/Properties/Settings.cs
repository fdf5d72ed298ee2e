namespace dalviNo.Properties {
    
    
    /// <summary>
    ///   The user settings of the app, kept per user in user.config (section dalviNo.Properties.Settings).
    ///   Timeouts are in milliseconds, the device list buffer times in seconds. ToolBarLeft/ToolBarTop
    ///   at -32000 mean "no position stored yet". The OAuth tokens and cookies are stored encrypted
    ///   (Services.CryptoService); their expiration dates are stored as they are.
    ///   The administrator rollout file (SettingsManager) can overwrite any of them by name.
    /// </summary>
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool AskForStorageLocation {
            get {
                return ((bool)(this["AskForStorageLocation"]));
            }
            set {
                this["AskForStorageLocation"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("10000")]
        public int AttachExtendedScreenTimeout {
            get {
                return ((int)(this["AttachExtendedScreenTimeout"]));
            }
            set {
                this["AttachExtendedScreenTimeout"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("4000000")]
        public uint CameraBackBitrate {
            get {
                return ((uint)(this["CameraBackBitrate"]));
            }
            set {
                this["CameraBackBitrate"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("30")]
        public int CameraBackCameraFramerate {
            get {
                return ((int)(this["CameraBackCameraFramerate"]));
            }
            set {
                this["CameraBackCameraFramerate"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("720")]
        public int CameraBackCameraHeight {
            get {
                return ((int)(this["CameraBackCameraHeight"]));
            }
            set {
                this["CameraBackCameraHeight"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1280")]
        public int CameraBackCameraWidth {
            get {
                return ((int)(this["CameraBackCameraWidth"]));
            }
            set {
                this["CameraBackCameraWidth"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("20000")]
        public int CameraBackConnectionTimeout {
            get {
                return ((int)(this["CameraBackConnectionTimeout"]));
            }
            set {
                this["CameraBackConnectionTimeout"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("30")]
        public int CameraBackRoomDisplayFramerate {
            get {
                return ((int)(this["CameraBackRoomDisplayFramerate"]));
            }
            set {
                this["CameraBackRoomDisplayFramerate"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1080")]
        public int CameraBackRoomDisplayHeight {
            get {
                return ((int)(this["CameraBackRoomDisplayHeight"]));
            }
            set {
                this["CameraBackRoomDisplayHeight"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1920")]
        public int CameraBackRoomDisplayWidth {
            get {
                return ((int)(this["CameraBackRoomDisplayWidth"]));
            }
            set {
                this["CameraBackRoomDisplayWidth"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool CheckForUpdates {
            get {
                return ((bool)(this["CheckForUpdates"]));
            }
            set {
                this["CheckForUpdates"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool ConnectionIDOnly {
            get {
                return ((bool)(this["ConnectionIDOnly"]));
            }
            set {
                this["ConnectionIDOnly"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string CustomSettingsHash {
            get {
                return ((string)(this["CustomSettingsHash"]));
            }
            set {
                this["CustomSettingsHash"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("10000")]
        public int DeviceDiscoveryInterval {
            get {
                return ((int)(this["DeviceDiscoveryInterval"]));
            }
            set {
                this["DeviceDiscoveryInterval"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1000")]
        public int DeviceDiscoveryTimeout {
            get {
                return ((int)(this["DeviceDiscoveryTimeout"]));
            }
            set {
                this["DeviceDiscoveryTimeout"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("30")]
        public int DeviceListBTBufferTime {
            get {
                return ((int)(this["DeviceListBTBufferTime"]));
            }
            set {
                this["DeviceListBTBufferTime"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("30")]
        public int DeviceListNTBufferTime {
            get {
                return ((int)(this["DeviceListNTBufferTime"]));
            }
            set {
                this["DeviceListNTBufferTime"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string FavoriteDevices {
            get {
                return ((string)(this["FavoriteDevices"]));
            }
            set {
                this["FavoriteDevices"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("239.255.0.1")]
        public string MulticastIP {
            get {
                return ((string)(this["MulticastIP"]));
            }
            set {
                this["MulticastIP"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("50915")]
        public int MulticastPort {
            get {
                return ((int)(this["MulticastPort"]));
            }
            set {
                this["MulticastPort"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("5000")]
        public int RallaRenConnectionTimeout {
            get {
                return ((int)(this["RallaRenConnectionTimeout"]));
            }
            set {
                this["RallaRenConnectionTimeout"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("5000")]
        public int RallaRenDefaultTimeout {
            get {
                return ((int)(this["RallaRenDefaultTimeout"]));
            }
            set {
                this["RallaRenDefaultTimeout"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("60000")]
        public int RallaRenFileTransferTimeout {
            get {
                return ((int)(this["RallaRenFileTransferTimeout"]));
            }
            set {
                this["RallaRenFileTransferTimeout"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("2000")]
        public int RallaRenPowerCheckTimeout {
            get {
                return ((int)(this["RallaRenPowerCheckTimeout"]));
            }
            set {
                this["RallaRenPowerCheckTimeout"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string RegisterDeviceLastInput {
            get {
                return ((string)(this["RegisterDeviceLastInput"]));
            }
            set {
                this["RegisterDeviceLastInput"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool ScreenShareAudioEnabled {
            get {
                return ((bool)(this["ScreenShareAudioEnabled"]));
            }
            set {
                this["ScreenShareAudioEnabled"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool ScreenShareAutoDisplayName {
            get {
                return ((bool)(this["ScreenShareAutoDisplayName"]));
            }
            set {
                this["ScreenShareAutoDisplayName"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool ScreenShareAutoStop {
            get {
                return ((bool)(this["ScreenShareAutoStop"]));
            }
            set {
                this["ScreenShareAutoStop"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("100")]
        public int ScreenShareDefaultVolume {
            get {
                return ((int)(this["ScreenShareDefaultVolume"]));
            }
            set {
                this["ScreenShareDefaultVolume"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ScreenShareDisplayName {
            get {
                return ((string)(this["ScreenShareDisplayName"]));
            }
            set {
                this["ScreenShareDisplayName"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool ScreenShareDualShareEnabled {
            get {
                return ((bool)(this["ScreenShareDualShareEnabled"]));
            }
            set {
                this["ScreenShareDualShareEnabled"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool ScreenShareEnable {
            get {
                return ((bool)(this["ScreenShareEnable"]));
            }
            set {
                this["ScreenShareEnable"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("30")]
        public int ScreenShareFramerate {
            get {
                return ((int)(this["ScreenShareFramerate"]));
            }
            set {
                this["ScreenShareFramerate"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ScreenShareHostOverride {
            get {
                return ((string)(this["ScreenShareHostOverride"]));
            }
            set {
                this["ScreenShareHostOverride"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("2160")]
        public int ScreenShareMaxHeight {
            get {
                return ((int)(this["ScreenShareMaxHeight"]));
            }
            set {
                this["ScreenShareMaxHeight"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("3840")]
        public int ScreenShareMaxWidth {
            get {
                return ((int)(this["ScreenShareMaxWidth"]));
            }
            set {
                this["ScreenShareMaxWidth"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("50916")]
        public int ScreenSharePort {
            get {
                return ((int)(this["ScreenSharePort"]));
            }
            set {
                this["ScreenSharePort"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("70")]
        public int ScreenShareQuality {
            get {
                return ((int)(this["ScreenShareQuality"]));
            }
            set {
                this["ScreenShareQuality"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool ScreenShareShowStats {
            get {
                return ((bool)(this["ScreenShareShowStats"]));
            }
            set {
                this["ScreenShareShowStats"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("5000")]
        public int ScreenShareStatsInterval {
            get {
                return ((int)(this["ScreenShareStatsInterval"]));
            }
            set {
                this["ScreenShareStatsInterval"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool ScreenShareTouchbackEnable {
            get {
                return ((bool)(this["ScreenShareTouchbackEnable"]));
            }
            set {
                this["ScreenShareTouchbackEnable"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool ScreenShareUse4K {
            get {
                return ((bool)(this["ScreenShareUse4K"]));
            }
            set {
                this["ScreenShareUse4K"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool ScreenShareWriteToFile {
            get {
                return ((bool)(this["ScreenShareWriteToFile"]));
            }
            set {
                this["ScreenShareWriteToFile"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string StorageLocation {
            get {
                return ((string)(this["StorageLocation"]));
            }
            set {
                this["StorageLocation"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string TeamsAccessToken {
            get {
                return ((string)(this["TeamsAccessToken"]));
            }
            set {
                this["TeamsAccessToken"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0001-01-01T00:00:00")]
        public global::System.DateTime TeamsAccessTokenExpirationDate {
            get {
                return ((global::System.DateTime)(this["TeamsAccessTokenExpirationDate"]));
            }
            set {
                this["TeamsAccessTokenExpirationDate"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string TeamsAccessTokenScope {
            get {
                return ((string)(this["TeamsAccessTokenScope"]));
            }
            set {
                this["TeamsAccessTokenScope"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string TeamsCookies {
            get {
                return ((string)(this["TeamsCookies"]));
            }
            set {
                this["TeamsCookies"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0001-01-01T00:00:00")]
        public global::System.DateTime TeamsCookiesExpirationDate {
            get {
                return ((global::System.DateTime)(this["TeamsCookiesExpirationDate"]));
            }
            set {
                this["TeamsCookiesExpirationDate"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool TeamsOldOrPrivateAccount {
            get {
                return ((bool)(this["TeamsOldOrPrivateAccount"]));
            }
            set {
                this["TeamsOldOrPrivateAccount"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string TeamsRefreshToken {
            get {
                return ((string)(this["TeamsRefreshToken"]));
            }
            set {
                this["TeamsRefreshToken"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool TeamsSearchForMeetingURLs {
            get {
                return ((bool)(this["TeamsSearchForMeetingURLs"]));
            }
            set {
                this["TeamsSearchForMeetingURLs"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("-32000")]
        public double ToolBarLeft {
            get {
                return ((double)(this["ToolBarLeft"]));
            }
            set {
                this["ToolBarLeft"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("-32000")]
        public double ToolBarTop {
            get {
                return ((double)(this["ToolBarTop"]));
            }
            set {
                this["ToolBarTop"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string WebRTCServices {
            get {
                return ((string)(this["WebRTCServices"]));
            }
            set {
                this["WebRTCServices"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool WebView2AllowSSOUsingOSPrimaryAccount {
            get {
                return ((bool)(this["WebView2AllowSSOUsingOSPrimaryAccount"]));
            }
            set {
                this["WebView2AllowSSOUsingOSPrimaryAccount"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ZoomAccessToken {
            get {
                return ((string)(this["ZoomAccessToken"]));
            }
            set {
                this["ZoomAccessToken"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0001-01-01T00:00:00")]
        public global::System.DateTime ZoomAccessTokenExpirationDate {
            get {
                return ((global::System.DateTime)(this["ZoomAccessTokenExpirationDate"]));
            }
            set {
                this["ZoomAccessTokenExpirationDate"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ZoomAccessTokenScope {
            get {
                return ((string)(this["ZoomAccessTokenScope"]));
            }
            set {
                this["ZoomAccessTokenScope"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ZoomCookies {
            get {
                return ((string)(this["ZoomCookies"]));
            }
            set {
                this["ZoomCookies"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0001-01-01T00:00:00")]
        public global::System.DateTime ZoomCookiesExpirationDate {
            get {
                return ((global::System.DateTime)(this["ZoomCookiesExpirationDate"]));
            }
            set {
                this["ZoomCookiesExpirationDate"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ZoomRefreshToken {
            get {
                return ((string)(this["ZoomRefreshToken"]));
            }
            set {
                this["ZoomRefreshToken"] = value;
            }
        }
    }
}
