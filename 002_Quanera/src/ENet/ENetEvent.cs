/*
 * Sequential event record with peer and packet as raw pointers; EventType numbers its kinds 0 to
 * 4, with None as the zero default.
 */
using System;
using System.Runtime.InteropServices;

namespace ENet
{
    [StructLayout (LayoutKind.Sequential)]
    internal struct ENetEvent
    {
        public EventType type;
        public IntPtr peer;
        public byte channelID;
        public uint data;
        public IntPtr packet;
    }

    public enum EventType
    {
        None = 0,
        Connect = 1,
        Disconnect = 2,
        Receive = 3,
        Timeout = 4
    }
}
