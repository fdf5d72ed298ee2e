/*
 * Decodes a status block of at least 17 bytes. It holds a status byte and a mode byte that must
 * both be defined enum values, eight bytes of capability bit fields read from the most significant
 * bit down, four bytes of IPv4 address and three on/off bytes. Parse assigns the properties in
 * that order and returns false at the first undefined enum value. Properties assigned before that
 * point keep their new values, and the rest keep their old ones. Bytes after index 16 are ignored.
 */
using System.Net;

namespace dalviNo.Models.RallaRen
{
    public class VisualizerStatus : IDataParser
    {
        /// <summary>
        /// Read from byte 0; Parse fails if the value is not defined in Status.
        /// </summary>
        public Status Status { get; private set; }

        /// <summary>
        /// Read from byte 1 and checked the same way as Status.
        /// </summary>
        public Mode Mode { get; private set; }

        /// <summary>
        /// Capability flags come from bytes 2 to 9, and each byte lists its flags from bit 7
        /// downwards, so this first flag is bit 7 of byte 2.
        /// </summary>
        public bool IsZoomSupported { get; private set; }

        public bool IsIrisSupported { get; private set; }

        public bool IsMirrorSupported { get; private set; }

        public bool IsFocusSupported { get; private set; }

        public bool IsAutoFocusSupported { get; private set; }

        public bool IsPowerSupported { get; private set; }

        public bool IsLightSupported { get; private set; }

        public bool IsExtInSupported { get; private set; }

        public bool IsTextSupported { get; private set; }

        public bool IsWBSupported { get; private set; }

        public bool IsResetSupported { get; private set; }

        public bool IsImageSupported { get; private set; }

        public bool IsImageTurnSupported { get; private set; }

        public bool IsFreezeSupported { get; private set; }

        public bool IsArmSupported { get; private set; }

        public bool IsMacroSupported { get; private set; }

        public bool IsPreset1Supported { get; private set; }

        public bool IsPreset2Supported { get; private set; }

        public bool IsPreset3Supported { get; private set; }

        public bool IsRecordSupported { get; private set; }

        public bool IsPauseSupported { get; private set; }

        public bool IsStopSupported { get; private set; }

        public bool IsVolumeSupported { get; private set; }

        public bool IsMuteSupported { get; private set; }

        public bool IsCaptureAreaShiftSupported { get; private set; }

        public bool IsMemory1Supported { get; private set; }

        public bool IsMemory2Supported { get; private set; }

        public bool IsMemory3Supported { get; private set; }

        public bool IsMemory4Supported { get; private set; }

        public bool IsMemory5Supported { get; private set; }

        public bool IsMemory6Supported { get; private set; }

        public bool IsMemory7Supported { get; private set; }

        public bool IsMemory8Supported { get; private set; }

        public bool IsMemory9Supported { get; private set; }

        public bool IsShowAllSupported { get; private set; }

        public bool IsMenuSupported { get; private set; }

        public bool IsOnePushAutoFocusSupported { get; private set; }

        public bool IsSnapshotSupported { get; private set; }

        public bool IsPosNegSupported { get; private set; }

        public bool IsPosBlueSupported { get; private set; }

        public bool IsStrToggleSupported { get; private set; }

        public bool IsHelpSupported { get; private set; }

        public bool IsPiPSupported { get; private set; }

        public bool IsVZSupported { get; private set; }

        public bool IsMemSupported { get; private set; }

        public bool IsUSBSupported { get; private set; }

        public bool IsBlackWhiteSupported { get; private set; }

        public bool IsVergenceSupported { get; private set; }

        public bool IsMirrorCenterSupported { get; private set; }

        public bool Is2D3DSupported { get; private set; }

        public bool IsMemUSBNavigationSupported { get; private set; }

        public bool IsExt2Supported { get; private set; }

        public bool IsStrSupported { get; private set; }

        public bool IsVideoNavigationSupported { get; private set; }

        /// <summary>
        /// Read from bytes 10 to 13 in the order given; it stays null until a Parse call gets that
        /// far.
        /// </summary>
        public IPAddress IpAddress { get; private set; }

        /// <summary>
        /// The three state flags are true only when their byte is exactly 1; any other value, 2
        /// included, reads as false.
        /// </summary>
        public bool IsPowerOn { get; private set; }

        public bool IsAutoFocusOn { get; private set; }

        public bool IsFreezeOn { get; private set; }

