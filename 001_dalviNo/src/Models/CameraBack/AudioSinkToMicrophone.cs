/*
 * Wraps a RoomAudioPipe as a virtual microphone. Create opens the pipe under a fixed pipeline GUID
 * with the given PCM format, and IsDriverInstalled checks that same GUID, so the check and the
 * created sink refer to one pipeline. AddSamples pushes PCM into the pipe, and Close disposes it.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using static dalviNo.Models.CameraBack.RoomAudioTypes;

namespace dalviNo.Models.CameraBack
{
    internal class AudioSinkToMicrophone
    {
        private readonly RoomAudioPipe m_virtualMicrophone;
        public bool IsRecording => m_virtualMicrophone.IsRecording;

        AudioSinkToMicrophone(RoomAudioPipe virtualMicrophone) => m_virtualMicrophone = virtualMicrophone;
        public static AudioSinkToMicrophone Create(RoomAudioPipe.DataFormat dataFormat)
        {
            Guid pipelineId = Guid.Parse("a0d6a348-3a76-4c36-aae8-2a284a2dc2bc");
            var virtualMicrophone = RoomAudioPipe.Create(pipelineId, dataFormat);
            return new AudioSinkToMicrophone(virtualMicrophone);
        }

        public static bool IsDriverInstalled()
        {
            var pipelineId = Guid.Parse("a0d6a348-3a76-4c36-aae8-2a284a2dc2bc");
            return RoomAudioPipe.IsDriverInstalled(pipelineId);
        }

        public static FileVersionInfo GetVersionInfo() => RoomAudioPipe.GetVersionInfo();

        public void AddSamples(byte[] pcmData, int offset, int length)
        {
            // A new array holding exactly length bytes from offset is pushed, so the caller can
            // overwrite pcmData right after the call. For example, offset 0 and length 3840 push a
            // 3840-byte array.
            var newPcmData = new byte[length];
            Array.Copy(pcmData, offset, newPcmData, 0, newPcmData.Length);
            m_virtualMicrophone.PushData(newPcmData);
        }

        public void Close() => m_virtualMicrophone.Dispose();
    }

}
