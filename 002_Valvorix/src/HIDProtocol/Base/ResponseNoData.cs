/*
 * Response for commands that return no payload; only the base Response checks apply.
 */
namespace Valvorix.HIDProtocol.Base
{
    public class ResponseNoData : Response
    {
        public ResponseNoData()
        {
        }
    }
}
