/*
 * Carries a connection handle and a numeric reason code for a disconnection.
 */
namespace galtaFen.Modules
{
    public class DeviceDisconnectedEventArguments
    {
        public byte connectionHandle { get; set; }
        public ushort reason { get; set; }
    }
}
