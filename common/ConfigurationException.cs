namespace Tobii.EyeX.Configuration.Common
{
    using System;

    /// <summary>
    /// A configuration call of the system (display queries, stored mappings) failed.
    /// </summary>
    public class ConfigurationException : Exception
    {
        public ConfigurationException(string message)
            : base(message)
        {
        }

        public ConfigurationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
