/*
 * Makes responses of this type carry a GykoProResponseError, so their error text can fall back to
 * GykoPro error code names.
 */
using Valvorix.HIDProtocol.Base;

namespace Valvorix.HIDProtocol.GykoPro
{
    public class GykoProResponse : Response
    {
        public GykoProResponse()
        {
            _responseError = new GykoProResponseError();
        }
    }
}
