/*
 * Reports that the new-profile view has opened or closed; NewProfileViewModel makes both calls.
 */
namespace Tobii.EyeX.Configuration.InteractionEngine
{
    public interface INewProfileViewOpenNotifier
    {
        void NotifyNewProfileViewOpened();
        void NotifyNewProfileViewClosed();
    }
}
