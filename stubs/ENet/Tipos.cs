// Stand-in for the parts of the ENet C# binding that 002_Quanera/src/ENet names and no registry
// serves here: Event, Address and NoMemoryCallback. No member of them is called.
using System.Runtime.InteropServices;

namespace ENet
{
    /// <summary>Called by the native library when it runs out of memory.</summary>
    public delegate void NoMemoryCallback();

    /// <summary>An event handed to native code by reference; it holds the native layout.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Event
    {
        internal ENetEvent nativeEvent;
    }

    /// <summary>An address handed to native code by reference; it holds the native layout.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Address
    {
        internal ENetAddress nativeAddress;
    }
}
