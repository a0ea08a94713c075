/*
 * Exception type the VPN code throws with a descriptive message, optionally wrapping an underlying
 * cause.
 */
namespace DormeTec.Services
{
    public sealed class VpnException : Exception
    {
        public VpnException(string message)
            : base(message)
        {
        }

        public VpnException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
