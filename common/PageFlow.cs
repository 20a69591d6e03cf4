namespace Tobii.EyeX.Configuration.Common
{
    using System;
    using Tobii.EyeX.Common;

    /// <summary>
    /// A wizard: an ordered set of page models, one of them current. Entering a page runs the
    /// flow's initialization actions for it and then the page's <see cref="IPageModel.Run"/>;
    /// leaving a page asks the page to <see cref="IPageModel.Close"/> and then runs the flow's
    /// closing actions for it. Pages are found by their <see cref="PageType"/>, so the set of
    /// pages may change while the flow runs.
    /// </summary>
    public abstract class PageFlow : DisposableBase
    {
        private IPageModel[] _pageModels;
        private PageType _currentPage;

        protected PageFlow(IPageModel[] pageModels)
        {
            if (pageModels == null)
            {
                throw new ArgumentNullException("pageModels");
            }

            _pageModels = pageModels;
        }

        /// <summary>Raised when <see cref="CurrentPage"/> changes.</summary>
        public event EventHandler CurrentPageChanged;

        /// <summary>The page the flow is on.</summary>
        public PageType CurrentPage
        {
            get
            {
                return _currentPage;
            }

            set
            {
                if (_currentPage != value)
                {
                    _currentPage = value;
                    CurrentPageChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>The first page of the flow.</summary>
        public PageType StartPage
        {
            get { return _pageModels[0].PageType; }
        }

        /// <summary>Whether the user may cancel the flow.</summary>
        public bool IsCancelable { get; set; }

        /// <summary>Starts the flow.</summary>
        public abstract void Run();

        /// <summary>Work the flow does on entering <see cref="CurrentPage"/>, before the page runs.</summary>
        protected abstract void PerformPageInitializationActions();

        /// <summary>Work the flow does on leaving <see cref="CurrentPage"/>, after the page closed.</summary>
        protected abstract void PerformPageClosingActions();

        /// <summary>Enters the current page (set to the start page by the caller).</summary>
        protected void RunStartPage()
        {
            EnterCurrentPage();
        }

        /// <summary>
        /// Leaves the current page and enters the one after it.
        /// </summary>
        /// <returns>False when the current page stays open or there is no page after it.</returns>
        protected bool GoToNextPage()
        {
            var index = IndexOf(CurrentPage);
            if (index < 0 || index + 1 >= _pageModels.Length)
            {
                return false;
            }

            if (!CloseCurrentPage())
            {
                return false;
            }

            CurrentPage = _pageModels[index + 1].PageType;
            EnterCurrentPage();
            return true;
        }

        /// <summary>
        /// Leaves the current page without entering another.
        /// </summary>
        /// <returns>False when the page stays open.</returns>
        protected bool CloseCurrentPage()
        {
            var index = IndexOf(CurrentPage);
            if (index >= 0 && !_pageModels[index].Close())
            {
                return false;
            }

            PerformPageClosingActions();
            return true;
        }

        protected IPageModel[] GetPageModels()
        {
            return _pageModels;
        }

        protected void SetPageModels(IPageModel[] pageModels)
        {
            if (pageModels == null)
            {
                throw new ArgumentNullException("pageModels");
            }

            _pageModels = pageModels;
        }

        private void EnterCurrentPage()
        {
            PerformPageInitializationActions();
            var index = IndexOf(CurrentPage);
            if (index >= 0)
            {
                _pageModels[index].Run();
            }
        }

        private int IndexOf(PageType pageType)
        {
            return Array.FindIndex(_pageModels, x => x.PageType == pageType);
        }
    }
}
