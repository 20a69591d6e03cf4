/*
 * Runs a three-page display-mapping wizard: monitor selection, mapping, then saving. The base
 * PageFlow holds the page models, and the flow looks each one up by its PageType whenever it needs
 * it. When a page is entered, its model receives the shared state: the tracker data, the chosen
 * monitor id and the mapping produced so far. When a page is left, the flow reads the selection
 * and detaches the Done handler it attached. The mapping page's Done advances the wizard, and the
 * save page's Done closes the page and raises this flow's Done. EyeTrackerData must be set before
 * Run.
 */
using System;
using System.Linq;
using System.Globalization;
using Tobii.Common.Logging;
using Tobii.EyeX.Configuration.EyeTrackerConnection;
using Tobii.EyeX.Configuration.Common;
using Tobii.EyeX.Configuration.DisplayHandling;
using Tobii.EyeX.Configuration.AdvancedMapping.ViewModels;

namespace Tobii.EyeX.Configuration.AdvancedMapping
{
    /// <summary>
    /// Customizable page flow.
    /// </summary>
    public class AdvancedMappingPageFlow : PageFlow
    {
        /// <summary>
        /// Read only in Run, to count display devices.
        /// </summary>
        private readonly IVirtualScreen _virtualScreen;
        /// <summary>
        /// Stays null until the selection page closes and copies its choice here. It is then handed
        /// to the mapping and save models when those pages are entered.
        /// </summary>
        private Config.PhysicalMonitorInstanceId _selectedPhysicalMonitorInstanceId;

        /// <summary>
        /// Private; instances come from Create, which fixes the page order.
        /// </summary>
        private AdvancedMappingPageFlow(IMachine machine, IPageModel[] pageModels)
            : base(pageModels)
        {
            if (machine == null)
            {
                throw new ArgumentNullException("machine");
            }
            _virtualScreen = machine.VirtualScreen;
        }

        public event EventHandler Done;

        /// <summary>
        /// Get and set the current eye tracker data to display
        /// </summary>
        public CachedEyeTrackerData EyeTrackerData { get; set; }

        /// <summary>
        /// Searches the current page-model array on every access. It gives null when no model has
        /// this type, as happens after Run drops the selection model, and also when the match is
        /// not of this class.
        /// </summary>
        private SelectMonitorPageModel SelectMonitorPageModel
        {
            get
            {
                return Array.Find(GetPageModels(), x => x.PageType == PageType.SelectMonitor) as SelectMonitorPageModel;
            }
        }

        private AdvancedMappingPageModel AdvancedMappingPageModel
        {
            get
            {
                return Array.Find(GetPageModels(), x => x.PageType == PageType.DisplayMapping) as AdvancedMappingPageModel;
            }
        }

        private SaveConfigurationPageModel SaveConfigurationPageModel
        {
            get
            {
                return Array.Find(GetPageModels(), x => x.PageType == PageType.SaveDisplayMapping) as SaveConfigurationPageModel;
            }
        }

        /// <summary>
        /// Null when no tracker data has been set; otherwise the tracker's URL is passed on to the
        /// selection page.
        /// </summary>
        private Uri EyeTrackerUri
        {
            get
            {
                if (EyeTrackerData == null)
                {
                    return null;
                }

                return EyeTrackerData.EyeTrackerUrl;
            }
        }

        /// <summary>
        /// The array order sets the page order: selection, mapping, save. A null machine is
        /// rejected by the constructor, not here.
        /// </summary>
        public static AdvancedMappingPageFlow Create(
            IMachine machine,
            AdvancedMappingPageModel mappingPageModel,
            SelectMonitorPageModel selectMonitorPageModel,
            SaveConfigurationPageModel saveConfigurationPageModel)
        {
            if (mappingPageModel == null)
            {
                throw new ArgumentNullException("mappingPageModel");
            }
            if (selectMonitorPageModel == null)
            {
                throw new ArgumentNullException("selectMonitorPageModel");
            }
            if (saveConfigurationPageModel == null)
            {
                throw new ArgumentNullException("saveConfigurationPageModel");
            }

            var pages = new IPageModel[]
            {
                selectMonitorPageModel,
                mappingPageModel,
                saveConfigurationPageModel
            };

            return new AdvancedMappingPageFlow(machine, pages)
                       {
                           IsCancelable = true,
                       };
        }

