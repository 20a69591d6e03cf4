/*
 * Window contract: Show returns IThen, so calls chain as Set, Show, then Then.
 */
using System;

namespace Tobii.EyeX.Configuration.ConfigurationFlows
{
	public interface IShowWindow : IThen
	{
		void Set(object dataContext);
		IThen Show();
	}

	public interface IThen
	{
		void Then(Action action);
	}
}
