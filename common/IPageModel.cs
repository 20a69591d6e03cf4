namespace Tobii.EyeX.Configuration.Common
{
    using System;

    /// <summary>
    /// The model of one page of a <see cref="PageFlow"/>.
    /// </summary>
    public interface IPageModel
    {
        /// <summary>Raised when the page allows or forbids going to the next page.</summary>
        event EventHandler<GenericEventArgs<bool>> IsNextEnabledChanged;

        /// <summary>Raised when the page allows or forbids going back.</summary>
        event EventHandler<GenericEventArgs<bool>> IsBackEnabledChanged;

        /// <summary>The page this model is for.</summary>
        PageType PageType { get; }

        /// <summary>Starts the page; called when the flow enters it.</summary>
        void Run();

        /// <summary>Ends the page before the flow leaves it.</summary>
        /// <returns>False when the page must stay open.</returns>
        bool Close();
    }
}
