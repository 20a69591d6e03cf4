namespace Tobii.EyeX.Configuration.DisplayHandling {
    /// <summary>
    /// The mapping mode of the current (active) screen setup.
    /// </summary>
    public enum MappingMode {
        /// <summary>
        /// Default value of the enum, used when the mapping mode is not known.
        /// </summary>
        Unknown,
        Standard,
        Static,
        Advanced,
    }
}
