namespace Valvorix.HIDProtocol.Core
{
    /// <summary>
    /// returnCode reports success; response may carry the parsed reply.
    /// </summary>
    public delegate void AsyncResponseCallback(object sender, bool returnCode, IResponse response);
}
