/*
 * Models one frame of a binary command protocol and converts it between raw bytes and fields. Flag
 * bits in the first header byte choose the width of the header (1 or 2 bytes), of the command (1
 * or 2) and of the parameter length (1 or 2, or 4 through a flag in the second header byte). Parse
 * reads the flags first and then takes the fields in the order header, command, length, parameter;
 * ToByteArray writes them back in that order using the Is* properties. Error replies carry a
 * single error-code byte in place of the length and parameter. Helpers read and replace the
 * parameter as a big-endian integer, ASCII text or raw bytes.
 */
using NLog;
using System;
using System.Text;

namespace dalviNo.Models.RallaRen
{
    public class RallaRenCommand
    {
        /// <summary>
        /// Bit masks for the first header byte. GET is the absence of the SET bit (bit 0);
        /// HEADER_2BYTES is bit 1, LENGTH_2BYTES bit 2, CMD_2BYTES bit 3 and ERROR bit 7.
        /// </summary>
        public const byte GET = 0;
        public const byte SET = 1;
        public const byte HEADER_2BYTES = 2;
        public const byte LENGTH_2BYTES = 4;
        public const byte CMD_2BYTES = 8;
        public const byte ERROR = 128;
        /// <summary>
        /// Tested against the second header byte, so it shares the value 1 with SET without
        /// clashing.
        /// </summary>
        public const byte EXT_LENGTH_4BYTES = 1;

        /// <summary>
        /// Codes carried in the single byte that follows the command in an error reply.
        /// </summary>
        public enum Errors : byte
        {
            NoError = 0,
            Timeout = 1,
            InvalidCommand = 2,
            InvalidParameter = 3,
            InvalidLength = 4,
            FIFOFull = 5,
            FWUpdateError = 6,
            AccessDenied = 7,
            AuthRequired = 8,
            Busy = 9,
            SIPAuthRequired = 10,
            PowerOff = 11,
        }

        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Raw header value with its flag bits still in it; for a two-byte header the flag byte is
        /// the high byte.
        /// </summary>
        public ushort Header { get; set; }

        public ushort Command { get; set; }

        /// <summary>
        /// Number of parameter bytes. ToByteArray copies exactly this many bytes out of Param, so
        /// it has to match Param; the constructors and Update*Param methods set both together.
        /// </summary>
        public uint ParamLength { get; set; }

        public byte[]? Param { get; set; }

        public bool IsSetCommand { get; set; }

        public bool Is2ByteHeader { get; set; }

        public bool Is2ByteCommand { get; set; }

        public bool Is2ByteParamLength { get; set; }

        /// <summary>
        /// Takes precedence over Is2ByteParamLength in Parse, ToByteArray and ToString.
        /// </summary>
        public bool Is4ByteParamLength { get; set; }

        /// <summary>
        /// When true, ErrorCode takes the place of the length field and the parameter on the wire.
        /// </summary>
        public bool IsErrorReply { get; set; }

        public Errors ErrorCode { get; set; }

        /// <summary>
        /// Uses the name from Cmd when the command value is defined there. Otherwise it writes hex,
        /// 4 digits for a two-byte command and 2 for a one-byte one, and then prefixes SET_ or
        /// GET_. For example, an undefined one-byte GET command 0x1A gives "GET_0x1A".
        /// </summary>
        public string Name
        {
            get
            {
                string commandName;

                if (Enum.IsDefined(typeof(Cmd), this.Command))
                {
                    commandName = Enum.GetName(typeof(Cmd), this.Command);
                }
                else
                {
                    if (this.Is2ByteCommand)
                    {
                        commandName = string.Format("0x{0:X04}", this.Command);
                    }
                    else
                    {
                        commandName = string.Format("0x{0:X02}", this.Command);
                    }
                }

                if (this.IsSetCommand)
                {
                    return "SET_" + commandName;
                }
                else
                {
                    return "GET_" + commandName;
                }
            }
        }

        /// <summary>
        /// Creates an empty one-byte GET frame with every flag false; Parse starts from this and
        /// sets fields as it reads them.
        /// </summary>
        public RallaRenCommand()
        {
            this.Header = GET;
            this.Command = 0;
            this.ParamLength = 0;

            this.IsSetCommand = false;
            this.Is2ByteHeader = false;
            this.Is2ByteCommand = false;
            this.Is2ByteParamLength = false;
            this.Is4ByteParamLength = false;
            this.IsErrorReply = false;

            this.ErrorCode = Errors.NoError;
        }

