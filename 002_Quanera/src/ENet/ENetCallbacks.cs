/*
 * Sequential struct carrying the allocation, freeing and out-of-memory delegates in a fixed order.
 */
using System.Runtime.InteropServices;

namespace ENet
{
    [StructLayout (LayoutKind.Sequential)]
    internal struct ENetCallbacks
    {
        public AllocCallback malloc;
        public FreeCallback free;
        public NoMemoryCallback noMemory;
    }
}
