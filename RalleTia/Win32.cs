/*
 * Emulates a few handle-based Win32 calls on top of .NET named objects. Each Create call wraps a
 * Mutex, MemoryMappedFile or EventWaitHandle, stores it in a static dictionary under a fresh
 * counter value, and hands that value back as a pointer-typed handle; WaitForSingleObject and
 * CloseHandle look it up again. Mapped views are keyed by their real address instead, so the
 * pointer from MapViewOfFile is both usable memory and the key that UnmapViewOfFile closes. All
 * reads and writes of the table take its lock.
 */
using System;
using System.Collections.Generic;
using System.IO.MemoryMappedFiles;
using System.Threading;

namespace RalleTia {
    /// <summary>
    /// Resets the shared connection block and makes the Win32 calls of the interop through .NET's named
    /// objects, so that they run on Windows and under Mono alike. A handle is a key into the table of open objects.
    /// </summary>
    public static unsafe class Win32 {
        public const uint WAIT_OBJECT_0 = 0;
        public const uint WAIT_TIMEOUT = 258;
        public const uint WAIT_FAILED = 0xFFFFFFFF;

        /// <summary>
        /// Lives for the whole process; CloseHandle is the only place that removes an entry, and it
        /// disposes the object it removes.
        /// </summary>
        static readonly Dictionary<IntPtr, IDisposable> handles = new Dictionary<IntPtr, IDisposable>();
        /// <summary>
        /// Interlocked.Increment makes the first generated handle 1, so no generated handle is
        /// null.
        /// </summary>
        static int lastHandle;

        /// <summary>
        /// Zeroes the whole block: every string starts with '\0', every length is 0 and _ssl is
        /// false.
        /// </summary>
        public static void ResetSharedConn(MCSharedConn* sc) {
            *sc = default(MCSharedConn);
        }

        public static void* CreateMutex(bool initialOwner, string name) {
            return Open(new Mutex(initialOwner, name));
        }

        public static void* CreateFileMapping(int size, string name) {
            // CreateOrOpen joins an existing mapping of this name, or creates one of the given
            // size if there is none.
            return Open(MemoryMappedFile.CreateOrOpen(name, size));
        }

        public static void* MapViewOfFile(void* mapping) {
            // For an unknown handle Find returns null, the cast keeps the null, and
            // CreateViewAccessor then throws NullReferenceException.
            MemoryMappedViewAccessor view = ((MemoryMappedFile) Find(mapping)).CreateViewAccessor();
            // The view handle points at the start of the mapped pages; adding PointerOffset gives
            // the address of the view's first byte.
            byte* address = (byte*) view.SafeMemoryMappedViewHandle.DangerousGetHandle() + view.PointerOffset;
            // The accessor is stored under its own address, so closing that address disposes the
            // view.
            return Open(new IntPtr(address), view);
        }

        /// <summary>
        /// Creates a named event, or opens the existing one of that name.
        /// </summary>
        public static void* CreateEvent(bool manualReset, bool initialState, string name) {
            var mode = manualReset ? EventResetMode.ManualReset : EventResetMode.AutoReset;
            return Open(new EventWaitHandle(initialState, mode, name));
        }

        public static uint WaitForSingleObject(void* handle, int milliseconds) {
            var waitHandle = Find(handle) as WaitHandle;
            if(waitHandle == null) {
                return WAIT_FAILED;
            }
            // WaitOne returns false when the time runs out; -1 waits without limit.
            return waitHandle.WaitOne(milliseconds) ? WAIT_OBJECT_0 : WAIT_TIMEOUT;
        }

        public static bool CloseHandle(void* handle) {
            IDisposable obj;
            lock(handles) {
                // The entry is removed under the lock, so a second close of the same handle
                // returns false and disposes nothing.
                if(!handles.TryGetValue(new IntPtr(handle), out obj)) {
                    return false;
                }
                handles.Remove(new IntPtr(handle));
            }
            // Dispose runs outside the lock, so other lookups are not held up while the object
            // closes.
            obj.Dispose();
            return true;
        }

        public static bool UnmapViewOfFile(void* address) {
            return CloseHandle(address);
        }

        static void* Open(IDisposable obj) {
            return Open(new IntPtr(Interlocked.Increment(ref lastHandle)), obj);
        }

        static void* Open(IntPtr handle, IDisposable obj) {
            lock(handles) {
                // Dictionary.Add throws ArgumentException if the key is already present.
                handles.Add(handle, obj);
            }
            return handle.ToPointer();
        }

        static IDisposable Find(void* handle) {
            IDisposable obj;
            lock(handles) {
                // An unknown handle yields null instead of throwing.
                handles.TryGetValue(new IntPtr(handle), out obj);
            }
            return obj;
        }
    }
}
