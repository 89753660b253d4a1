/*
 * Tests the interop by playing the viewer. Each case opens the viewer's named event, constructs
 * the interop, opens the named mapping itself and reads the block through a raw pointer, then sets
 * the event before the interop is disposed. The cases cover field values, defaults, string
 * truncation, certificates copied only with SSL, and the handles being closed only once across
 * Destroy, Dispose and the finalizer.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Reflection;
using System.Threading;
using RalleTia;
using Xunit;

// The interop keeps its handles in static fields and uses fixed names for its shared objects.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalleTia.Tests {
    public unsafe class RemoteControlInteropTests {
        /// <summary>
        /// Pointer types cannot be generic arguments, so a lambda taking MCSharedConn* needs its
        /// own delegate type instead of an Action.
        /// </summary>
        delegate void BlockCheck(MCSharedConn* sc);

        // Publishes the parameters, reads the block back as the viewer would and sets the viewer's event.
        static void Publish(RemoteControlParameters parameters, BlockCheck check) {
            // The event is created unsignalled before the interop, so the interop's CreateEvent
            // opens this same event.
            using(var viewerEvent = new EventWaitHandle(false, EventResetMode.AutoReset, RemoteControlInterop.EventName))
            using(new RemoteControlInterop(parameters))
            using(var mapping = MemoryMappedFile.OpenExisting(RemoteControlInterop.MappingName))
            using(var view = mapping.CreateViewAccessor()) {
                byte* block = null;
                // AcquirePointer takes a reference on the handle, so ReleasePointer must follow in
                // finally even when an assertion throws.
                view.SafeMemoryMappedViewHandle.AcquirePointer(ref block);
                try {
                    // PointerOffset is added for the same reason as in Win32.MapViewOfFile: it
                    // reaches the view's first byte.
                    check((MCSharedConn*) (block + view.PointerOffset));
                }
                finally {
                    view.SafeMemoryMappedViewHandle.ReleasePointer();
                }
                // Using blocks unwind in reverse order, so the event is signalled before the
                // interop is disposed and before the event itself is closed.
                viewerEvent.Set();
            }
        }

        [Fact]
        public void PublishesTheParametersInTheSharedBlock() {
            var parameters = new RemoteControlParameters {
                Host = "rc.example.test",
                DeviceId = "device-7",
                ConnectionTimeout = 30,
                Permissions = 5,
                ConfigurationAttributes = 3,
                RemoteControlAttributes = 2,
                NoActivityTimeout = 600,
                AgentVersionHigh = 14,
                RemoteControlSecurityToken = "token"
            };
            Publish(parameters, sc => {
                // new string(char*) reads up to the first '\0', which is how each buffer turns
                // back into text.
                Assert.Equal("rc.example.test", new string(sc->_host));
                Assert.Equal("device-7", new string(sc->_deviceId));
                Assert.Equal(30, sc->ConnTimeout);
                // Neither _connectionType nor _sensitivity is set above, so these are the values
                // the block gets when the parameters leave them out.
                Assert.Equal(-1, sc->_connectionType);
                Assert.Equal(2, sc->_sensitivity);
                Assert.Equal(5, sc->_permissions);
                // EnableSSL is not set above, yet _ssl is expected to be true.
                Assert.True(sc->_ssl);
                Assert.Equal(3, sc->_configurationAttributes);
                // RemoteControlAttributes is expected in _rcAttr._accessMode.
                Assert.Equal(2, sc->_rcAttr._accessMode);
                Assert.Equal(600, sc->_rcAttr._noActivityTimeout);
                Assert.Equal("token", new string(sc->_rcAttr._securityToken));
                Assert.Equal(14, sc->_agentVersionHigh);
            });
        }

        [Fact]
        public void CutsLongStringsAndLeavesNullStringsEmpty() {
            var parameters = new RemoteControlParameters {
                UserName = new string('u', 300),
                RemoteControlSecurityToken = new string('t', 40)
            };
            Publish(parameters, sc => {
                // The 300 characters exceed the 260-char buffer, so 259 are kept and slot 259
                // holds the terminator.
                Assert.Equal(new string('u', 259), new string(sc->_userName));
                Assert.Equal('\0', sc->_userName[259]);
                Assert.Equal(new string('t', 39), new string(sc->_rcAttr._securityToken));
                // A null DeviceName leaves the buffer beginning with '\0', so it reads back empty.
                Assert.Equal("", new string(sc->_deviceName));
            });
        }

        [Fact]
        public void CopiesCertificatesOnlyWithSsl() {
            // Four bytes are encoded as base64; the last one, 250, is above 127, and reading it
            // back shows that the bytes survive decoding unchanged.
            var certificate = Convert.ToBase64String(new byte[] { 1, 2, 3, 250 });
            var parameters = new RemoteControlParameters { RootCertificate = certificate, Certificate = certificate, EnableSSL = false };
            Publish(parameters, sc => {
                Assert.False(sc->_ssl);
                // With EnableSSL false both lengths stay 0, even though certificate strings are
                // given.
                Assert.Equal(0, sc->_rootCertificateDataLen);
                Assert.Equal(0, sc->_certificateDataLen);
            });

            // The same parameters are published again with SSL on; each Publish builds a fresh
            // interop over the named block.
            parameters.EnableSSL = true;
            Publish(parameters, sc => {
                Assert.Equal(4, sc->_rootCertificateDataLen);
                Assert.Equal(250, sc->_rootCertificateData[3]);
                Assert.Equal(4, sc->_certificateDataLen);
                // No key was given, so its length stays 0.
                Assert.Equal(0, sc->_certificateKeyLen);
            });
        }

        // Destroy, Dispose and the finalizer share the static handles, so together they close them once.
        [Fact]
        public void ClosesTheHandlesOnlyOnce() {
            var log = new StringWriter();
            var listener = new TextWriterTraceListener(log);
            Trace.Listeners.Add(listener);
            // Counts the trace lines about closing the mutex, which is one line for each time the
            // handles are actually closed.
            Func<int> closings = () => log.ToString().Split('\n').Count(line => line.Contains("Closing mutex"));
            try {
                // A manual-reset event that is set at creation stays signalled through every wait,
                // so it serves both interops below.
                using(new EventWaitHandle(true, EventResetMode.ManualReset, RemoteControlInterop.EventName)) {
                    using(new RemoteControlInterop(new RemoteControlParameters())) {
                        // Destroy closes the handles inside the using, so the Dispose at the end
                        // of the block must not close them again, and the count stays 1.
                        RemoteControlInterop.Destroy();
                    }
                    Assert.Equal(1, closings());

                    var interop = new RemoteControlInterop(new RemoteControlParameters());
                    interop.Dispose();
                    // Finalize is not public, so reflection invokes it directly, here after
                    // Dispose has already run.
                    typeof(RemoteControlInterop).GetMethod("Finalize", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(interop, null);
                    RemoteControlInterop.Destroy();
                    // Dispose, the finalizer and Destroy in a row add only one more closing, which
                    // makes two in total.
                    Assert.Equal(2, closings());
                }
            }
            finally {
                // Removing the listener in finally keeps it from collecting trace output from
                // other tests.
                Trace.Listeners.Remove(listener);
            }
        }
    }
}