        /// <summary>
        /// Derives the flags from the header value itself. A value above 0xFF is treated as a
        /// two-byte header: its high byte holds the flag bits and its low byte the control bits, so
        /// 0x0201 sets Is2ByteHeader and Is4ByteParamLength. A value of 0xFF or less is read as a
        /// one-byte header, and its HEADER_2BYTES bit is not consulted.
        /// </summary>
        public RallaRenCommand(ushort newHeader, ushort newCommand)
        {
            this.Header = newHeader;

            if (this.Header > 0xFF)
            {
                byte fieldValue = (byte)((this.Header & 0xFF00) >> 8);
                byte controlBits = (byte)(this.Header & 0xFF);

                this.Is2ByteHeader = true;

                if ((fieldValue & ERROR) != 0) { this.IsErrorReply = true; }

                if ((fieldValue & SET) != 0) { this.IsSetCommand = true; }

                if ((controlBits & EXT_LENGTH_4BYTES) != 0) { this.Is4ByteParamLength = true; }

                if ((fieldValue & LENGTH_2BYTES) != 0) { this.Is2ByteParamLength = true; }

                if ((fieldValue & CMD_2BYTES) != 0) { this.Is2ByteCommand = true; }
            }
            else
            {
                this.Is2ByteHeader = false;
                this.Is4ByteParamLength = false;

                if ((this.Header & ERROR) != 0) { this.IsErrorReply = true; }

                if ((this.Header & SET) != 0) { this.IsSetCommand = true; }

                if ((this.Header & LENGTH_2BYTES) != 0) { this.Is2ByteParamLength = true; }

                if ((this.Header & CMD_2BYTES) != 0) { this.Is2ByteCommand = true; }
            }

            this.Command = newCommand;
            this.ParamLength = 0;
        }

        /// <summary>
        /// Packs an integer parameter big-endian into 1, 2 or 4 bytes as newParamLength says, so
        /// length 2 with 0x1234 gives {0x12, 0x34}. For an error-reply header the value becomes
        /// ErrorCode instead and the length stays 0.
        /// </summary>
        public RallaRenCommand(ushort newHeader, ushort newCommand, uint newParamLength, uint newParam) : this(newHeader, newCommand)
        {
            string functionName = nameof(RallaRenCommand);

            if (this.IsErrorReply)
            {
                this.ParamLength = 0;
                this.ErrorCode = (Errors)newParam;
            }
            else
            {
                this.ParamLength = newParamLength;

                if (this.ParamLength > 0)
                {
                    if (this.ParamLength == 1)
                    {
                        this.Param = [ (byte)newParam ];
                    }
                    else if (this.ParamLength == 2)
                    {
                        this.Param =
                        [
                            (byte)((newParam & 0xFF00) >> 8),
                            (byte)(newParam & 0x00FF)
                        ];
                    }
                    else if (this.ParamLength == 4)
                    {
                        this.Param =
                        [
                            (byte)((newParam & 0xFF000000) >> 24),
                            (byte)((newParam & 0x00FF0000) >> 16),
                            (byte)((newParam & 0x0000FF00) >> 8),
                            (byte)(newParam & 0x000000FF)
                        ];
                    }
                    else
                    {
                        // Any other length is only logged: ParamLength keeps the value given while
                        // Param stays null.
                        m_logger.Error(functionName + ": Invalid parameter length detected (Required: 1, 2 or 4, Received: " + newParamLength + ")");
                    }
                }
            }
        }

        /// <summary>
        /// For an error reply only the first byte of newParam is used, and it becomes the error
        /// code.
        /// </summary>
        public RallaRenCommand(ushort newHeader, ushort newCommand, byte[] newParam) : this(newHeader, newCommand)
        {
            if (this.IsErrorReply)
            {
                this.ParamLength = 0;

                if ((newParam != null) && (newParam.Length > 0))
                {
                    this.ErrorCode = (Errors)newParam[0];
                }
            }
            else
            {
                if ((newParam != null) && (newParam.Length > 0))
                {
                    // Cloned so that later changes to the caller's array do not alter this
                    // command.
                    this.Param = (byte[])newParam.Clone();
                    this.ParamLength = (uint)this.Param.Length;
                }
                else
                {
                    this.ParamLength = 0;
                }
            }
        }

