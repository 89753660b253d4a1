/*
 * Holds remote-control connection settings, writes them into a native shared-connection block, and
 * releases the native handles behind that block. RemoteControlInterop keeps its handles, its
 * disposed flag and the current parameter set in static fields, so every instance shares one
 * state. serialize copies that parameter set field by field into the block, passing strings and
 * binary data through copies with fixed capacities. Destroy, Dispose and the finalizer all end in
 * the same release, which happens only once.
 */
using System;

namespace RalleTia
{
    /// <summary>
    /// Each property reads and writes its backing field without checks, so any narrowing or
    /// truncation happens only when serialize copies the values into the native block.
    /// </summary>
    public class RemoteControlParameters
    {

        public int ConnectionTimeout
        {
            get
            {
               return connTimeOut;
            }
            set
            {
                connTimeOut = value;
            }
        }

        public int ConnectionType
        {
            get
            {
                return connectionType;
            }

            set
            {
                connectionType = value;
            }
        }

        public int ConnectionMode
        {
            get
            {
                return connectionMode;
            }

            set
            {
                connectionMode = value;
            }
        }

        public int Sensitivity
        {
            get
            {
                return sensitivity;
            }

            set
            {
                sensitivity = value;
            }
        }

        public string DeviceId
        {
            get
            {
                return deviceId;
            }

            set
            {
                deviceId = value;
            }
        }

        public string UserName
        {
            get
            {
                return userName;
            }

            set
            {
                userName = value;
            }
        }

        public string DeviceName
        {
            get
            {
                return deviceName;
            }

            set
            {
                deviceName = value;
            }
        }

        public int Permissions
        {
            get
            {
                return permission;
            }

            set
            {
                permission = value;
            }
        }

        public string Host
        {
            get
            {
                return host;
            }

            set
            {
                host = value;
            }
        }

        public string SkinName
        {
            get
            {
                return skinName;
            }

            set
            {
                skinName = value;
            }
        }

        public string SkinPath
        {
            get
            {
                return skinPath;
            }

            set
            {
                skinPath = value;
            }
        }

        public string SkinURL
        {
            get
            {
                return skinUrl;
            }

            set
            {
                skinUrl = value;
            }
        }

        public bool EnableSSL
        {
            get
            {
                return ssl;
            }

            set
            {
                ssl = value;
            }
        }

        public int ConfigurationAttributes
        {
            get
            {
                return configurationAttributes;
            }

            set
            {
                configurationAttributes = value;
            }
        }

        public int RemoteControlAttributes
        {
            get
            {
                return remoteControlAttributes;
            }

            set
            {
                remoteControlAttributes = value;
            }
        }

        public int AgentVersionHigh
        {
            get
            {
                return agentVersionHigh;
            }

            set
            {
                agentVersionHigh = value;
            }
        }

        public int AgentVersionLow
        {
            get
            {
                return agentVersionLow;
            }

            set
            {
                agentVersionLow = value;
            }
        }

        public int NoActivityTimeout
        {
            get
            {
                return noActivityTimeout;
            }

            set
            {
                noActivityTimeout = value;
            }
        }

        public string RemoteControlSecurityToken
        {
            get
            {
                return remoteControlSecurityToken;
            }

            set
            {
                remoteControlSecurityToken = value;
            }
        }

        public string RootCertificate
        {
            get
            {
                return rootCertificate;
            }

            set
            {
                rootCertificate = value;
            }
        }

        public string Certificate
        {
            get
            {
                return certificate;
            }

            set
            {
                certificate = value;
            }
        }

        public string CertificateKey
        {
            get
            {
                return certificateKey;
            }

            set
            {
                certificateKey = value;
            }
        }
        public string SessionId {
            get {
                return sessionId;
            }

            set
            {
                sessionId = value;
            }
        }

        private int connTimeOut;

        private int connectionType;

        private int connectionMode;

        private int sensitivity;

        private string deviceId;

        private string userName;

        private string deviceName;

        private int permission;

        private string host;

        private string skinName;

        private string skinPath;

        private string skinUrl;

        private bool ssl;

        private int configurationAttributes;

        private int remoteControlAttributes;

        private int agentVersionHigh;

        private int agentVersionLow;

        private int noActivityTimeout;

        private string remoteControlSecurityToken;

        private string rootCertificate;

        private string certificate;

        private string certificateKey;

        private string sessionId;
        /// <summary>
        /// The string settings start as null; only the numeric settings and the SSL flag get
        /// explicit defaults here.
        /// </summary>
        public RemoteControlParameters()
        {
            connTimeOut = 0;
            connectionType = -1;
            connectionMode = 0;
            sensitivity = 2;
            permission = 0;
            // Because SSL is on by default, serialize copies the three certificate fields unless a
            // caller sets EnableSSL to false.
            ssl = true;
            configurationAttributes = 0;
            remoteControlAttributes = 0;
            agentVersionHigh = 0;
            agentVersionLow = 0;
            noActivityTimeout = 0;
        }

    }

