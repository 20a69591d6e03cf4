/*
 * Holds a pay-per-use key with its realm and description, and exposes one fixed key through a
 * static property.
 */
namespace Tobii.EyeX.Configuration.EyeTrackerConnection
{
    public class PayPerUseKey
    {
        /// <summary>
        /// Private setters make these values readable but settable only through the constructor.
        /// </summary>
        public string Description { get; private set; }
        public int Realm { get; private set; }
        public string Key { get; private set; }

        public PayPerUseKey(int realm, string key, string description)
        {
            Description = description;
            Key = key;
            Realm = realm;
        }
    }

    public static class PayPerUseKeyProvider
    {
        public static PayPerUseKey OemSoftwareKey
        {
            get
            {
                // Builds a new key object on every read, always with realm 2.
                return new PayPerUseKey(2, "<PAY_PER_USE_KEY>", "Internal OEM developer key - works both on the Tobii Rex Dev and Tobii Rex Consumer.");
            }
        }
    }
}
