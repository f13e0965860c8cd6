/*
 * Two protocol choices, Http and Https, for the socket listener's connection type.
 */
namespace ElveRo.CALLAREL.Utils.Comm.ReverseServer
{
    public enum Protocol
    {
        Http,
        Https
    }
}
