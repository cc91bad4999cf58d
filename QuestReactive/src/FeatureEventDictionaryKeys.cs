/*
 * Key names used in AddValues for feature events, covering category, duration and a changed
 * value's old and new text.
 */
namespace Quest.Reactive
{
    public class FeatureEventDictionaryKeys
    {
        public const string FEATURE_CATEGORY = "Category";
        public const string FEATURE_DURATION_KEY = "Duration";
        /// <summary>
        /// Used together with FEATURE_VALUE_CHANGED_TO_KEY to record both sides of a change.
        /// </summary>
        public const string FEATURE_VALUE_CHANGED_FROM_KEY = "FeatureOldItemValue";
        public const string FEATURE_VALUE_CHANGED_TO_KEY = "FeatureNewItemValue";
    }
}
