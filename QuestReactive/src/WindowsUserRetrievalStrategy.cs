/*
 * Windows user lookup for ReactiveContext, based on the current account's security identifier
 * (SID).
 */
using System.Linq;
using System.Security.Principal;
using System;

namespace Quest.Reactive
{
    internal class WindowsUserRetrievalStrategy : IUserRetrievalStrategy
    {
        public string GetUser()
        {
            return WindowsIdentity.GetCurrent().User.Value;
        }

        /// <summary>
        /// Parses the SID string, which throws on invalid text, and checks it against every
        /// WellKnownSidType value. For example, "S-1-5-18" (LocalSystem) returns true.
        /// </summary>
        public bool IsWellKnown(string userSsid)
        {
            var lUser = new SecurityIdentifier(userSsid);
            return Enum.GetValues(typeof(WellKnownSidType)).Cast<WellKnownSidType>().Any(type => lUser.IsWellKnown(type));
        }
    }
}
