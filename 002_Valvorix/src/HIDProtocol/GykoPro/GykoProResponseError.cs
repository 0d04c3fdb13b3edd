/*
 * Produces the error text for a reply. The base class text is used when it is not empty. Otherwise
 * the name of the matching ErrorCodes member is used, if the code is defined. An undefined code
 * with empty base text gives an empty string.
 */
using Valvorix.HIDProtocol.Base;

namespace Valvorix.HIDProtocol.GykoPro
{
    public class GykoProResponseError : ResponseError
    {
        

        public override string ToString()
        {
            var replyError = base.ToString();

            if (replyError == string.Empty && System.Enum.IsDefined(typeof(ErrorCodes), ErrorCode))
            {
                return ((ErrorCodes)ErrorCode).ToString();
            }
            
            return replyError;
        }

    }
}