    public partial class RemoteControlInterop : IDisposable
    {
        /// <summary>
        /// This flag is static, so disposing any one instance marks the shared handles as released
        /// for all instances and for later Destroy calls.
        /// </summary>
        static bool m_isDisposed;
        /// <summary>
        /// Raw handle and view pointers shared by every instance and released together by Destroy.
        /// </summary>
        unsafe static void* mutex;
        unsafe static void* mapping;
        unsafe static void* mem;
        unsafe static void* evt;
        /// <summary>
        /// Must be assigned before serialize runs; otherwise the first property read there throws
        /// NullReferenceException.
        /// </summary>
        static RemoteControlParameters mParameters;

        static public unsafe void serialize(MCSharedConn* sc)
        {
            // Runs before any field is written, so whatever it does to the block happens before
            // every assignment below.
            Win32.ResetSharedConn(sc);
            sc->ConnTimeout = mParameters.ConnectionTimeout;
            sc->_connectionType = mParameters.ConnectionType;
            sc->_connectionMode = mParameters.ConnectionMode;
            sc->_sensitivity = mParameters.Sensitivity;

            // The third argument is the destination capacity: 260 for the id, name, host and skin
            // fields, 1024 for the session id and 40 for the security token.
            copyString(mParameters.DeviceId, sc->_deviceId, 260);
            copyString(mParameters.UserName, sc->_userName, 260);
            copyString(mParameters.DeviceName, sc->_deviceName, 260);
            sc->_permissions = mParameters.Permissions;
            copyString(mParameters.Host, sc->_host, 260);
            copyString(mParameters.SkinName, sc->_skinName, 260);
            copyString(mParameters.SkinPath, sc->_skinPath, 260);
            copyString(mParameters.SkinURL, sc->_skinURL, 260);
            copyString(mParameters.SessionId, sc->_sessionid, 1024);

            sc->_ssl = mParameters.EnableSSL;
            // These casts narrow silently in an unchecked context: a ConfigurationAttributes of
            // 70000 becomes 4464 as a short, and an agent version of 200 becomes -56 as an sbyte.
            sc->_configurationAttributes = (short) mParameters.ConfigurationAttributes;
            // Access mode, no-activity timeout and security token go into the nested
            // remote-control attribute block rather than the top level.
            sc->_rcAttr._accessMode = mParameters.RemoteControlAttributes;
            sc->_agentVersionHigh = (sbyte) mParameters.AgentVersionHigh;
            sc->_agentVersionLow = (sbyte) mParameters.AgentVersionLow;
            sc->_rcAttr._noActivityTimeout = mParameters.NoActivityTimeout;
            copyString(mParameters.RemoteControlSecurityToken, sc->_rcAttr._securityToken, 40);
            // The test reads back the flag just written from EnableSSL; when it is false, the
            // certificate buffers and length fields keep whatever the reset step left in them.
            if(sc->_ssl) {
                // Each length field takes the value copyBinary returns for a buffer with a
                // capacity of 4096, not the length of the input string.
                sc->_rootCertificateDataLen = copyBinary(mParameters.RootCertificate, sc->_rootCertificateData, 4096);
                sc->_certificateDataLen = copyBinary(mParameters.Certificate, sc->_certificateData, 4096);
                sc->_certificateKeyLen = copyBinary(mParameters.CertificateKey, sc->_certificateKeyData, 4096);
            }
        }

        static public unsafe void Destroy() {
            // The early return makes every call after the first do nothing.
            if(m_isDisposed) {
                return;
            }
            // Waits up to 10000 ms for the event to be signaled; the result is not checked, so
            // after a timeout every handle is still released.
            Win32.WaitForSingleObject(evt, 10000);
            // Logs the mutex pointer as an IntPtr so this close can be matched to that handle in
            // the log.
            Logger.WriteInfo("Closing mutex: {0}", new System.IntPtr( mutex ).ToString());
            Win32.CloseHandle(mutex);
            Win32.CloseHandle(mapping);
            Win32.UnmapViewOfFile(mem);
            Win32.CloseHandle(evt);
            m_isDisposed = true;
        }

        /// <summary>
        /// Runs Dispose(false) when the collector finalizes an instance that was never disposed.
        /// </summary>
        ~RemoteControlInterop() {
            Dispose(false);
        }


        /// <summary>
        /// Suppressing finalization after Dispose(true) keeps the finalizer from running for this
        /// instance.
        /// </summary>
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// disposing is true when called from Dispose and false when called from the finalizer;
        /// both paths end in Destroy, which checks the flag itself, so the outer check only skips
        /// the call.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            // If this is a call to Dispose, release the handles only once.
            if(disposing) {
                // Check to see if Dispose has already been called.
                if(!m_isDisposed) {
                    _Dispose();
                    // Indicate that the instance has been disposed.
                    m_isDisposed = true;
                }
            }
            else {
                _Dispose();
            }
        }

        
        // Destroy releases the handles only once, whichever of Destroy, Dispose and the finalizer comes first.
        private void _Dispose() {
            Destroy();
        }
    }
}
