using System;
using Valvorix.HIDProtocol.Core;

namespace Valvorix.HIDProtocol.Base
{
    /// <summary>
    /// Builds its frame lazily when DataPacket is read.
    /// </summary>
    public class Request : IRequest
    {
        /// <summary>
        /// By default every request has a builder of its own, so building two requests at the
        /// same time cannot mix their payloads.
        /// </summary>
        private DataPacketBuilder _dataPacketBuilder = new DataPacketBuilder();

        protected ushort _command;

        [Obsolete("Don't modify _data but use the DataPacketBuilder instead")]
        protected byte[] _data;

        public ushort Command
        {
            get { return _command; }
        }

        public IDataPacket DataPacket
        {
            get { return BuildDataPacket(); }
        }

        public DataPacketBuilder DataPacketBuilder
        {
            get { return _dataPacketBuilder; }
            set { _dataPacketBuilder = value; }
        }

        /// <summary>
        /// Constructor accepting a CommandEnum
        /// </summary>
        /// <param name="command">a value of the CommandEnum</param>
        public Request(CommandEnum command)
        {
            _command = (ushort) command;
            _data = new byte[0];
            _dataPacketBuilder.Reset();
        }

        /// <summary>
        /// Constructor accepting a generic ushort
        /// </summary>
        /// <param name="command">command ID</param>
        public Request(ushort command)
        {
            _command = command;
            _data = new byte[0];
            _dataPacketBuilder.Reset();
        }

        /// <summary>
        ///     Builds a DataPacket during the transmission of the request
        /// </summary>
        /// <returns>Final IDataPacket</returns>
        protected virtual IDataPacket BuildDataPacket()
        {
            // When _data is set, it replaces whatever the builder holds. When _data is empty, the
            // builder's current contents are sent.
            if (_data.Length > 0)
            {
                _dataPacketBuilder.Reset();
                _dataPacketBuilder.AddBytes(_data);
            }
            return _dataPacketBuilder.ToDataPacket(DataPacketType.REQUEST, _command);
        }
    }
}
