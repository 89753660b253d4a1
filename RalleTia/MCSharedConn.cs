/*
 * Defines the fixed-size layout of the shared connection block: plain integers, inline char arrays
 * holding '\0'-terminated UTF-16 text, and inline byte arrays each preceded by a length field.
 * Every member is an unmanaged type, so the block can be written through a pointer, and sizeof
 * gives the whole size that the interop uses for the named mapping.
 */
namespace RalleTia {
    /// <summary>
    /// The connection block that the launcher shares with the remote-control viewer.
    /// </summary>
    public unsafe struct MCSharedConn {
        public int ConnTimeout;
        public int _connectionType;
        public int _connectionMode;
        public int _sensitivity;
        /// <summary>
        /// Each 260-char buffer keeps at most 259 characters of text, since one slot is reserved
        /// for the terminating '\0'.
        /// </summary>
        public fixed char _deviceId[260];
        public fixed char _userName[260];
        public fixed char _deviceName[260];
        public int _permissions;
        public fixed char _host[260];
        public fixed char _skinName[260];
        public fixed char _skinPath[260];
        public fixed char _skinURL[260];
        public fixed char _sessionid[1024];
        public bool _ssl;
        public short _configurationAttributes;
        public RemoteControlAttr _rcAttr;
        public sbyte _agentVersionHigh;
        public sbyte _agentVersionLow;
        public int _rootCertificateDataLen;
        /// <summary>
        /// Only the first _rootCertificateDataLen bytes are meaningful; the tests read the length
        /// first and then index the data.
        /// </summary>
        public fixed byte _rootCertificateData[4096];
        public int _certificateDataLen;
        public fixed byte _certificateData[4096];
        public int _certificateKeyLen;
        public fixed byte _certificateKeyData[4096];
    }

    public unsafe struct RemoteControlAttr {
        public int _accessMode;
        public int _noActivityTimeout;
        /// <summary>
        /// A 40-char token does not fit whole: the tests expect 39 characters plus the terminator.
        /// </summary>
        public fixed char _securityToken[40];
    }
}
