using System;
using System.Runtime.InteropServices;

namespace RalleTia {
    public partial class RemoteControlInterop {
        /// <summary>
        /// The tests open the shared objects by these names, and so does the viewer.
        /// </summary>
        public const string MutexName = "MCSharedConnMutex";
        public const string MappingName = "MCSharedConn";
        public const string EventName = "MCSharedConnEvent";

        /// <summary>
        /// Publishes the parameters in the named shared block for the remote-control viewer.
        /// </summary>
        public unsafe RemoteControlInterop(RemoteControlParameters parameters) {
            mParameters = parameters;
            m_isDisposed = false;
            mutex = Win32.CreateMutex(false, MutexName);
            // CreateOrOpen reuses an existing mapping of this name, so the block may hold earlier
            // data until serialize resets it.
            mapping = Win32.CreateFileMapping(sizeof(MCSharedConn), MappingName);
            mem = Win32.MapViewOfFile(mapping);
            // The viewer sets the event once it has read the block.
            evt = Win32.CreateEvent(false, false, EventName);
            serialize((MCSharedConn*) mem);
        }

        /// <summary>
        /// Copies at most size-1 characters and a terminating '\0'.
        /// </summary>
        static unsafe void copyString(string value, char* buffer, int size) {
            // size must be at least 1 to leave room for the '\0'. For example, 300 characters into
            // a buffer of 260 keep 259, and buffer[259] gets the '\0'.
            int length = value == null ? 0 : Math.Min(value.Length, size - 1);
            for(int i = 0; i < length; i++) {
                buffer[i] = value[i];
            }
            buffer[length] = '\0';
        }

        /// <summary>
        /// Decodes a base64 string into the buffer and returns the number of bytes written.
        /// </summary>
        static unsafe int copyBinary(string value, byte* buffer, int size) {
            if(string.IsNullOrEmpty(value)) {
                return 0;
            }
            byte[] data = Convert.FromBase64String(value);
            // Longer data is cut to size, so 5000 decoded bytes return 4096.
            int length = Math.Min(data.Length, size);
            Marshal.Copy(data, 0, new IntPtr(buffer), length);
            return length;
        }
    }
}