        /// <summary>
        /// Decodes a frame. The flags come from the first byte, and for a two-byte header also from
        /// the second. The fields are then read in order at the running offset fieldLength, while
        /// totalCommandLength adds up the expected size. For example, {0x01, 0x05, 0x02, 0xAA,
        /// 0xBB} is a one-byte SET header with command 0x05 and length 2; the expected size is 3 +
        /// 2 = 5 and Param is {0xAA, 0xBB}.
        /// </summary>
        public static RallaRenCommand Parse(byte[] CommandBytes)
        {
            string functionName = nameof(RallaRenCommand) + "." + nameof(Parse);

            RallaRenCommand protCommand = new RallaRenCommand();
            // Starts at one byte each for the header, the command and the length field; the flag
            // checks below add to it.
            uint totalCommandLength = 3;
            uint fieldLength = 0;

            if (CommandBytes.Length < totalCommandLength)
            {
                throw new ArgumentException($"Provided byte array has to be a least {totalCommandLength} bytes long", nameof(CommandBytes));
            }

            if ((CommandBytes[0] & ERROR) != 0) { protCommand.IsErrorReply = true; }

            if ((CommandBytes[0] & SET) != 0) { protCommand.IsSetCommand = true; }

            if ((CommandBytes[0] & HEADER_2BYTES) != 0)
            {
                protCommand.Is2ByteHeader = true;

                if ((CommandBytes[1] & EXT_LENGTH_4BYTES) != 0)
                {
                    protCommand.Is4ByteParamLength = true;

                    // With the 4-byte length flag in the second header byte the expected size
                    // grows by 3, otherwise by 1.
                    totalCommandLength += 3;
                }
                else
                {
                    totalCommandLength++;
                }
            }

            if ((CommandBytes[0] & LENGTH_2BYTES) != 0)
            {
                protCommand.Is2ByteParamLength = true;

                totalCommandLength++;
            }

            if ((CommandBytes[0] & CMD_2BYTES) != 0)
            {
                protCommand.Is2ByteCommand = true;

                totalCommandLength++;
            }

            if (protCommand.Is2ByteHeader)
            {
                protCommand.Header = (ushort)((CommandBytes[fieldLength] << 8) + CommandBytes[fieldLength + 1]);
                fieldLength += 2;
            }
            else
            {
                protCommand.Header = CommandBytes[fieldLength];
                fieldLength++;
            }

            if (protCommand.Is2ByteCommand)
            {
                protCommand.Command = (ushort)((CommandBytes[fieldLength] << 8) + CommandBytes[fieldLength + 1]);
                fieldLength += 2;
            }
            else
            {
                protCommand.Command = CommandBytes[fieldLength];
                fieldLength++;
            }

            if (protCommand.IsErrorReply)
            {
                // Error replies end here: the byte after the command is the error code, and no
                // length or parameter is read.
                protCommand.ErrorCode = (Errors)CommandBytes[fieldLength];
            }
            else
            {
                if (protCommand.Is4ByteParamLength)
                {
                    protCommand.ParamLength = (uint)((CommandBytes[fieldLength] << 24) + (CommandBytes[fieldLength + 1] << 16) + (CommandBytes[fieldLength + 2] << 8) + CommandBytes[fieldLength + 3]);
                    fieldLength += 4;
                }
                else if (protCommand.Is2ByteParamLength)
                {
                    protCommand.ParamLength = (ushort)((CommandBytes[fieldLength] << 8) + CommandBytes[fieldLength + 1]);
                    fieldLength += 2;
                }
                else
                {
                    protCommand.ParamLength = CommandBytes[fieldLength];
                    fieldLength++;
                }

                // Three zero bytes are rejected rather than returned as an empty GET frame.
                if ((protCommand.Header == 0) && (protCommand.Command == 0) && (protCommand.ParamLength == 0))
                {
                    throw new ArgumentException("Invalid RallaRen command because header, command and parameter length are all set to 0", nameof(CommandBytes));
                }

                totalCommandLength += protCommand.ParamLength;

                // An array of 258 bytes or more that is still shorter than the declared size is
                // accepted with a log entry and Param left null; the log says the rest of the
                // packet is read separately. A shorter array throws instead.
                if (CommandBytes.Length < totalCommandLength)
                {
                    if (CommandBytes.Length < 258)
                    {
                        throw new ArgumentException($"Provided byte array has to be {totalCommandLength} bytes long (Protocol overhead + parameter) but it's {CommandBytes.Length} bytes long", nameof(CommandBytes));
                    }
                    else
                    {
                        m_logger.Info($"{functionName}: Provided byte array has to be {totalCommandLength} bytes long (Protocol overhead + parameter) but it's {CommandBytes.Length} bytes long -> Rest of packet will be read separately");
                    }
                }
                else if (protCommand.ParamLength > 0)
                {
                    protCommand.Param = new byte[protCommand.ParamLength];
                    Array.Copy(CommandBytes, (int)fieldLength, protCommand.Param, 0, protCommand.ParamLength);
                }
                else
                {
                    // A zero-length parameter yields a null Param, not an empty array.
                    protCommand.Param = null;
                }
            }

            return protCommand;
        }

