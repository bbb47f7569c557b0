/*
 * Presents the settings of an M81 source module to a WPF view by wrapping the
 * M81SourceSettingsBase model held in the base class's Model property. Each value property reads
 * the model directly. Each setter returns early on an equal value, writes the model, calls
 * ValidateModel and raises change notifications, including those of dependent properties such as
 * the tri-state group toggles. Assigning a model through HandleSetModel hooks its property and
 * error events and builds the sync source choices from the working or active system configuration.
 * Changes to the voltage or current digit preferences are forwarded as PreferredUnitDigits.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using PrisaDex.MCSPlatform.Interfaces;
using PrisaDex.MCSPlatform.Utilities.ViewModels;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Models;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Interfaces;
using Prism.Events;

namespace PrisaDex.Sources.ViewModels
{
    public class M81SourceSettingsViewModelBase : DeviceSettingsTabViewModelBase
    {
        /// <summary>
        /// Supplies the working and active system configurations that UpdateAvailableSyncSources
        /// searches for modules on the same host.
        /// </summary>
        private readonly ISystemConfigurationDataService systemConfigurationDataService;
        /// <summary>
        /// Holds the digit preferences read by PreferredUnitDigits; its PropertyChanged is
        /// subscribed weakly at the end of the constructor.
        /// </summary>
        private readonly IUserPreferences userPreferences;

        public M81SourceSettingsViewModelBase(IEventAggregator eventAggregator,
            IGlobalExecutionService globalExecutionService, ISystemConfigurationDataService systemConfigurationDataService,
            IUserPreferences userPreferences)
            : base(eventAggregator, globalExecutionService)
        {
            this.systemConfigurationDataService = systemConfigurationDataService;
            this.userPreferences = userPreferences;
            Title = "Settings";
            AvailableOutputShapes = typeof(SourceShape).ToKeyValueList();
            // Triangle is removed from the shape choices, so the view never offers it; RemoveAll
            // compares each entry's boxed enum Value against it.
            AvailableOutputShapes.RemoveAll(shape => SourceShape.Triangle.Equals(shape.Value));
            AvailableAcValueModes = typeof(AcValueMode).ToKeyValueList();
            AvailableSyncStates = typeof(SyncState).ToKeyValueList();
            AvailableVoltageSenseModes = typeof(VoltageSenseMode).ToKeyValueList();
            // Maps display labels to the bool that enable/disable selectors write back.
            AvailableOption = new List<KeyValuePair<string, bool>>
            {
                new KeyValuePair<string, bool>($@"Enable", true),
                new KeyValuePair<string, bool>($@"Disable", false)
            };
            // A weak subscription lets this view model be collected without an explicit
            // unsubscribe from the preferences object.
            WeakEventManager<INotifyPropertyChanged, PropertyChangedEventArgs>.AddHandler(userPreferences, nameof(IUserPreferences.PropertyChanged), UserPreferences_PropertyChanged);
        }

        /// <summary>
        /// Virtual so derived classes can report another digit count; this base returns voltage
        /// digits, yet UserPreferences_PropertyChanged raises it for either digit preference.
        /// </summary>
        public virtual int PreferredUnitDigits => userPreferences.PreferredVoltageDigits;

        /// <summary>
        /// The limit Apply setters raise this property's notification, but this base only stores
        /// whatever value is assigned and derives nothing from the limit flags.
        /// </summary>
        public virtual bool? ToggleSourceRangesApplyIsChecked { get; set; }

        #region Toggles

        /// <summary>
        /// Tri-state header checkbox for the seven output Apply flags: true when all are set, false
        /// when none are, null when mixed. Example: with only ApplyShape and ApplyDuty set, the
        /// result is null.
        /// </summary>
        public bool? ToggleOutputMeasurementApplyIsChecked
        {
            get =>
                ApplyOutputEnabled &&
                ApplyShape &&
                ApplyAcValueMode &&
                ApplyAmplitude &&
                ApplyFrequency &&
                ApplyDcOffset &&
                ApplyDuty ? true
                : !ApplyOutputEnabled &&
                  !ApplyShape &&
                  !ApplyAcValueMode &&
                  !ApplyAmplitude &&
                  !ApplyFrequency &&
                  !ApplyDcOffset &&
                  !ApplyDuty ? false : (bool?)null;
            set
            {
                // Both false and null clear every flag; only an explicit true sets them all.
                var applyAtAll = value == true;
                ApplyOutputEnabled = applyAtAll;
                ApplyShape = applyAtAll;
                ApplyAcValueMode = applyAtAll;
                ApplyFrequency = applyAtAll;
                ApplyAmplitude = applyAtAll;
                ApplyDcOffset = applyAtAll;
                ApplyDuty = applyAtAll;
                // Each flag setter already raises this notification when it changes; this extra
                // raise also covers the case where no flag changed, so the view still re-reads the
                // computed state.
                RaisePropertyChanged();
            }
        }

        public bool? ToggleSyncMeasurementApplyIsChecked
        {
            // Same tri-state rule over the three sync Apply flags: all set gives true, none gives
            // false, otherwise null.
            get =>
                ApplySyncState &&
                ApplySyncSource &&
                ApplySyncPhaseShift ? true : !ApplySyncState &&
                                             !ApplySyncSource &&
                                             !ApplySyncPhaseShift ? false : (bool?)null;
            set
            {
                var applyAtAll = value == true;
                ApplySyncState = applyAtAll;
                ApplySyncSource = applyAtAll;
                ApplySyncPhaseShift = applyAtAll;
                RaisePropertyChanged();
            }
        }

        public bool? ToggleFinishOperationsApplyIsChecked
        {
            // Same tri-state rule over the two finish-operation flags.
            get =>
                ApplyAmplitudeAtFinish &&
                ApplyOutputEnabledAtFinish ? true : !ApplyAmplitudeAtFinish &&
                                                    !ApplyOutputEnabledAtFinish ? false :
                (bool?)null;
            set
            {
                var applyAtAll = value == true;
                ApplyAmplitudeAtFinish = applyAtAll;
                ApplyOutputEnabledAtFinish = applyAtAll;
                RaisePropertyChanged();
            }
        }
        #endregion

        #region Enables

        /// <summary>
        /// True only when the AC value mode is being applied and the shape is Sine; the Shape and
        /// ApplyAcValueMode setters both raise its notification.
        /// </summary>
        public bool SetAcValueMode => ApplyAcValueMode && (Shape == SourceShape.Sine || Shape == SourceShape.Sine);

        #endregion

        #region Output

        public bool OutputEnabled
        {
            get => M81SourceSettings.OutputEnabled;
            set
            {
                // Returning on an equal value avoids a needless validation and notification cycle;
                // every setter below follows the same pattern.
                if (M81SourceSettings.OutputEnabled == value) return;
                M81SourceSettings.OutputEnabled = value;
                // Validation runs after each write, so the model's error state, which feeds
                // Model_ErrorsChanged and the tab error display, reflects the new value.
                M81SourceSettings.ValidateModel();
                RaisePropertyChanged();
            }
        }

        public bool ApplyOutputEnabled
        {
            get => M81SourceSettings.ApplyOutputEnabled;
            set
            {
                if (M81SourceSettings.ApplyOutputEnabled == value) return;
                M81SourceSettings.ApplyOutputEnabled = value;
                M81SourceSettings.ValidateModel();
                RaisePropertyChanged();
                // Keeps the output group header checkbox in step with this flag.
                RaisePropertyChanged(nameof(ToggleOutputMeasurementApplyIsChecked));
            }
        }

        public SourceShape Shape
        {
            get => M81SourceSettings.Shape;
            set
            {
                if (M81SourceSettings.Shape == value) return;
                M81SourceSettings.Shape = value;
                M81SourceSettings.ValidateModel();
                RaisePropertyChanged();
                // SetAcValueMode depends on the shape, so its notification is raised as well.
                RaisePropertyChanged(nameof(SetAcValueMode));
            }
        }

        public virtual double Amplitude
        {
            get => M81SourceSettings.Amplitude;
            set
            {
                // Doubles are compared with MathHelper.AreEqual rather than ==, so a value that
                // helper treats as equal is ignored as unchanged.
                if (MathHelper.AreEqual(M81SourceSettings.Amplitude, value)) return;
                M81SourceSettings.Amplitude = value;
                M81SourceSettings.ValidateModel();
                RaisePropertyChanged();
            }
        }

        public virtual bool ApplyAmplitude
        {
            get => M81SourceSettings.ApplyAmplitude;
            set
            {
                if (M81SourceSettings.ApplyAmplitude == value) return;
                M81SourceSettings.ApplyAmplitude = value;
                M81SourceSettings.ValidateModel();
                RaisePropertyChanged();
                RaisePropertyChanged(nameof(ToggleOutputMeasurementApplyIsChecked));
            }
        }

        public bool ApplyShape
        {
            get => M81SourceSettings.ApplyShape;
            set
            {
                if (M81SourceSettings.ApplyShape == value) return;
                M81SourceSettings.ApplyShape = value;
                M81SourceSettings.ValidateModel();
                RaisePropertyChanged();
                RaisePropertyChanged(nameof(ToggleOutputMeasurementApplyIsChecked));
            }
        }

        public AcValueMode AcValueMode
        {
            get => M81SourceSettings.AcValueMode;
            set
            {
                if (M81SourceSettings.AcValueMode == value) return;
                M81SourceSettings.AcValueMode = value;
                M81SourceSettings.ValidateModel();
                RaisePropertyChanged();
            }
        }

        public bool ApplyAcValueMode
        {
            get => M81SourceSettings.ApplyAcValueMode;
            set
            {
                if (M81SourceSettings.ApplyAcValueMode == value) return;
                M81SourceSettings.ApplyAcValueMode = value;
                M81SourceSettings.ValidateModel();
                RaisePropertyChanged();
                RaisePropertyChanged(nameof(SetAcValueMode));
                // This flag feeds both SetAcValueMode and the output group toggle, so both are
                // notified.
                RaisePropertyChanged(nameof(ToggleOutputMeasurementApplyIsChecked));
            }
        }

        public double Frequency
        {
            get => M81SourceSettings.Frequency;
            set
            {
                if (MathHelper.AreEqual(M81SourceSettings.Frequency, value)) return;
                M81SourceSettings.Frequency = value;
                M81SourceSettings.ValidateModel();
                RaisePropertyChanged();
            }
        }

        public bool ApplyFrequency
        {
            get => M81SourceSettings.ApplyFrequency;
            set
            {
                if (M81SourceSettings.ApplyFrequency == value) return;
                M81SourceSettings.ApplyFrequency = value;
                M81SourceSettings.ValidateModel();
                RaisePropertyChanged();
                RaisePropertyChanged(nameof(ToggleOutputMeasurementApplyIsChecked));
            }
        }
        #endregion

        #region Sync

        public SyncState SelectedSyncState
        {
            // The model stores a bool; it is exposed as the SyncState enum so it can bind to
            // AvailableSyncStates.
            get => M81SourceSettings.SyncEnabled ? SyncState.Enabled : SyncState.Disabled;
            set
            {
                // Any value other than Enabled is stored as false.
                var enabled = value == SyncState.Enabled;
                if (M81SourceSettings.SyncEnabled == enabled) return;
                M81SourceSettings.SyncEnabled = enabled;
                M81SourceSettings.ValidateModel();
                RaisePropertyChanged();
            }
        }

        public bool ApplySyncState
        {
            get => M81SourceSettings.ApplySyncEnabled;
            set
            {
                if (M81SourceSettings.ApplySyncEnabled == value) return;
                M81SourceSettings.ApplySyncEnabled = value;
                M81SourceSettings.ValidateModel();
                RaisePropertyChanged();
                RaisePropertyChanged(nameof(ToggleSyncMeasurementApplyIsChecked));
            }
        }

        public SourceChannel SyncSource
        {
            get => M81SourceSettings.SyncSource;
            set
            {
                if (M81SourceSettings.SyncSource == value) return;
                M81SourceSettings.SyncSource = value;
                M81SourceSettings.ValidateModel();
                RaisePropertyChanged();
                // A different channel can map to a different configured device, so
                // SyncSourceHasDevice must be re-read.
                RaisePropertyChanged(nameof(SyncSourceHasDevice));
            }
        }

        public bool SyncSourceHasDevice
        {
            get
            {
                // When the sync source is not being applied, the device check is skipped and
                // reported as satisfied.
                if (!ApplySyncSource) return true;
                var availableSyncSource = AvailableSyncSources.FirstOrDefault(s => s.SyncSource == SyncSource);
                // False when the channel is absent from AvailableSyncSources or no module on this
                // host selects it.
                return availableSyncSource?.ChannelHasDevice == true;
            }
        }

        public bool ApplySyncSource
        {
            get => M81SourceSettings.ApplySyncSource;
            set
            {
                if (M81SourceSettings.ApplySyncSource == value) return;
                M81SourceSettings.ApplySyncSource = value;
                M81SourceSettings.ValidateModel();
                RaisePropertyChanged();
                // Turning the Apply flag on or off switches the device check on or off, so its
                // result is re-raised.
                RaisePropertyChanged(nameof(SyncSourceHasDevice));
                RaisePropertyChanged(nameof(ToggleSyncMeasurementApplyIsChecked));
            }
        }

        public double SyncPhaseShift
        {
            get => M81SourceSettings.SyncPhaseShift;
            set
            {
                if (MathHelper.AreEqual(M81SourceSettings.SyncPhaseShift, value)) return;
                M81SourceSettings.SyncPhaseShift = value;
                M81SourceSettings.ValidateModel();
                RaisePropertyChanged();
            }
        }

        public bool ApplySyncPhaseShift
        {
            get => M81SourceSettings.ApplySyncPhaseShift;
            set
            {
                if (M81SourceSettings.ApplySyncPhaseShift == value) return;
                M81SourceSettings.ApplySyncPhaseShift = value;
                M81SourceSettings.ValidateModel();
                RaisePropertyChanged();
                RaisePropertyChanged(nameof(ToggleSyncMeasurementApplyIsChecked));
            }
        }
        #endregion

        #region Range

        public virtual double DcOffset
        {
            get => M81SourceSettings.DcOffset;
            set
            {
                if (MathHelper.AreEqual(M81SourceSettings.DcOffset, value)) return;
                M81SourceSettings.DcOffset = value;
                M81SourceSettings.ValidateModel();
                RaisePropertyChanged();
            }
        }

        public virtual bool ApplyDcOffset
        {
            get => M81SourceSettings.ApplyDcOffset;
            set
            {
                if (M81SourceSettings.ApplyDcOffset == value) return;
                M81SourceSettings.ApplyDcOffset = value;
                M81SourceSettings.ValidateModel();
                RaisePropertyChanged();
                RaisePropertyChanged(nameof(ToggleOutputMeasurementApplyIsChecked));
            }
        }

        public virtual double OutputLimitHigh
        {
            get => M81SourceSettings.OutputLimitHigh;
            set
            {
                if (MathHelper.AreEqual(M81SourceSettings.OutputLimitHigh, value)) return;
                M81SourceSettings.OutputLimitHigh = value;
                M81SourceSettings.ValidateModel();
                RaisePropertyChanged();
            }
        }

        public virtual bool ApplyOutputLimitHigh
        {
            get => M81SourceSettings.ApplyOutputLimitHigh;
            set
            {
                if (M81SourceSettings.ApplyOutputLimitHigh == value) return;
                M81SourceSettings.ApplyOutputLimitHigh = value;
                M81SourceSettings.ValidateModel();
                RaisePropertyChanged();
                // The limit flags belong to the range group, so they notify
                // ToggleSourceRangesApplyIsChecked rather than the output group toggle.
                RaisePropertyChanged(nameof(ToggleSourceRangesApplyIsChecked));
            }
        }

        public virtual double OutputLimitLow
        {
            get => M81SourceSettings.OutputLimitLow;
            set
            {
                if (MathHelper.AreEqual(M81SourceSettings.OutputLimitLow, value)) return;
                M81SourceSettings.OutputLimitLow = value;
                M81SourceSettings.ValidateModel();
                RaisePropertyChanged();
            }
        }

        public virtual bool ApplyOutputLimitLow
        {
            get => M81SourceSettings.ApplyOutputLimitLow;
            set
            {
                if (M81SourceSettings.ApplyOutputLimitLow == value) return;
                M81SourceSettings.ApplyOutputLimitLow = value;
                M81SourceSettings.ValidateModel();
                RaisePropertyChanged();
                RaisePropertyChanged(nameof(ToggleSourceRangesApplyIsChecked));
            }
        }
        #endregion

        #region Misc

        public double Duty
        {
            // The model stores duty as a fraction and the view shows a percentage. Example: a
            // stored 0.25 reads as 25.
            get => M81SourceSettings.Duty * 100;
            set
            {
                // Entering 50 stores 0.5; the equality check is done on the fraction, not on the
                // percentage.
                var valueLinear = value / 100;
                if (MathHelper.AreEqual(M81SourceSettings.Duty, valueLinear)) return;
                M81SourceSettings.Duty = valueLinear;
                M81SourceSettings.ValidateModel();
                RaisePropertyChanged();
            }
        }

        public bool ApplyDuty
        {
            get => M81SourceSettings.ApplyDuty;
            set
            {
                if (M81SourceSettings.ApplyDuty == value) return;
                M81SourceSettings.ApplyDuty = value;
                M81SourceSettings.ValidateModel();
                RaisePropertyChanged();
                RaisePropertyChanged(nameof(ToggleOutputMeasurementApplyIsChecked));
            }
        }
        #endregion

        #region Finish Operations

        public virtual bool ApplyAmplitudeAtFinish
        {
            get => M81SourceSettings.ApplyAmplitudeAtFinish;
            set
            {
                if (M81SourceSettings.ApplyAmplitudeAtFinish == value) return;
                M81SourceSettings.ApplyAmplitudeAtFinish = value;
                M81SourceSettings.ValidateModel();
                RaisePropertyChanged();
                // Keeps the finish-operations header checkbox in step with this flag.
                RaisePropertyChanged(nameof(ToggleFinishOperationsApplyIsChecked));
            }
        }

        public virtual double AmplitudeAtFinish
        {
            get => M81SourceSettings.AmplitudeAtFinish;
            set
            {
                if (MathHelper.AreEqual(M81SourceSettings.AmplitudeAtFinish, value)) return;
                M81SourceSettings.AmplitudeAtFinish = value;
                M81SourceSettings.ValidateModel();
                RaisePropertyChanged();
            }
        }

        public bool ApplyOutputEnabledAtFinish
        {
            get => M81SourceSettings.ApplyOutputEnabledAtFinish;
            set
            {
                if (M81SourceSettings.ApplyOutputEnabledAtFinish == value) return;
                M81SourceSettings.ApplyOutputEnabledAtFinish = value;
                M81SourceSettings.ValidateModel();
                RaisePropertyChanged();
                RaisePropertyChanged(nameof(ToggleFinishOperationsApplyIsChecked));
            }
        }

        public bool OutputEnabledAtFinish
        {
            get => M81SourceSettings.OutputEnabledAtFinish;
            set
            {
                if (M81SourceSettings.OutputEnabledAtFinish == value) return;
                M81SourceSettings.OutputEnabledAtFinish = value;
                M81SourceSettings.ValidateModel();
                RaisePropertyChanged();
            }
        }
        #endregion

        public List<KeyValuePair<string, Enum>> AvailableSyncStates { get; }

        public List<KeyValuePair<string, Enum>> AvailableOutputShapes { get; }

        public List<KeyValuePair<string, Enum>> AvailableAcValueModes { get; }

        public List<KeyValuePair<string, bool>> AvailableOption { get; }

        /// <summary>
        /// Replaced only by UpdateAvailableSyncSources, which rebuilds it whenever the model, its
        /// valid sync sources or its SyncSource errors change.
        /// </summary>
        public List<SyncSourceViewModel> AvailableSyncSources { get; private set; }

        public List<KeyValuePair<string, Enum>> AvailableVoltageSenseModes { get; }

        /// <summary>
        /// Casts Model on every read; it is null when Model is null and throws InvalidCastException
        /// if Model holds another type.
        /// </summary>
        public M81SourceSettingsBase M81SourceSettings => (M81SourceSettingsBase)Model;

        protected override void HandleSetModel()
        {
            base.HandleSetModel();
            if (Model != null) Utilities.RemoveWeakPropertyChangedHandler(Model, Model_PropertyChanged);
            // Error indicators and the tab error state are refreshed for the newly assigned model.
            RaisePropertyChanged(nameof(HasErrors));
            RaisePropertyChanged(nameof(DisplayErrors));
            SetTabErrorState();
            // Routes model property changes into Model_PropertyChanged, which rebuilds the sync
            // sources when ValidSyncSources changes.
            Utilities.AddWeakPropertyChangedHandler(Model, Model_PropertyChanged);
            // Builds the sync source list for the new model straight away rather than waiting for
            // a model event.
            UpdateAvailableSyncSources();
            // Errors reported on SyncSource also trigger a rebuild through Model_ErrorsChanged.
            Utilities.AddWeakDataErrorInfoChangedHandler(M81SourceSettings, Model_ErrorsChanged);
        }

        protected override void Model_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The base handling runs first; the sync source rebuild is added on top of it.
            base.Model_PropertyChanged(sender, e);
            if (e.PropertyName == nameof(M81SourceSettingsBase.ValidSyncSources))
            {
                UpdateAvailableSyncSources();
            }
        }

        private void Model_ErrorsChanged(object sender, DataErrorsChangedEventArgs e)
        {
            if (e.PropertyName == nameof(M81SourceSettingsBase.SyncSource))
            {
                UpdateAvailableSyncSources();
            }
        }

        private void UpdateAvailableSyncSources()
        {
            // Falls back to every sync source when there is no model or the model offers no valid
            // list.
            var sources = M81SourceSettings?.ValidSyncSources ?? M81SourceSettingsBase.GetAllSyncSources();
            // The working configuration takes precedence over the active one whenever it exists.
            var systemConfiguration = systemConfigurationDataService.WorkingConfiguration ??
                                      systemConfigurationDataService.ActiveConfiguration;
            // Collects the M81 source settings of every configured device on the same host as this
            // model; the whole chain yields null when there is no configuration or device list.
            var sourceModules = systemConfiguration?.Devices
                ?.Where(d => d.DeviceSettings is M81SourceSettingsBase &&
                             d.DeviceSettings.HostName == M81SourceSettings.HostName)
                .Select(d => (M81SourceSettingsBase)d.DeviceSettings).ToList();

            // Names a channel after the first host module that selects it and marks it available;
            // when no module selects it, the channel's own ToString() text is used and it is
            // marked unavailable.
            SyncSourceViewModel Selector(SourceChannel channel)
            {
                var name = sourceModules?.FirstOrDefault(s => s.IsChannelSelected(channel))?.Name;
                var available = name != null;
                name = name ?? channel.ToString();
                return new SyncSourceViewModel(name, channel, available);
            }

            AvailableSyncSources = sources.Select(Selector).ToList();
            // If the current SyncSource is not among the valid sources, it is appended rather than
            // dropped, so the selector can still show the current choice.
            if (AvailableSyncSources.All(s => s.SyncSource != SyncSource))
            {
                var availableSyncSource = Selector(SyncSource);
                AvailableSyncSources.Add(availableSyncSource);
                SyncSource = availableSyncSource.SyncSource;
            }

            // Notifications come after the list is complete, so bindings read the finished list
            // and the matching device state.
            RaisePropertyChanged(nameof(SyncSourceHasDevice));
            RaisePropertyChanged(nameof(AvailableSyncSources));
            RaisePropertyChanged(nameof(SyncSource));
        }

        private void UserPreferences_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Either digit preference raises PreferredUnitDigits, so an override that reads
            // current digits is refreshed as well.
            if (e.PropertyName == nameof(IUserPreferences.PreferredVoltageDigits) ||
                e.PropertyName == nameof(IUserPreferences.PreferredCurrentDigits))
            {
                RaisePropertyChanged(nameof(PreferredUnitDigits));
            }
        }
    }
}
