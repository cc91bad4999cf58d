/*
 * macOS user lookup for ReactiveContext, returning the user id reported by SystemUtils.
 */
using Quest.Reactive.Utils;

namespace Quest.Reactive
{
    internal class OSXUserRetrievalStrategy : IUserRetrievalStrategy
    { 
        public string GetUser() => SystemUtils.GetOSXUID();

        /// <summary>
        /// Returning false means the machine id is prefixed to the user only when the configuration
        /// asks for it.
        /// </summary>
        public bool IsWellKnown(string user) => false;
    }
}
