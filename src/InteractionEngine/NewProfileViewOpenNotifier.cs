using System;
using Tobii.Common.Logging;
using Tobii.Interaction.Framework;
using Tobii.Interaction.Model;

namespace Tobii.EyeX.Configuration.InteractionEngine
{
    public class NewProfileViewOpenNotifier : INewProfileViewOpenNotifier
    {
        private readonly IContext _context;

        public NewProfileViewOpenNotifier(IContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Blocks until the engine confirms the write; a failure is only logged and never thrown,
        /// so the view opens either way.
        /// </summary>
        public void NotifyNewProfileViewOpened()
        {
            //Inform engine that new profile view is active to allow engine to e.g. defer some operations until the new profile dialog is closed
            this.LogInfo("Set signal.configflow.newprofileviewactive to true");
            
            var resultCode = _context.SetState(ConfigurationStatePath.NewProfileViewActive, true).Result;
            if (resultCode != ResultCode.Ok)
            {
                this.LogError(String.Format("Failed to set state signal.configflow.newprofileviewactive to true with error code {0}", resultCode));
            }
        }
        /// <summary>
        /// Must pair with NotifyNewProfileViewOpened, or the engine keeps the flag set. As on open,
        /// a failure is only logged.
        /// </summary>
        public void NotifyNewProfileViewClosed()
        {
            //Inform engine that new profile view is closed
            this.LogInfo("Set signal.configflow.newprofileviewactive to false");
            
            var resultCode = _context.SetState(ConfigurationStatePath.NewProfileViewActive, false).Result;
            if (resultCode != ResultCode.Ok)
            {
                this.LogError(String.Format("Failed to set state signal.configflow.newprofileviewactive to false with error code {0}", resultCode));
            }
        }
    }
}
