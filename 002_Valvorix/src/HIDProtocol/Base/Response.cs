using Valvorix.HIDProtocol.Core;

namespace Valvorix.HIDProtocol.Base
{
    /// <summary>
    /// Base for parsed responses. A response is valid only after SetDataPacket has been given a
    /// response-type frame that is not an error frame.
    /// </summary>
    public class Response : IResponse
    {
        /// <summary>
        /// This single parser instance is shared by all responses by default, so its receive state
        /// is shared as well.
        /// </summary>
        public static readonly DataPacketParser defaultParser = new DataPacketParser();

        /// <summary>
        /// Starts as invalid until a packet has been set.
        /// </summary>
        protected bool _parseError = true;

        private string _parseErrorMsg;
        private IDataPacketParser _parser = defaultParser;

        private bool _isResponseError;
        protected ResponseError _responseError;

        protected DataPacket _dataPacket;

        public IDataPacketParser Parser
        {
            get { return _parser; }
            set { _parser = value; }
        }

        public bool IsValid
        {
            get { return !_parseError && !_isResponseError; }
        }

        public bool IsErrorResponse
        {
            get { return _isResponseError; }
        }

        public ResponseError Error
        {
            get { return _responseError; }
        }

        public ushort Command
        {
            // Throws if no packet has been set yet, or if Clear() has been called.
            get { return _dataPacket.Command; }
        }

        /// <summary>
        ///     Clear response status
        /// </summary>
        public void Clear()
        {
            _parseError = true;
            _parseErrorMsg = string.Empty;
            _isResponseError = false;
            _dataPacket = null;
        }

        /// <summary>
        ///     Set current rsponse object status from a generic DataPacket
        /// </summary>
        /// <param name="packet"></param>
        public virtual void SetDataPacket(IDataPacket packet)
        {
            // A packet that is not a DataPacket becomes null here and makes the next check throw.
            var p = packet as DataPacket;

            // Reset parsing state
            _parseError = false;
            _isResponseError = false;
            _dataPacket = p;

            // Make sure this IS a response
            if (!p.IsResponse) FlagInvalid("Not a response type");

            // Check if the response is an error response
            if (p.Command == (ushort)CommandEnum.ERROR)
            {
                _isResponseError = true;
                _responseError = CreateResponseError(p);
            }
        }

        /// <summary>
        ///     Method to create response error instance. Needs to be here because each type of hardware can
        ///     support custom extensions and error codes.
        /// </summary>
        /// <param name="packet"></param>
        /// <returns></returns>
        protected virtual ResponseError CreateResponseError(DataPacket packet)
        {
            try
            {
                // The error payload is failed command (2 bytes, little-endian) followed by error
                // code (1 byte).
                packet.Reader.Reset();
                var error = new ResponseError();
                error.FailedCommand = (ushort)packet.Reader.ReadInt16();
                error.ErrorCode = packet.Reader.ReadByte();
                return error;
            }
            catch
            {
                // A short error payload leaves both IsErrorResponse and the parse error set.
                FlagInvalid("Invalid response error data");
                return null;
            }
        }

        /// <summary>
        ///     Flag this response as invalid, for given reason
        /// </summary>
        /// <param name="msg"></param>
        protected void FlagInvalid(string msg)
        {
            _parseError = true;
            _parseErrorMsg = msg;
        }
    }
}
