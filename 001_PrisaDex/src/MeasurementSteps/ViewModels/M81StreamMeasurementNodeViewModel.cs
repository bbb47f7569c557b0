/*
 * Drives the editor for an M81 stream step, which runs as a measurement stream, a source sweep or
 * a swept measurement stream. SetModel builds per-module settings view models, subscribes to the
 * node's property changes, and then sets the bandwidth warning and tab visibility. After that,
 * Node_PropertyChanged translates node property names into this view model's names and keeps the
 * warning, tabs and help page in step with the mode. Coordinated-timing setters write through to
 * the node and revalidate it at once, and a user-preferences subscription keeps the digit count in
 * the source module view models current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PrisaDex.MeasurementSteps.Enums;
using PrisaDex.MeasurementSteps.Validators;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.PrismExtensions;
using PrisaDex.MCSPlatform.Interfaces;
using MCSPlatformCommon.Interfaces;

namespace PrisaDex.MeasurementSteps.ViewModels
{
    public class M81StreamMeasurementNodeViewModel : M81FetchMeasurementNodeViewModelBase<M81StreamMeasurementNode>, ICreateRegionManagerScope
    {
        /// <summary>
        /// Lower bound for KByteRate; a rate strictly above this value turns on the bandwidth
        /// warning.
        /// </summary>
        private const double BandwidthWarningThreshold = 20.0;
        private readonly IUserPreferences userPreferences;
        /// <summary>
        /// True only while the StreamTimeSpan setter is writing the node, so the resulting node
        /// change is not echoed back as a StreamTimeSpan notification.
        /// </summary>
        private bool settingStreamTimeSpan;
        private bool tabSweepStreamVisibility;
        private bool tabStreamVisibility;
        private bool tabSweepVisibility;
        private int selectedSourceModuleTabIndex;
        private int selectedMeasureModuleTabIndex;

        #region Boilerplate

        /// <summary>
        /// The choice lists are filled here, before any node is set, because they depend only on
        /// the enum types.
        /// </summary>
        public M81StreamMeasurementNodeViewModel(IHelpService helpService, IUserPreferences userPreferences)
            : base(helpService)
        {
            this.userPreferences = userPreferences;
            Utilities.AddWeakPropertyChangedHandler(this.userPreferences, UserPreferences_PropertyChanged);
            PopulateComboBoxCollections();
        }

        /// <summary>
        /// Uses the larger of the two preferred digit counts so voltage and current display with
        /// the same precision; for example, 5 voltage digits and 7 current digits give 7.
        /// </summary>
        public int ElectricalDisplayDigits => Math.Max(userPreferences.PreferredVoltageDigits, userPreferences.PreferredCurrentDigits);

        public override string HelpContext => GetHelpContext();

        /// <summary>
        /// Converts between the node's seconds value and a TimeSpan. A node value of 90 reads as
        /// 00:01:30, and setting a TimeSpan of 2.5 minutes stores 150.
        /// </summary>
        public TimeSpan StreamTimeSpan
        {
            get => TimeSpan.FromSeconds(Node.StreamTimeInSeconds);
            set
            {
                settingStreamTimeSpan = true;
                Node.StreamTimeInSeconds = value.TotalSeconds;
                settingStreamTimeSpan = false;
            }
        }

        /// <summary>
        /// Formats the time as days.hours:minutes:seconds.milliseconds with fixed minimum widths;
        /// 3661.5 seconds gives "00.01:01:01.500". More than 99 days widens the first field, since
        /// D2 sets only a minimum width.
        /// </summary>
        public string CoordinatedTimingStreamTime
        {
            get
            {
                var timeSpan = TimeSpan.FromSeconds(Node.CoordinatedTimingStreamTimeInSeconds);
                return $"{timeSpan.Days:D2}.{timeSpan.Hours:D2}:{timeSpan.Minutes:D2}:{timeSpan.Seconds:D2}.{timeSpan.Milliseconds:D3}";
            }
        }

        public string CoordinatedTimingStreamRowCount => $"{Node.CoordinatedTimingStreamRowCount} rows";

        public bool ShowWarning { get; private set; }

        /// <summary>
        /// Each coordinated-timing setter writes the node, revalidates the whole node, and then
        /// notifies. Validation runs before the notification, so errors on values that depend on
        /// this one are already updated when the UI rereads the property.
        /// </summary>
        public double CoordinatedTimingInitialDelayInSeconds
        {
            get => Node.CoordinatedTimingInitialDelayInSeconds;
            set
            {
                Node.CoordinatedTimingInitialDelayInSeconds = value;
                Node.ValidateModel();
                RaisePropertyChanged();
            }
        }

        public double CoordinatedTimingUserBlankingDelayInSeconds
        {
            get => Node.CoordinatedTimingUserBlankingDelayInSeconds;
            set
            {
                Node.CoordinatedTimingUserBlankingDelayInSeconds = value;
                Node.ValidateModel();
                RaisePropertyChanged();
            }
        }

        public int CoordinatedTimingNumberOfPointsPerStep
        {
            get => Node.CoordinatedTimingNumberOfPointsPerStep;
            set
            {
                Node.CoordinatedTimingNumberOfPointsPerStep = value;
                Node.ValidateModel();
                RaisePropertyChanged();
            }
        }

        public double CoordinatedTimingMeasureAveragingTimeInNplc
        {
            get => Node.CoordinatedTimingMeasureAveragingTimeInNplc;
            set
            {
                Node.CoordinatedTimingMeasureAveragingTimeInNplc = value;
                Node.ValidateModel();
                RaisePropertyChanged();
            }
        }

        public double CoordinatedTimingSourceDwellTimeInSeconds
        {
            get => Node.CoordinatedTimingSourceDwellTimeInSeconds;
            set
            {
                Node.CoordinatedTimingSourceDwellTimeInSeconds = value;
                Node.ValidateModel();
                RaisePropertyChanged();
            }
        }

        public double CoordinatedTimingStreamRateInHz
        {
            get => Node.CoordinatedTimingStreamRateInHz;
            set
            {
                Node.CoordinatedTimingStreamRateInHz = value;
                Node.ValidateModel();
                RaisePropertyChanged();
            }
        }

        public SampleIntervalMode SelectedCoordinatedTimingSampleIntervalMode
        {
            get => Node.CoordinatedTimingSampleIntervalMode;
            set
            {
                Node.CoordinatedTimingSampleIntervalMode = value;
                Node.ValidateModel();
                RaisePropertyChanged();
            }
        }

        public bool TabSweepStreamVisibility
        {
            get => tabSweepStreamVisibility;
            set => SetProperty(ref tabSweepStreamVisibility, value);
        }

        public bool TabStreamVisibility
        {
            get => tabStreamVisibility;
            set => SetProperty(ref tabStreamVisibility, value);
        }

        public bool TabSweepVisibility
        {
            get => tabSweepVisibility;
            set => SetProperty(ref tabSweepVisibility, value);
        }

        public List<KeyValuePair<string, Enum>> CoordinatedTimingSampleIntervalModeChoices { get; private set; }

        public List<KeyValuePair<string, Enum>> SweepStreamFunctionChoices { get; private set; }

        #endregion

        /// <summary>
        /// Module view models are rebuilt only for a stream node with exactly three source modules,
        /// keyed 1 to 3 to match the node's module keys; the measure modules are read with the same
        /// keys. For any other node the dictionaries keep their previous value, which is null
        /// before the first build.
        /// </summary>
        public override void SetModel(PrisaDex.MCSPlatform.Models.Node node)
        {
            var m81StreamMeasurementNode = node as M81StreamMeasurementNode;

            if (m81StreamMeasurementNode != null && m81StreamMeasurementNode.SourceModules.Count == 3)
            {
                SourceModuleViewModels = new Dictionary<int, M81SourceModuleSettingsViewModel>()
                {
                    { 1, new M81SourceModuleSettingsViewModel(m81StreamMeasurementNode.SourceModules[1]) },
                    { 2, new M81SourceModuleSettingsViewModel(m81StreamMeasurementNode.SourceModules[2]) },
                    { 3, new M81SourceModuleSettingsViewModel(m81StreamMeasurementNode.SourceModules[3]) }
                };

                MeasureModuleViewModels = new Dictionary<int, M81MeasureModuleSettingsViewModel>()
                {
                    { 1, new M81MeasureModuleSettingsViewModel(m81StreamMeasurementNode.MeasureModules[1]) },
                    { 2, new M81MeasureModuleSettingsViewModel(m81StreamMeasurementNode.MeasureModules[2]) },
                    { 3, new M81MeasureModuleSettingsViewModel(m81StreamMeasurementNode.MeasureModules[3]) }
                };
            }

            // Pushes the current digit count into each source module view model. The null check
            // covers the case where no dictionaries have been built.
            SourceModuleViewModels?.Values.ToList().ForEach(vm => vm.ElectricalDisplayDigits = ElectricalDisplayDigits);

            base.SetModel(node);

            // The subscription is made after the base call so it attaches to the node now in use.
            // CheckRate and RefreshTabsVisibility then set the warning and tabs for the initial
            // state, because the handler reacts only to later changes.
            Utilities.AddWeakPropertyChangedHandler(Node, Node_PropertyChanged);
            CheckRate();
            RefreshTabsVisibility();
        }

        public override IReadOnlyDictionary<string, string> AvailableSourceMnemonics => M81DataItems.StreamFriendlySourceNameDictionary;

        public override IReadOnlyDictionary<string, string> AvailableMeasureMnemonics => M81DataItems.StreamFriendlyMeasureNameDictionary;

        public Dictionary<int, M81SourceModuleSettingsViewModel> SourceModuleViewModels { get; private set; }

        public Dictionary<int, M81MeasureModuleSettingsViewModel> MeasureModuleViewModels { get; private set; }

        /// <summary>
        /// The tab index is zero-based and the module keys start at 1, so tab 0 maps to module 1.
        /// Switching tabs revalidates the newly shown module so its errors are current. No change
        /// notification is raised for the index itself.
        /// </summary>
        public int SelectedSourceModuleTabIndex
        {
            get => selectedSourceModuleTabIndex;
            set
            {
                selectedSourceModuleTabIndex = value;
                SourceModuleViewModels[selectedSourceModuleTabIndex + 1].Model?.ValidateModel();
            }
        }

        public int SelectedMeasureModuleTabIndex
        {
            get => selectedMeasureModuleTabIndex;
            set
            {
                selectedMeasureModuleTabIndex = value;
                MeasureModuleViewModels[selectedMeasureModuleTabIndex + 1].Model?.ValidateModel();
            }
        }

        /// <summary>
        /// The warning shows for rates in (20, 200]: a rate of 50 gives true, while 20 and 250 give
        /// false. A notification is raised only when visibility actually flips, so repeated rate
        /// updates inside the band raise nothing.
        /// </summary>
        private void CheckRate()
        {
            var show = Model.KByteRate > BandwidthWarningThreshold && Model.KByteRate <= 200;

            if (show == ShowWarning)
                return;

            ShowWarning = show;
            RaisePropertyChanged(nameof(ShowWarning));
        }

        /// <summary>
        /// A swept measurement stream shows all three tabs, and each other mode shows only its own
        /// tab. Any other mode value throws ArgumentOutOfRangeException, as it does in
        /// GetHelpContext.
        /// </summary>
        private void RefreshTabsVisibility()
        {
            switch (Node.SweepStreamStepMode)
            {
                case SweepStreamStepMode.MeasurementStream:
                    TabSweepStreamVisibility = false;
                    TabStreamVisibility = true;
                    TabSweepVisibility = false;
                    break;
                case SweepStreamStepMode.SourceSweep:
                    TabSweepStreamVisibility = false;
                    TabStreamVisibility = false;
                    TabSweepVisibility = true;
                    break;
                case SweepStreamStepMode.SweptMeasurementStream:
                    TabSweepStreamVisibility = true;
                    TabStreamVisibility = true;
                    TabSweepVisibility = true;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Maps each node property name to the matching view model property, so bindings refresh
        /// whatever changes the node. The StreamTimeSpan case is skipped while the setter flag is
        /// set. Only the first matching branch runs.
        /// </summary>
        private void Node_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Node.StreamTimeInSeconds) && !settingStreamTimeSpan)
                RaisePropertyChanged(nameof(StreamTimeSpan));
            else if (e.PropertyName == nameof(Node.KByteRate))
                CheckRate();
            else if (e.PropertyName == nameof(Node.CoordinatedTimingUserBlankingDelayInSeconds))
                RaisePropertyChanged(nameof(CoordinatedTimingUserBlankingDelayInSeconds));
            else if (e.PropertyName == nameof(Node.CoordinatedTimingNumberOfPointsPerStep))
                RaisePropertyChanged(nameof(CoordinatedTimingNumberOfPointsPerStep));
            else if (e.PropertyName == nameof(Node.CoordinatedTimingMeasureAveragingTimeInNplc))
                RaisePropertyChanged(nameof(CoordinatedTimingMeasureAveragingTimeInNplc));
            else if (e.PropertyName == nameof(Node.CoordinatedTimingSourceDwellTimeInSeconds))
                RaisePropertyChanged(nameof(CoordinatedTimingSourceDwellTimeInSeconds));
            else if (e.PropertyName == nameof(Node.CoordinatedTimingStreamRateInHz))
                RaisePropertyChanged(nameof(CoordinatedTimingStreamRateInHz));
            else if (e.PropertyName == nameof(Node.CoordinatedTimingSampleIntervalMode))
                RaisePropertyChanged(nameof(SelectedCoordinatedTimingSampleIntervalMode));
            else if (e.PropertyName == nameof(Node.CoordinatedTimingStreamRowCount))
                RaisePropertyChanged(nameof(CoordinatedTimingStreamRowCount));
            else if (e.PropertyName == nameof(Node.CoordinatedTimingStreamTimeInSeconds))
                RaisePropertyChanged(nameof(CoordinatedTimingStreamTime));
            else if (e.PropertyName == nameof(Node.SweepStreamStepMode))
            {
                // A mode change alters both tab visibility and the help page, because HelpContext
                // is computed from the mode each time it is read.
                RefreshTabsVisibility();
                RaisePropertyChanged(nameof(HelpContext));
            }
        }

        /// <summary>
        /// Reads the mode through Model rather than Node, and returns a separate help page for each
        /// of the three modes.
        /// </summary>
        private string GetHelpContext()
        {
            switch (Model.SweepStreamStepMode)
            {
                case SweepStreamStepMode.MeasurementStream:
                    return "M81MeasurementStreamStep.html";
                case SweepStreamStepMode.SourceSweep:
                    return "M81SourceSweepStep.html";
                case SweepStreamStepMode.SweptMeasurementStream:
                    return "M81SweptMeasurementStreamStep.html";
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        private void PopulateComboBoxCollections()
        {
            CoordinatedTimingSampleIntervalModeChoices = EnumExtensions.ToKeyValueList(typeof(SampleIntervalMode));
            SweepStreamFunctionChoices = EnumExtensions.ToKeyValueList(typeof(SweepStreamStepMode));
        }

        /// <summary>
        /// Reacts only to the two digit preferences. It raises ElectricalDisplayDigits and pushes
        /// the new value into the source module view models if they exist.
        /// </summary>
        private void UserPreferences_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals(nameof(userPreferences.PreferredVoltageDigits)) || e.PropertyName.Equals(nameof(userPreferences.PreferredCurrentDigits)))
            {
                RaisePropertyChanged(nameof(ElectricalDisplayDigits));
                SourceModuleViewModels?.Values.ToList().ForEach(vm => vm.ElectricalDisplayDigits = ElectricalDisplayDigits);
            }
        }
    }
}