        /// <summary>
        /// Run the set-up-display page flow
        /// </summary>
        public override void Run()
        {
            // Precondition: without tracker data, none of the pages could be given a tracker, so
            // Run refuses to start.
            if (EyeTrackerData == null)
            {
                throw new InvalidOperationException("cachedEyeTrackerData");
            }

            CurrentPage = StartPage;

            RunStartPage();

            // With exactly one display there is nothing to choose. The flow advances at once, then
            // keeps only the models whose PageType value is greater than SelectMonitor. This
            // relies on the enum values of the mapping and save types being ordered after
            // SelectMonitor.
            if (_virtualScreen.DisplayDevicesCount == 1)
            {
                // Only one monitor present, don't show selection page - continue!
                if (!GoToNextPage())
                {
                    this.LogInfo("SetupDisplayPageFlow: Failed skipping monitor selection page");
                    // On failure the full model list is left as it was, and the flow stays on the
                    // selection page.
                    return;
                }

                // Only models specific for the mapping view
                SetPageModels(
                    GetPageModels().Where(
                        x => x.PageType > PageType.SelectMonitor).ToArray());
            }
        }

        protected override void Dispose(bool disposeManaged)
        {
        }

        /// <summary>
        /// Do page initialization tasks for all pages
        /// </summary>
        protected override void PerformPageInitializationActions()
        {
            // Only these three page types get set-up work; any other page is entered without
            // action here.
            switch (CurrentPage)
            {
                case PageType.SelectMonitor:
                    var selectMonitorPage = SelectMonitorPageModel;
                    this.LogInfo(
                        String.Format(
                            CultureInfo.CurrentCulture,
                            "PageFlow: Entering the Monitor Selection page."));
                    selectMonitorPage.EyeTrackerUri = EyeTrackerUri;
                    break;
                case PageType.DisplayMapping:
                    this.LogInfo(String.Format(CultureInfo.CurrentCulture, "PageFlow: Entering the Monitor Mapping page."));
                    var advancedMappingPage = AdvancedMappingPageModel;
                    // Attached on every entry and detached again in PerformPageClosingActions, so
                    // re-entering the page never adds a second MappingDone handler.
                    advancedMappingPage.Done += MappingDone;
                    advancedMappingPage.PhysicalMonitorInstanceId = _selectedPhysicalMonitorInstanceId;
                    advancedMappingPage.CachedEyeTrackerData = EyeTrackerData;
                    break;
                case PageType.SaveDisplayMapping:
                    this.LogInfo(String.Format(CultureInfo.CurrentCulture, "PageFlow: Entering the save configuration page."));
                    var saveConfigurationPage = SaveConfigurationPageModel;
                    
                    saveConfigurationPage.PhysicalMonitorInstanceId = _selectedPhysicalMonitorInstanceId;
                    saveConfigurationPage.EyeTrackerData = EyeTrackerData;
                    // The mapping is read from the mapping model when the save page is entered, so
                    // the save page sees the mapping as it stood at that moment.
                    saveConfigurationPage.EyeTrackerToMonitorMapping = AdvancedMappingPageModel.Mapping;
                    saveConfigurationPage.Done += SaveConfigurationsDone;
                    break;
            }
        }

        protected override void PerformPageClosingActions()
        {
            switch (CurrentPage)
            {
                case PageType.SelectMonitor:
                    // The only place the chosen monitor id is captured; later pages use this copy.
                    _selectedPhysicalMonitorInstanceId = SelectMonitorPageModel.SelectedPhysicalMonitorInstanceId;
                    this.LogInfo(String.Format(CultureInfo.CurrentCulture, "PageFlow: Leaving the monitor selection page. Selected monitor instance id: " + SelectMonitorPageModel.SelectedPhysicalMonitorInstanceId));
                    break;
                case PageType.DisplayMapping:
                    this.LogInfo(String.Format(CultureInfo.CurrentCulture, "PageFlow: Leaving the monitor mapping page."));
                    AdvancedMappingPageModel.Done -= MappingDone;
                    break;
                case PageType.SaveDisplayMapping:
                    this.LogInfo(String.Format(CultureInfo.CurrentCulture, "PageFlow: Leaving the save configuration page."));
                    SaveConfigurationPageModel.Done -= SaveConfigurationsDone;
                    break;
            }
       }

        private void MappingDone(object sender, EventArgs eventArgs)
        {
            // Completion of the mapping page moves the wizard forward; the result of GoToNextPage
            // is not checked.
            GoToNextPage();
        }

        private void SaveConfigurationsDone(object sender, EventArgs eventArgs)
        {
            // The save page is closed before Done listeners run.
            CloseCurrentPage();
            RaiseDone();
        }

        private void RaiseDone()
        {
            // Done is raised only when a handler is attached.
            if (Done != null)
            {
                Done(this, EventArgs.Empty);
            }
        }
    }
}
