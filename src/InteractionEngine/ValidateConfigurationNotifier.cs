/*
 * Asks the engine to re-validate the current profile by writing true to a signal state path. The
 * call waits for the engine to acknowledge the write, and a non-Ok result code is only logged.
 */
using System;
using Tobii.Common.Logging;
using Tobii.Interaction.Framework;
using Tobii.Interaction.Model;



namespace Tobii.EyeX.Configuration.InteractionEngine
{
    public class ValidateConfigurationNotifier : IValidateConfigurationNotifier
    {
        #region Constants

        private const string SignalValidatePath = "signal.configflow.revalidate";

        #endregion


        #region Constructor

        public ValidateConfigurationNotifier(IContext context)
        {
            _context = context;
        }

        #endregion

        #region IValidateConfigurationNotifier

        //Force engine to re-validate current profile
        public void ValidateConfiguration()
        {
            this.LogInfo("Set " + SignalValidatePath +" to true");  
            
            // Blocks until the engine answers. Failure is not returned or thrown, so callers
            // cannot tell whether the signal was accepted.
            var resultCode = _context.SetState(SignalValidatePath, true).Result;
            if (resultCode != ResultCode.Ok)
            {
                this.LogError(String.Format("Failed to set state {0} with error code {1}", SignalValidatePath, resultCode));   
            }
        }

        #endregion

        #region Member variables

        private readonly IContext _context;
        #endregion
    }
}