        /// <summary>
        /// Any exception from Parse is logged and turned into a null return, so callers must check
        /// for null.
        /// </summary>
        public static RallaRenCommand? TryParse(byte[] CommandBytes)
        {
            string functionName = nameof(RallaRenCommand) + "." + nameof(TryParse);

            try
            {
                return Parse(CommandBytes);
            }
            catch (Exception e)
            {
                m_logger.Error(e, functionName + ": Exception occurred while parsing byte array");
            }

            return null;
        }

        /// <summary>
        /// Any value not listed in Errors falls through to "Unknown error code".
        /// </summary>
        public static string TranslateErrorCodeToString(Errors errorCode)
        {
            switch (errorCode)
            {
                case Errors.NoError:
                    return "No error";

                case Errors.Timeout:
                    return "Timeout";

                case Errors.InvalidCommand:
                    return "Invalid command";

                case Errors.InvalidParameter:
                    return "Invalid parameter";

                case Errors.InvalidLength:
                    return "Invalid length";

                case Errors.FIFOFull:
                    return "FIFO full";

                case Errors.FWUpdateError:
                    return "Firmware update failed";

                case Errors.AccessDenied:
                    return "Access denied";

                case Errors.AuthRequired:
                    return "Authentication required";

                case Errors.Busy:
                    return "Busy";

                case Errors.SIPAuthRequired:
                    return "SIP Authentication required";

                case Errors.PowerOff:
                    return "Power off in progress";

                default:
                    return "Unknown error code";
            }
        }

        /// <summary>
        /// Writes the fields in the order Parse reads them: header, command, then either the error
        /// code or the length field and the parameter. The Is* properties choose the layout rather
        /// than the bits in Header, so the two must agree for Parse to read the result back the
        /// same way. For example, header 0x01, command 0x05, ParamLength 2 and Param {0xAA, 0xBB}
        /// give {0x01, 0x05, 0x02, 0xAA, 0xBB}.
        /// </summary>
        public byte[] ToByteArray()
        {
            // Scratch buffer; each branch below resizes it to the exact frame length.
            byte[] commandBytes = new byte[256];
            uint fieldIndex = 0;

            if (this.Is2ByteHeader)
            {
                commandBytes[fieldIndex] = (byte)((this.Header & 0xFF00) >> 8);
                commandBytes[fieldIndex + 1] = (byte)(this.Header & 0x00FF);
                fieldIndex += 2;
            }
            else
            {
                commandBytes[fieldIndex] = (byte)this.Header;
                fieldIndex++;
            }

            if (this.Is2ByteCommand)
            {
                commandBytes[fieldIndex] = (byte)((this.Command & 0xFF00) >> 8);
                commandBytes[fieldIndex + 1] = (byte)(this.Command & 0x00FF);
                fieldIndex += 2;
            }
            else
            {
                commandBytes[fieldIndex] = (byte)this.Command;
                fieldIndex++;
            }

            if (this.IsErrorReply)
            {
                // An error-reply frame is the header and the command plus one error-code byte,
                // which makes 3 bytes when both fields are one byte wide.
                var tmpCmdBytes = commandBytes;
                commandBytes = new byte[fieldIndex + 1];
                Array.Copy(tmpCmdBytes, commandBytes, Math.Min(commandBytes.Length, tmpCmdBytes.Length));
                commandBytes[fieldIndex] = (byte)this.ErrorCode;
            }
            else
            {
                if (this.Is4ByteParamLength)
                {
                    commandBytes[fieldIndex] = (byte)((this.ParamLength & 0xFF000000) >> 24);
                    commandBytes[fieldIndex + 1] = (byte)((this.ParamLength & 0x00FF0000) >> 16);
                    commandBytes[fieldIndex + 2] = (byte)((this.ParamLength & 0x0000FF00) >> 8);
                    commandBytes[fieldIndex + 3] = (byte)(this.ParamLength & 0x000000FF);
                    fieldIndex += 4;
                }
                else if (this.Is2ByteParamLength)
                {
                    commandBytes[fieldIndex] = (byte)((this.ParamLength & 0xFF00) >> 8);
                    commandBytes[fieldIndex + 1] = (byte)(this.ParamLength & 0x00FF);
                    fieldIndex += 2;
                }
                else
                {
                    commandBytes[fieldIndex] = (byte)this.ParamLength;
                    fieldIndex++;
                }

                if (this.ParamLength > 0)
                {
                    // Array.Resize keeps the bytes already written, so the parameter is appended
                    // after them; the frame can grow past 256 bytes this way.
                    Array.Resize(ref commandBytes, (int)(fieldIndex + this.ParamLength));
                    Array.Copy(this.Param, 0, commandBytes, fieldIndex, this.ParamLength);
                }
                else
                {
                    Array.Resize(ref commandBytes, (int)fieldIndex);
                }
            }

            return commandBytes;
        }

