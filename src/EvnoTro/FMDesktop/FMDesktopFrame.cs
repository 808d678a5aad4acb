/*
 * Carries one captured image from a queue to a texture upload: an owned unmanaged copy and, during
 * the upload, a NativeArray.
 */
using System;
using Unity.Collections;


namespace EvnoTro.FMDesktop
{
    public class FMDesktopFrame
    {
        /// <summary>
        /// Frees both buffers and resets them, so a second call does nothing.
        /// </summary>
        public void Dispose()
        {
            if (RGBNativeArray.IsCreated)
            {
                RGBNativeArray.Dispose();
                RGBNativeArray = default;
            }

            if(RGBPtr != IntPtr.Zero)
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(RGBPtr);
                RGBPtr = IntPtr.Zero;
            }
           
        }

        public IntPtr RGBPtr { get; set; }
        public int RGBLength   { get; set; }
        public NativeArray<byte> RGBNativeArray { get; set; }
    }
}
