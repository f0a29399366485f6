/*
 * Wraps a blockmap held by the RTSNative library through P/Invoke, exposing per-cell flag access
 * and range mark, unmark and restriction queries typed as BlockMap.EBlockFlag. Flags cross the
 * boundary as a single byte. The instance owns the native handle: Dispose or the finalizer
 * destroys it once and zeroes the pointer.
 */
using System;
using UnityEngine;
using System.Runtime.InteropServices;

public class NativeBlockmap : IDisposable
{
    [DllImport("RTSNative")]
    private static extern IntPtr CreateBlockmap(int width, int height);

    [DllImport("RTSNative")]
    private static extern void DestroyBlockmap(IntPtr blockmap);

    [DllImport("RTSNative")]
    private static extern byte Blockmap_Get(IntPtr blockmap, int idx);

    [DllImport("RTSNative")]
    private static extern void Blockmap_Set(IntPtr blockmap, int idx, byte value);

    [DllImport("RTSNative")]
    private static extern void Blockmap_MarkBlockmap(IntPtr blockmap, int idx, int size, byte flags);

    [DllImport("RTSNative")]
    private static extern void Blockmap_UnmarkBlockmap(IntPtr blockmap, int idx, int size, byte flags);

    [DllImport("RTSNative")]
    private static extern bool Blockmap_IsBlockRestricted(IntPtr blockmap, int idx, int size, byte flags);

    private IntPtr nativePtr;
    public NativeBlockmap(int width, int height)
    {
        nativePtr = CreateBlockmap(width, height);
    }

    /// <summary>
    /// Reads or writes one cell's flags, converted to and from a byte.
    /// </summary>
    public BlockMap.EBlockFlag this[int idx]
    {
        get
        {
            return (BlockMap.EBlockFlag)Blockmap_Get(nativePtr, idx);
        }
        set
        {
            Blockmap_Set(nativePtr, idx, (byte)value);
        }
    }

    public void MarkBlockmap(int idx, int size, BlockMap.EBlockFlag flags)
    {
        Blockmap_MarkBlockmap(nativePtr, idx, size, (byte)flags);
    }

    public void UnmarkBlockmap(int idx, int size, BlockMap.EBlockFlag flags)
    {
        // Passes the complement of flags, a mask of bits to keep: flags 0b00000100 become
        // 0b11111011.
        Blockmap_UnmarkBlockmap(nativePtr, idx, size, (byte)~(byte)(flags));
    }

    public bool IsBlockRestricted(int idx, int size, BlockMap.EBlockFlag flags)
    {
        return Blockmap_IsBlockRestricted(nativePtr, idx, size, (byte)flags);
    }

    public void Dispose()
    {
        DisposeInternal();
        // After an explicit dispose the finalizer is not needed, so it is suppressed.
        GC.SuppressFinalize(this);
    }

    private void DisposeInternal()
    {
        // The zero check makes a second Dispose, or the finalizer after Dispose, do nothing.
        if (nativePtr != IntPtr.Zero)
        {
            DestroyBlockmap(nativePtr);
            nativePtr = IntPtr.Zero;
        }
    }

    ~NativeBlockmap()
    {
        DisposeInternal();
    }
}
