namespace Tobii.EyeX.Configuration.Common
{
    using System;

    /// <summary>
    /// Carries the result of a finished configuration flow.
    /// </summary>
    public class ConfigurationResultEventArgs : EventArgs
    {
        public ConfigurationResultEventArgs(ConfigurationResult result)
        {
            ConfigurationResult = result;
        }

        public ConfigurationResult ConfigurationResult { get; }
    }
}
