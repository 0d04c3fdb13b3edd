using System;

namespace Valvorix.HIDProtocol.Base
{
    public class ResponseError
    {
        /// <summary>
        ///     Generic, protocol level error codes
        /// </summary>
        public enum GenericErrorCodeEnum : byte
        {
            ERR_CMD_INVALID_UNSUPPORTED = 0x01,
            ERR_LENGTH = 0x02,
            ERR_CHECKSUM = 0x03,
            ERR_PARAMETER = 0x04
        }

        /// <summary>
        ///     Command which raised this error
        /// </summary>
        public ushort FailedCommand { get; internal set; }

        /// <summary>
        ///     Error code
        /// </summary>
        public byte ErrorCode { get; internal set; }

        /// <summary>
        ///     Returns the error code as a casted enum of class T
        /// </summary>
        /// <returns></returns>
        public T ErrorCodeEnum<T>()
        {
            // Any byte value converts, even one that is not defined in T.
            return (T)Enum.ToObject(typeof(T), ErrorCode);
        }

        /// <summary>
        ///     Default string getter
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Output looks like "Cmd=0x0102, ErrorCode=0x03 (ERR_CHECKSUM)". The name is left
            // empty for codes that are not generic.
            return string.Format("Cmd=0x{0:X4}, ErrorCode=0x{1:X2} ({2})", FailedCommand, ErrorCode,
                Enum.IsDefined(typeof(GenericErrorCodeEnum), ErrorCode) ? ((GenericErrorCodeEnum)ErrorCode).ToString() : string.Empty);
        }
    }
}
