namespace dalviNo.Properties {
    
    
    /// <summary>
    ///   The switches for detailed logging, kept per user in user.config (section dalviNo.Properties.LoggingSettings).
    ///   All detailed logging is off by default; the levels are the FFmpeg (LogCameraBackMelnotroScreenLevel)
    ///   and VLC (LogStreamCaptureLevel) log levels from which on messages are written.
    /// </summary>
    internal sealed partial class LoggingSettings : global::System.Configuration.ApplicationSettingsBase {
        
        private static LoggingSettings defaultInstance = ((LoggingSettings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new LoggingSettings())));
        
        public static LoggingSettings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool LogBTDeviceInfos {
            get {
                return ((bool)(this["LogBTDeviceInfos"]));
            }
            set {
                this["LogBTDeviceInfos"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool LogCBContentPerOutput {
            get {
                return ((bool)(this["LogCBContentPerOutput"]));
            }
            set {
                this["LogCBContentPerOutput"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool LogCBLoginLevel {
            get {
                return ((bool)(this["LogCBLoginLevel"]));
            }
            set {
                this["LogCBLoginLevel"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool LogCBMultipleEvents {
            get {
                return ((bool)(this["LogCBMultipleEvents"]));
            }
            set {
                this["LogCBMultipleEvents"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool LogCBPreviewPicture {
            get {
                return ((bool)(this["LogCBPreviewPicture"]));
            }
            set {
                this["LogCBPreviewPicture"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool LogCBScreenShareWindow {
            get {
                return ((bool)(this["LogCBScreenShareWindow"]));
            }
            set {
                this["LogCBScreenShareWindow"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool LogCBSimpleWindowsBasicPrivate {
            get {
                return ((bool)(this["LogCBSimpleWindowsBasicPrivate"]));
            }
            set {
                this["LogCBSimpleWindowsBasicPrivate"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool LogCBStatus {
            get {
                return ((bool)(this["LogCBStatus"]));
            }
            set {
                this["LogCBStatus"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool LogCBWindows3 {
            get {
                return ((bool)(this["LogCBWindows3"]));
            }
            set {
                this["LogCBWindows3"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool LogCBvCast {
            get {
                return ((bool)(this["LogCBvCast"]));
            }
            set {
                this["LogCBvCast"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool LogCameraBackMelnotroScreen {
            get {
                return ((bool)(this["LogCameraBackMelnotroScreen"]));
            }
            set {
                this["LogCameraBackMelnotroScreen"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("24")]
        public int LogCameraBackMelnotroScreenLevel {
            get {
                return ((int)(this["LogCameraBackMelnotroScreenLevel"]));
            }
            set {
                this["LogCameraBackMelnotroScreenLevel"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool LogCameraBackWebRTCSinkInfoMessages {
            get {
                return ((bool)(this["LogCameraBackWebRTCSinkInfoMessages"]));
            }
            set {
                this["LogCameraBackWebRTCSinkInfoMessages"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool LogCookies {
            get {
                return ((bool)(this["LogCookies"]));
            }
            set {
                this["LogCookies"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool LogDeviceDiscovery {
            get {
                return ((bool)(this["LogDeviceDiscovery"]));
            }
            set {
                this["LogDeviceDiscovery"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool LogDeviceListUpdate {
            get {
                return ((bool)(this["LogDeviceListUpdate"]));
            }
            set {
                this["LogDeviceListUpdate"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool LogMDNSServiceBrowser {
            get {
                return ((bool)(this["LogMDNSServiceBrowser"]));
            }
            set {
                this["LogMDNSServiceBrowser"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool LogManualDeviceDiscovery {
            get {
                return ((bool)(this["LogManualDeviceDiscovery"]));
            }
            set {
                this["LogManualDeviceDiscovery"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool LogReceivedMeetingsData {
            get {
                return ((bool)(this["LogReceivedMeetingsData"]));
            }
            set {
                this["LogReceivedMeetingsData"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool LogScreenShareEncoders {
            get {
                return ((bool)(this["LogScreenShareEncoders"]));
            }
            set {
                this["LogScreenShareEncoders"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool LogScreenShareFFmpegMessages {
            get {
                return ((bool)(this["LogScreenShareFFmpegMessages"]));
            }
            set {
                this["LogScreenShareFFmpegMessages"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool LogScreenShareGrabberTimestamps {
            get {
                return ((bool)(this["LogScreenShareGrabberTimestamps"]));
            }
            set {
                this["LogScreenShareGrabberTimestamps"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool LogScreenShareMuxerTimestamps {
            get {
                return ((bool)(this["LogScreenShareMuxerTimestamps"]));
            }
            set {
                this["LogScreenShareMuxerTimestamps"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("3")]
        public int LogStreamCaptureLevel {
            get {
                return ((int)(this["LogStreamCaptureLevel"]));
            }
            set {
                this["LogStreamCaptureLevel"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool LogStreamCaptureMerging {
            get {
                return ((bool)(this["LogStreamCaptureMerging"]));
            }
            set {
                this["LogStreamCaptureMerging"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool LogStreamCapturePlayback {
            get {
                return ((bool)(this["LogStreamCapturePlayback"]));
            }
            set {
                this["LogStreamCapturePlayback"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool LogVZ2MasterMute {
            get {
                return ((bool)(this["LogVZ2MasterMute"]));
            }
            set {
                this["LogVZ2MasterMute"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool LogVZ2MasterVolume {
            get {
                return ((bool)(this["LogVZ2MasterVolume"]));
            }
            set {
                this["LogVZ2MasterVolume"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool LogWVVirtualCameraSource {
            get {
                return ((bool)(this["LogWVVirtualCameraSource"]));
            }
            set {
                this["LogWVVirtualCameraSource"] = value;
            }
        }
    }
}
