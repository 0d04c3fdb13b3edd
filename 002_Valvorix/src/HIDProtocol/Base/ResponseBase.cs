/*
 * Sends SetDataPacket through SetData, so subclasses that override SetData still get the base
 * Response checks.
 */
using System;
using Valvorix.HIDProtocol.Core;

namespace Valvorix.HIDProtocol.Base
{
    [Obsolete("ResponseBase is deprecated, use Response")]
    public class ResponseBase : Response
    {
        public override void SetDataPacket(IDataPacket packet)
        {
            SetData(packet as DataPacket);
        }

        public virtual void SetData(DataPacket packet)
        {
            base.SetDataPacket(packet);
        }
    }
}
