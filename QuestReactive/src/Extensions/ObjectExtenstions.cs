/*
 * Extension that turns a null reference into an empty string and otherwise returns the object's
 * own ToString result.
 */
namespace Quest.Reactive.Extensions
{
    public static class ObjectExtenstions
    {
        public static string ToStringWillEmptyIfNull(this object aObject)
        {
            if (aObject == null)
            {
                return string.Empty;
            }

            return aObject.ToString();
        }
    }
}
