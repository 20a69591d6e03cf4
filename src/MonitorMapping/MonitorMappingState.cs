/*
 * The stages of monitor mapping: idle, loading, mapping and saving, plus an error state.
 */
namespace Tobii.EyeX.Configuration.MonitorMapping
{
    public enum MonitorMappingState
    {
        Idle,
        Loading,
        Mapping,
        SavingConfiguration,
        Error
    }
}
