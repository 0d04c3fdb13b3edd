namespace Valvorix.HIDProtocol.Core
{
    /// <summary>
    /// success tells whether a valid reply came; response may carry the parsed reply.
    /// </summary>
    public delegate void AsyncResponseCallback(object sender, bool success, IResponse response);
}
