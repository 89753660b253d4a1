/*
 * Reports whether the current process runs in the built-in Administrators role or as LocalSystem;
 * Logger.Init uses this to choose its log folder.
 */
using System.Security.Principal;

namespace RalleTia {
    public class UACHelper {

        /// <summary>
        /// Determines whether this instance is admin.
        /// </summary>
        public static bool IsAdmin() {
            // A null identity falls through to false.
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            if(identity != null) {
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                var localSystemSid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
                // For root access
                if(principal.IsInRole(WindowsBuiltInRole.Administrator) || principal.IsInRole(localSystemSid)) {
                    return true;
                }
            }
            return false;
        }
    }
}
