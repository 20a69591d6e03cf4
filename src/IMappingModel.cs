/*
 * Declares a disposable mapping process with start and stop calls whose outcome arrives as a
 * MappingResult through Completed.
 */
using System;
using Tobii.EyeX.Configuration.Common;
using Tobii.EyeX.Configuration.DisplayHandling;
using Tobii.Common.Logging;

namespace Tobii.EyeX.Configuration 
{
	public interface IMappingModel : IDisposable
	{
		event EventHandler<GenericEventArgs<MappingResult>> Completed;
		
        void StartMapping();
		void StopMapping();
	}
}
