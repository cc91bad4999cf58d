/*
 * Internal contract for returning a user string and testing one with IsWellKnown.
 */
using System.Security.Principal;

namespace Quest.Reactive
{
    internal interface IUserRetrievalStrategy
    {
        string GetUser();
        bool IsWellKnown(string user);
    }
}
