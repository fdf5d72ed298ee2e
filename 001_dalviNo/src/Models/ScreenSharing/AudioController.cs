/*
 * Switches the Windows default audio output between the user's device and a virtual audio device,
 * which is found by a substring of its friendly name. Every query refreshes the render device list
 * before reading it. The two switching methods run on the WPF dispatcher through Invoke, and they
 * report false or null when there is no Application.Current. The previous default returned by
 * SetAudioOutputDeviceToWVVirtualAudio can later be passed to SetAudioOutputDevice to restore it.
 */
using NLog;
using System;
using System.Linq;
using System.IO;
using System.Diagnostics;
using AudioSwitch.Classes;
using AudioSwitch.CoreAudioApi;
using System.Windows;

namespace dalviNo.Models.ScreenSharing;

public static class AudioController {
    private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Matched with Contains, so any render device whose friendly name includes this text counts as
    /// the virtual device.
    /// </summary>
    private const string VIRT_DEV_NAME = "LorviRio Virtual Audio Device";

    public static bool IsVirtualAudioDeviceInstalled() {
        try {
            EndPoints.RefreshDeviceList(EDataFlow.eRender);
            MMDeviceCollection outputDevices = EndPoints.GetDeviceList(EDataFlow.eRender);
            MMDevice? wvDevice = outputDevices.Cast<MMDevice>().Where((MMDevice dev) => dev.FriendlyName.Contains(VIRT_DEV_NAME)).FirstOrDefault() ;
            return (wvDevice != null);
        } catch (Exception ex) {
            // Any failure to enumerate is reported as "not installed".
            m_logger.Error(ex, $"{nameof(AudioController)}.{nameof(IsVirtualAudioDeviceInstalled)}: Failed to get audio output device list");
            return false;
        }
    }

    public static FileVersionInfo? GetVersionInfo() {
        string drivers32Path = @"C:\Windows\System32\drivers\wvvad.sys";
        // Returns null when the driver file is absent, so no version is read.
        if (!File.Exists(drivers32Path)) return null;
        return FileVersionInfo.GetVersionInfo(drivers32Path);
    }

    public static MMDevice? GetAudioOutputDevice() {
        try {
            EndPoints.RefreshDeviceList(EDataFlow.eRender);
            MMDevice? currentDefaultDevice = EndPoints.GetDefaultMMDevice(EDataFlow.eRender);
            // Returns null when the current default is the virtual device itself, so the virtual
            // device is never handed out as a device to restore.
            if (currentDefaultDevice != null && !currentDefaultDevice.FriendlyName.Contains(VIRT_DEV_NAME)){ 
                return currentDefaultDevice;
            }
        } catch (Exception ex) {
            m_logger.Warn($"{nameof(AudioController)}.{nameof(GetAudioOutputDevice)}: Failed to detect current audio output device ({ex.Message})");
        }

        return null;
    }

    public static bool SetAudioOutputDevice(MMDevice newAudioOutputDevice) {
        if(newAudioOutputDevice == null) {
            return false;
        }

        //Run AudioSwitch operations on the dispatcher thread
        bool? isSet = Application.Current?.Dispatcher.Invoke(() => {
            string locFunctionName = $"{nameof(AudioController)}.{nameof(SetAudioOutputDevice)}({newAudioOutputDevice.FriendlyName})";
            try {
                EndPoints.RefreshDeviceList(EDataFlow.eRender);
                MMDevice? currentDefaultDevice = EndPoints.GetDefaultMMDevice(EDataFlow.eRender);
                // Compares by friendly-name substring, not ID; for example, a requested "Speakers"
                // matches a current "Speakers (USB)" and skips the switch.
                if (currentDefaultDevice != null && currentDefaultDevice.FriendlyName.Contains(newAudioOutputDevice.FriendlyName)) {
                    return true; //already set to the specified device
                }

                EndPoints.SetDefaultDevice(newAudioOutputDevice.ID);
                m_logger.Info(locFunctionName + ": Audio output device changed");
                return true;
            } catch (Exception ex) {
                m_logger.Warn(ex, locFunctionName + ": Failed to detect or change the current audio output device");
                return false;
            }
        });

        // Null means no application dispatcher was available; that case is treated as failure.
        return (isSet ?? false); 
    }

    public static MMDevice? SetAudioOutputDeviceToWVVirtualAudio() { 
        string locFunctionName = $"{nameof(AudioController)}.{nameof(SetAudioOutputDeviceToWVVirtualAudio)}";

        //Run AudioSwitch operations on the dispatcher thread
        MMDevice? oldAudioOutputDevice = Application.Current?.Dispatcher.Invoke(() => {
            try {
                EndPoints.RefreshDeviceList(EDataFlow.eRender);
                MMDevice? currentDefaultDevice = EndPoints.GetDefaultMMDevice(EDataFlow.eRender);
                MMDeviceCollection outputDevices = EndPoints.GetDeviceList(EDataFlow.eRender);

                MMDevice? wvDevice = outputDevices.Cast<MMDevice>().Where((MMDevice dev) => dev.FriendlyName.Contains(VIRT_DEV_NAME)).FirstOrDefault();
                // Without the virtual device the default stays untouched and null is returned.
                if (wvDevice == null) {
                    return null;
                }

                EndPoints.SetDefaultDevice(wvDevice.ID);
                m_logger.Info(locFunctionName + ": Changed to WV audio output device");
                // Returns the default from before the switch, which may be null.
                return currentDefaultDevice;
            } catch (Exception ex) {
                m_logger.Error(ex, locFunctionName + ": Failed to change audio output device");
                return null;
            }
        });
        // Null covers three cases: the device was not found, the switch failed, or there was no
        // application; callers cannot tell which.
        return oldAudioOutputDevice;
    }




}