        /// <summary>
        /// Builds a space-separated hex dump whose field widths follow the same flags, such as
        /// "0x01 0x05 0x02 0xAA 0xBB". After 10 parameter bytes the rest is shown as " ...".
        /// </summary>
        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();

            if (this.Is2ByteHeader)
            {
                stringBuilder.Append("0x" + this.Header.ToString("X4"));

            }
            else
            {
                stringBuilder.Append("0x" + this.Header.ToString("X2"));
            }

            if (this.Is2ByteCommand)
            {
                stringBuilder.Append(" 0x" + this.Command.ToString("X4"));
            }
            else
            {
                stringBuilder.Append(" 0x" + this.Command.ToString("X2"));
            }

            if (this.IsErrorReply)
            {
                stringBuilder.Append(" 0x" + ((byte)this.ErrorCode).ToString("X2"));
            }
            else
            {
                if (this.Is4ByteParamLength)
                {
                    stringBuilder.Append(" 0x" + this.ParamLength.ToString("X8"));
                }
                else if (this.Is2ByteParamLength)
                {
                    stringBuilder.Append(" 0x" + this.ParamLength.ToString("X4"));
                }
                else
                {
                    stringBuilder.Append(" 0x" + this.ParamLength.ToString("X2"));
                }

                for (int i = 0; (this.Param != null) && (i < this.ParamLength); i++)
                {
                    if (i > 9)
                    {
                        stringBuilder.Append(" ...");
                        break;
                    }

                    stringBuilder.Append(" 0x" + this.Param[i].ToString("X2"));
                }
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Adding ERROR to the header's first byte sets its bit 7, which assumes the header does not already have it
        /// set; the reply keeps the same command.
        /// </summary>
        public RallaRenCommand CreateErrorReply(byte errorCode)
        {
            // Passes length 0 and the code to the integer constructor. Because the new header
            // carries the ERROR bit, that constructor stores the value as ErrorCode. A one-byte
            // header 0x01 becomes 0x81, and a two-byte header 0x0201 becomes 0x8201.
            return new RallaRenCommand((ushort)(this.Header + (this.Is2ByteHeader ? (ERROR << 8) : ERROR)), this.Command, 0, errorCode);
        }

        /// <summary>
        /// Decodes Param big-endian according to a ParamLength of 1, 2 or 4, so {0x12, 0x34} gives
        /// 0x1234. A null Param, any other length, or a Param shorter than ParamLength is logged
        /// and returns 0, which looks the same as a real zero.
        /// </summary>
        public uint GetParamAsInteger()
        {
            string functionName = nameof(RallaRenCommand) + "." + nameof(GetParamAsInteger);
            uint returnValue = 0;

            if (this.Param != null)
            {
                switch (this.ParamLength)
                {
                    case 1:     // byte
                        if (this.Param.Length >= 1)
                        {
                            returnValue = this.Param[0];
                        }
                        else
                        {
                            m_logger.Error($"{functionName}: Parameter size is smaller than specified length ({this.Param.Length} < {this.ParamLength})");
                        }
                        break;

                    case 2:     // ushort
                        if (this.Param.Length >= 2)
                        {
                            returnValue += (uint)(this.Param[0] << 8);
                            returnValue += this.Param[1];
                        }
                        else
                        {
                            m_logger.Error($"{functionName}: Parameter size is smaller than specified length ({this.Param.Length} < {this.ParamLength})");
                        }
                        break;

                    case 4:     // UInt32
                        if (this.Param.Length >= 4)
                        {
                            returnValue += (uint)(this.Param[0] << 24);
                            returnValue += (uint)(this.Param[1] << 16);
                            returnValue += (uint)(this.Param[2] << 8);
                            returnValue += this.Param[3];
                        }
                        else
                        {
                            m_logger.Error($"{functionName}: Parameter size is smaller than specified length ({this.Param.Length} < {this.ParamLength})");
                        }
                        break;

                    default:
                        m_logger.Error($"{functionName}: Invalid parameter length ({this.ParamLength})");
                        break;
                }
            }
            else
            {
                m_logger.Error(functionName + ": No parameter found");
            }

            return returnValue;
        }

        /// <summary>
        /// Decodes as ASCII, so bytes above 0x7F come out as '?'. A null Param is logged and yields
        /// an empty string.
        /// </summary>
        public string GetParamAsString()
        {
            string functionName = nameof(RallaRenCommand) + "." + nameof(GetParamAsString);

            if (this.Param != null)
            {
                return System.Text.Encoding.ASCII.GetString(this.Param);
            }
            else
            {
                m_logger.Error(functionName + ": No parameter found");
                return string.Empty;
            }
        }

        /// <summary>
        /// Param and ParamLength are replaced before the length is checked. When the method returns
        /// false, the old parameter is already gone and a zero-filled array of the requested length
        /// is in its place.
        /// </summary>
        public bool UpdateIntegerParam(uint newParam, uint newParamLength)
        {
            string functionName = $"{nameof(RallaRenCommand)}.{nameof(UpdateIntegerParam)}({newParam})";

            this.Param = new byte[newParamLength];
            this.ParamLength = newParamLength;

            switch (this.ParamLength)
            {
                case 1:
                    this.Param[0] = (byte)newParam;
                    break;

                case 2:
                    this.Param[0] = (byte)((newParam & 0xFF00) >> 8);
                    this.Param[1] = (byte)(newParam & 0x00FF);
                    break;

                case 4:
                    this.Param[0] = (byte)((newParam & 0xFF000000) >> 24);
                    this.Param[1] = (byte)((newParam & 0x00FF0000) >> 16);
                    this.Param[2] = (byte)((newParam & 0x0000FF00) >> 8);
                    this.Param[3] = (byte)(newParam & 0x000000FF);
                    break;

                default:
                    m_logger.Error($"{functionName}: Invalid parameter length ({newParamLength})");
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Null or empty text sets Param to null and the length to 0. Any other text is stored
        /// ASCII-encoded, and characters outside ASCII become '?'.
        /// </summary>
        public void UpdateStringParam(string newParam)
        {
            if (!string.IsNullOrEmpty(newParam))
            {
                var byteParam = Encoding.ASCII.GetBytes(newParam);
                this.Param = new byte[byteParam.Length];
                this.ParamLength = (uint)byteParam.Length;
                Array.Copy(byteParam, this.Param, byteParam.Length);
            }
            else
            {
                this.Param = null;
                this.ParamLength = 0;
            }
        }

        /// <summary>
        /// Stores a copy, so the caller's array stays independent. An empty array gives an empty
        /// Param with length 0, while null gives a null Param.
        /// </summary>
        public void UpdateByteArrayParam(byte[] newParam)
        {
            if (newParam == null)
            {
                this.Param = null;
                this.ParamLength = 0;
            }
            else
            {
                this.Param = new byte[newParam.Length];
                this.ParamLength = (uint)this.Param.Length;
                Array.Copy(newParam, this.Param, newParam.Length);
            }
        }
    }
}
