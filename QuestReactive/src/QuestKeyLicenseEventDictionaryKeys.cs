/*
 * Key names for license details stored in an event's AddValues dictionary, one for each of the 13
 * properties of QuestKeyLicenseProperties.
 */
namespace Quest.Reactive
{
    public class QuestKeyLicenseEventDictionaryKeys
    {
        public const string QUESTKEY_LICENSE_VERSION_KEY = "QuestKeyVersion";
        public const string QUESTKEY_LICENSE_EXPIRY_KEY = "QuestKeyExpiry";
        public const string QUESTKEY_LICENSE_DATEDTRIAL_KEY = "QuestKeyDatedTrial";
        public const string QUESTKEY_LICENSE_TRIAL_LIMIT_OVERRIDE_KEY = "QuestKeyTrialLimitOverride";
        public const string QUESTKEY_LICENSE_SYSDATE_TRIAL_KEY = "QuestKeySysDateTrial";
        public const string QUESTKEY_LICENSE_TERM_KEY = "QuestKeyTerm";
        public const string QUESTKEY_LICENSE_ENTERPRISE_KEY = "QuestKeyEnterprise";
        public const string QUESTKEY_LICENSE_TRIAL_LIMIT_KEY = "QuestKeyTrialLimit";
        public const string QUESTKEY_LICENSE_FREEWARE_KEY = "QuestKeyFreeware";
        public const string QUESTKEY_LICENSE_SITE_KEY = "QuestKeySite";
        /// <summary>
        /// The stored key text is "QuestKeyTrialLength", without a SysDate part, so any reader must
        /// match this exact string.
        /// </summary>
        public const string QUESTKEY_LICENSE_SYSDATE_TRIAL_LENGTH_KEY = "QuestKeyTrialLength";
        public const string QUESTKEY_LICENSE_MAGNITUDE_KEY = "QuestKeyMagnitude";
        public const string QUESTKEY_LICENSE_UOM_KEY = "QuestKeyUOM";
    }
}