        public bool Parse(byte[] data)
        {
            // Indexes up to 16 are read, so 17 bytes is the least that can be decoded. Shorter
            // input returns false with nothing changed.
            if (data.Length < 17) { return false; }

            if (System.Enum.IsDefined(typeof(Status), data[0]))
            {
                this.Status = (Status)data[0];
            }
            else
            {
                return false;
            }

            // If this check fails, Status has already been updated from byte 0.
            if (System.Enum.IsDefined(typeof(Mode), data[1]))
            {
                this.Mode = (Mode)data[1];
            }
            else
            {
                return false;
            }

            // For example, byte 2 equal to 0xA0 sets zoom (bit 7) and mirror (bit 5) and clears
            // the other six flags.
            this.IsZoomSupported = GetBit(data[2], 7);
            this.IsIrisSupported = GetBit(data[2], 6);
            this.IsMirrorSupported = GetBit(data[2], 5);
            this.IsFocusSupported = GetBit(data[2], 4);
            this.IsAutoFocusSupported = GetBit(data[2], 3);
            this.IsPowerSupported = GetBit(data[2], 2);
            this.IsLightSupported = GetBit(data[2], 1);
            this.IsExtInSupported = GetBit(data[2], 0);

            this.IsTextSupported = GetBit(data[3], 7);
            this.IsWBSupported = GetBit(data[3], 6);
            this.IsResetSupported = GetBit(data[3], 5);
            this.IsImageSupported = GetBit(data[3], 4);
            this.IsImageTurnSupported = GetBit(data[3], 3);
            this.IsFreezeSupported = GetBit(data[3], 2);
            this.IsArmSupported = GetBit(data[3], 1);
            this.IsMacroSupported = GetBit(data[3], 0);

            this.IsPreset1Supported = GetBit(data[4], 7);
            this.IsPreset2Supported = GetBit(data[4], 6);
            this.IsPreset3Supported = GetBit(data[4], 5);
            this.IsRecordSupported = GetBit(data[4], 4);
            this.IsPauseSupported = GetBit(data[4], 3);
            this.IsStopSupported = GetBit(data[4], 2);
            this.IsVolumeSupported = GetBit(data[4], 1);
            this.IsMuteSupported = GetBit(data[4], 0);

            // Byte 5 holds the capture-area shift flag in bit 7 and memories 1 to 7 in bits 6 to
            // 0. Memories 8 and 9 continue in bits 7 and 6 of byte 6.
            this.IsCaptureAreaShiftSupported = GetBit(data[5], 7);
            this.IsMemory1Supported = GetBit(data[5], 6);
            this.IsMemory2Supported = GetBit(data[5], 5);
            this.IsMemory3Supported = GetBit(data[5], 4);
            this.IsMemory4Supported = GetBit(data[5], 3);
            this.IsMemory5Supported = GetBit(data[5], 2);
            this.IsMemory6Supported = GetBit(data[5], 1);
            this.IsMemory7Supported = GetBit(data[5], 0);

            this.IsMemory8Supported = GetBit(data[6], 7);
            this.IsMemory9Supported = GetBit(data[6], 6);
            this.IsShowAllSupported = GetBit(data[6], 5);
            this.IsMenuSupported = GetBit(data[6], 4);
            this.IsOnePushAutoFocusSupported = GetBit(data[6], 3);
            this.IsSnapshotSupported = GetBit(data[6], 2);
            this.IsPosNegSupported = GetBit(data[6], 1);
            this.IsPosBlueSupported = GetBit(data[6], 0);

            // Only bits 4 and 3 of byte 7 are read; its other bits have no effect.
            this.IsStrToggleSupported = GetBit(data[7], 4);
            this.IsHelpSupported = GetBit(data[7], 3);

            this.IsPiPSupported = GetBit(data[8], 7);
            this.IsVZSupported = GetBit(data[8], 6);
            this.IsMemSupported = GetBit(data[8], 5);
            this.IsUSBSupported = GetBit(data[8], 4);
            this.IsBlackWhiteSupported = GetBit(data[8], 3);
            this.IsVergenceSupported = GetBit(data[8], 2);
            this.IsMirrorCenterSupported = GetBit(data[8], 1);
            this.Is2D3DSupported = GetBit(data[8], 0);

            // Only the upper four bits of byte 9 are read.
            this.IsMemUSBNavigationSupported = GetBit(data[9], 7);
            this.IsExt2Supported = GetBit(data[9], 6);
            this.IsStrSupported = GetBit(data[9], 5);
            this.IsVideoNavigationSupported = GetBit(data[9], 4);

            // The four bytes are copied into their own array for the IPAddress constructor; a
            // 4-byte array gives an IPv4 address whose first octet is data[10].
            byte[] ipAddressBytes = new byte[4];
            System.Array.Copy(data, 10, ipAddressBytes, 0, 4);
            this.IpAddress = new IPAddress(ipAddressBytes);

            this.IsPowerOn = data[14] == 1;
            this.IsAutoFocusOn = data[15] == 1;
            this.IsFreezeOn = data[16] == 1;

            return true;
        }

        /// <summary>
        /// Tests one bit, where bit 0 is the least significant; GetBit(0xA0, 7) is true and
        /// GetBit(0xA0, 6) is false.
        /// </summary>
        private static bool GetBit(byte b, int bitNumber)
        {
            return (b & (1 << bitNumber)) != 0;
        }
    }
}
