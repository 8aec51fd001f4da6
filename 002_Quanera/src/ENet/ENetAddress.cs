/*
 * Holds a host as a 32-bit value and a port, laid out sequentially for interop.
 */
using System.Runtime.InteropServices;

namespace ENet
{
    [StructLayout (LayoutKind.Sequential)]
    internal struct ENetAddress
    {
        public uint host;
        public ushort port;
    }
}
