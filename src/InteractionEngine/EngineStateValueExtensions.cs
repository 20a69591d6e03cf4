/*
 * Reads engine state values with a fallback. A missing or invalid value yields the given default,
 * or default(T) in the one-argument overloads. The observer overloads read CurrentValue.
 */
namespace Tobii.EyeX.Configuration.InteractionEngine
{
    using Tobii.Interaction;

    public static class EngineStateValueExtensions
    {
        public static T GetValueOrDefault<T>(this IEngineStateObserver<T> observer)
        {
            return GetValueOrDefault(observer, default(T));
        }

        public static T GetValueOrDefault<T>(this IEngineStateObserver<T> observer, T defaultValue)
        {
            // Only CurrentValue is null-checked, not the observer itself. For an int observer with
            // no valid value, GetValueOrDefault() returns 0.
            if (observer.CurrentValue == null || !observer.CurrentValue.IsValid)
            {
                return defaultValue;
            }

            return observer.CurrentValue.Value;
        }

        /// <summary>
        /// This is true exactly when GetValueOrDefault would return the observed value instead of
        /// the fallback.
        /// </summary>
        public static bool CurrentValueIsValid<T>(this IEngineStateObserver<T> observer)
        {
            return observer.CurrentValue != null && observer.CurrentValue.IsValid;
        }

        public static T GetValueOrDefault<T>(this EngineStateValue<T> value)
        {
            return GetValueOrDefault(value, default(T));
        }

        public static T GetValueOrDefault<T>(this EngineStateValue<T> value, T defaultValue)
        {
            if (value == null || !value.IsValid)
            {
                return defaultValue;
            }

            return value.Value;
        }
        
    }

}
