using NLog;
using System.Diagnostics;
using System.IO;
using System.Windows;
using dalviNo.Models.ScreenSharing;

namespace dalviNo.Helper
{
    /// <summary>
    /// Installs bundled drivers by running DevCon.exe elevated and copying its log file into the
    /// application log.
    /// </summary>
    public static class DrvInstaller
    {
        public enum Driver
        {
            RoomAudio,
            VirtualAudioDevice,
            VirtualGraphicsAdapter
        }

        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        private const string VIRT_DEV_NAME = "LorviRio Virtual Audio Device";

        /// <summary>
        /// Returns OK only when DevCon exits with 0 or -4; any other exit code, an unknown driver
        /// or an exception gives Error.
        /// </summary>
        public static ReturnCodes InstallDriver(Driver drv)
        {
            string methodName = $"{nameof(DrvInstaller)}.{nameof(InstallDriver)}({drv})";

            Process? proc = null;

            // Set only for the virtual audio device, and then restored in the finally block
            // whatever the install outcome.
            AudioSwitch.CoreAudioApi.MMDevice? prevAudioOutputDevice = null;

            try
            {
                // Delete the DevCon log file if it exists, otherwise
                // DevCon.exe will not write to the file
                string logFile = Path.Combine(App.AppDataPath, "DevCon.log");

                if (File.Exists(logFile))
                {
                    try
                    {
                        File.Delete(logFile);
                    }
                    catch (Exception ex)
                    {
                        m_logger.Warn($"{methodName}: Failed to delete {logFile} ({ex.Message}) -> Still continue");
                    }
                }

                string args = string.Empty;

                switch (drv)
                {
                    case Driver.RoomAudio:
                        args = $"install \"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "drivers", "LorviRioRoomAudio_a0d6a348.inf")}\" LorviRioRoomAudio_a0d6a348-3a76-4c36-aae8-2a284a2dc2bc \"{logFile}\"";
                        break;

                    case Driver.VirtualAudioDevice:
                        // Read on the UI thread before DevCon starts, so the speaker in use before
                        // installation is what gets restored.
                        Application.Current?.Dispatcher.Invoke(() =>
                        {
                            // This is needed to work around an issue where the default audio output device is switched to virtual device and we do not hear the local audio
                            prevAudioOutputDevice = AudioController.GetAudioOutputDevice();
                        });

                        args = $"install \"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "drivers", "wvvad.inf")}\" *WVVAD \"{logFile}\"";
                        break;

                    case Driver.VirtualGraphicsAdapter:
                        args = $"install \"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "drivers", "WVVirtualGraphicsAdapter.inf")}\" Root\\WVVirtualGraphicsAdapter \"{logFile}\"";
                        break;

                    default:
                        m_logger.Error($"{methodName}: Unknown driver");
                        return ReturnCodes.Error;
                }

                // "runas" needs UseShellExecute to be true, which raises an elevation prompt;
                // declining it throws and ends in the Error result.
                ProcessStartInfo info = new ProcessStartInfo
                {
                    UseShellExecute = true,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DevCon.exe"),
                    Arguments = args,
                    Verb = "runas"
                };

                proc = new Process { StartInfo = info };

                proc.Start();

                // Waits with no timeout, so this call blocks until DevCon exits.
                proc.WaitForExit();

                // The log is read only after DevCon has exited, so it is complete and no longer
                // held open by DevCon.
                if (File.Exists(logFile))
                {
                    string? line;

                    using (StreamReader sr = new StreamReader(logFile))
                    {
                        while ((line = sr.ReadLine()) != null)
                        {
                            m_logger.Info(line);
                        }
                    }

                    try
                    {
                        File.Delete(logFile);
                    }
                    catch (Exception ex)
                    {
                        m_logger.Warn(ex, $"{methodName}: Failed to delete {logFile} -> Still continue");
                    }
                }

                // E.g., DevCon exitCode=-4 if device was already installed
                // -> Ignore it as DevCon outputs something like this to the log file in this case: 
                //     Drivers were already installed for the following devices:
                //        LorviRio Room Audio
                if (proc.ExitCode == 0 || proc.ExitCode == -4)
                {
                    m_logger.Info($"{methodName}: Driver successfully installed");
                    return ReturnCodes.OK;
                }
                else
                {
                    m_logger.Error($"{methodName}: DevCon: Failed to install driver ({proc.ExitCode})");
                }
            }
            catch (Exception ex)
            {
                m_logger.Error(ex, $"{methodName}: Failed to install driver");
            }
            finally
            {
                // Runs on every path, including the early return for an unknown driver, where proc
                // is still null.
                proc?.Close();

                if (prevAudioOutputDevice != null)
                {
                    // Run on a worker thread because ResetAudioOutputDevice polls for up to
                    // 10 seconds and neither the installer nor the UI should wait on it.
                    Task.Run(() => ResetAudioOutputDevice(prevAudioOutputDevice));
                }
            }

            return ReturnCodes.Error;
        }

        /// <summary>
        /// Workaround to reset audio output device in cases where audio output device was switched to Lorvirio Virtual Audio Device after driver installation
        /// </summary>
        /// <param name="prevAudioDevice">Audio output device to be set</param>
        private static void ResetAudioOutputDevice(AudioSwitch.CoreAudioApi.MMDevice prevAudioDevice)
        {
            string methodName = $"{nameof(DrvInstaller)}.{nameof(ResetAudioOutputDevice)}({prevAudioDevice.FriendlyName})";

            DateTime tsBefore = DateTime.Now;
            DateTime tsCurrent = tsBefore;

            DateTime tsTimeout = tsBefore.AddSeconds(10);

            // Polls every 250 ms until the default render device is no longer the saved one, that
            // is, until the driver install has switched it.
            while (tsCurrent < tsTimeout)
            {
                try
                {
                    // AudioSwitch operations run on the dispatcher thread, the waits below do not.
                    AudioSwitch.CoreAudioApi.MMDevice? device = Application.Current?.Dispatcher.Invoke(() =>
                    {
                        AudioSwitch.Classes.EndPoints.RefreshDeviceList(AudioSwitch.CoreAudioApi.EDataFlow.eRender);
                        return AudioSwitch.Classes.EndPoints.GetDefaultMMDevice(AudioSwitch.CoreAudioApi.EDataFlow.eRender);
                    });

                    // Uses Contains instead of equality, so a new default whose name contains the
                    // saved name counts as unchanged.
                    if (device != null && !device.FriendlyName.Contains(prevAudioDevice.FriendlyName))
                    {
                        break;
                    }
                }
                catch (Exception ex)
                {
                    m_logger.Warn(ex, $"{methodName}: Failed to detect current audio output device -> Still continue");
                }

                Thread.Sleep(250);

                tsCurrent = DateTime.Now;
            }

            // Reaching the timeout means no switch was seen, so the user's current choice is kept.
            if (tsCurrent < tsTimeout)
            {
                m_logger.Info($"{methodName}: Detected audio device change after {(tsCurrent - tsBefore).TotalMilliseconds}ms -> Reset to previously selected device");

                AudioController.SetAudioOutputDevice(prevAudioDevice);
            }
            else
            {
                m_logger.Info($"{methodName}: Could not detect an audio device change for {(tsCurrent - tsBefore).TotalMilliseconds}ms -> Reset to previously selected device not executed");
            }
        }
    }
}
