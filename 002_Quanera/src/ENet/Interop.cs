/*
 * Delegate signatures for allocation, freeing, checksumming buffers, and intercepting received
 * data with its length; sizes travel as IntPtr.
 */
using System;

namespace ENet
{
    public delegate IntPtr AllocCallback (IntPtr size);
    public delegate void FreeCallback (IntPtr memory);
    public delegate ulong ChecksumCallback (IntPtr buffers, int bufferCount);
    public delegate int InterceptCallback (ref Event @event, ref Address address, IntPtr receivedData, int receivedDataLength);
}
