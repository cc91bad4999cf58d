using QSecurityIdentifier = System.Security.Principal.SecurityIdentifier;
using QIdentityReference = System.Security.Principal.IdentityReference;
using QWindowsIdentity = System.Security.Principal.WindowsIdentity;
using QWellKnownSidType = System.Security.Principal.WellKnownSidType;
using System.Linq;
using System.Security.Principal;
using System;

namespace Quest.Reactive
{
    /// <summary>
    /// Identifies the user by SID string of the current Windows identity.
    /// </summary>
    internal class WindowsUserRetrievalStrategy : IUserRetrievalStrategy
    {
        public string GetUser()
        {
            var lUserSsidReference = QWindowsIdentity.GetCurrent().User as QIdentityReference;
            return lUserSsidReference.Value;
        }

        public bool IsWellKnown(string userSsid)
        {
            var lUser = new QSecurityIdentifier(userSsid);
            // True if the SID matches any WellKnownSidType; throws if userSsid is not a valid SID
            // string.
            return Enum.GetValues(typeof(QWellKnownSidType)).Cast<QWellKnownSidType>().Any(type => lUser.IsWellKnown(type));
        }
    }
}
