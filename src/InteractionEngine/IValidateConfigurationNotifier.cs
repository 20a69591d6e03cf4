/*
 * A single call that asks for the current configuration to be validated.
 */
namespace Tobii.EyeX.Configuration.InteractionEngine
{
    public interface IValidateConfigurationNotifier
    {
        void ValidateConfiguration();
    }
}
