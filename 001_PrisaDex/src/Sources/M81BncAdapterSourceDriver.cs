using FluentValidation.Results;
using PrisaDex.MCSPlatform.Scripting.Scripting;
using MCSPlatformCommon.DataFeed;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Interfaces;
using MCSPlatformCommon.Settings;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Interfaces;
using PrisaDex.Sources.ViewModels;
using PrisaDex.Sources.Views;
using PrisaDex.Sources.Validators;
using Prism.Ioc;
using Prism.Regions;
using System;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using System.Windows.Controls;
using System.Resources;

using PrisaDex.Measures;

namespace PrisaDex.Sources
{
    /// <summary>
    /// This class provides the enums and classes required to support an M81-BNC BNC module/adapter presenting voltage source functionality.
    /// </summary>
    [Scriptable]
    public sealed class M81BncAdapterVoltageSourceDriver : M81VoltageSourceDriverBase, IM81Source
    {
        #region Private constants

        /// <summary>
        /// Message carried by the NotSupportedException override below, so every unsupported member
        /// on this adapter reports the same text.
        /// </summary>
        private const string NotSupportedMessage = "This function is not supported on the M81 BNC Adapter.";

        #endregion

        /// <summary>
        /// Never assigned except to null in the constructor, so CancelLongRunningProcesses has
        /// nothing to cancel unless a token source is assigned here.
        /// </summary>
        private readonly CancellationTokenSource cancellationTokenSource;
        /// <summary>
        /// Held as a factory rather than an instance so the sweep provider is built on first use;
        /// SweepApi binds it to the current simulator on every access.
        /// </summary>
        private readonly Func<IM81SourceSweepApiProvider> sweepApiProviderFactory;
        private IM81SourceSweepApiProvider sweepApi;

        /// <summary>
        /// The settings factory must yield M81BncAdapterSourceSettings, because
        /// M81BncSourceSettings casts Settings to that type and throws InvalidCastException
        /// otherwise.
        /// </summary>
        public M81BncAdapterVoltageSourceDriver(
          Func<M81BncAdapterSourceSettings> settingsFactory,
          Func<M81SourceSettingsBase, M81VoltageSourceSimulator> simulatorFactory,
          Func<IM81SourceSweepApiProvider> sweepApiProviderFactory,
          IDataFeedEngine dataFeedEngine,
          ILoggerFacade platformLogger)
          : base(settingsFactory,
                 simulatorFactory,
                 dataFeedEngine,
                 platformLogger)
        {
            this.sweepApiProviderFactory = sweepApiProviderFactory;
            // Must match M81BncAdapterSourceSettings.DriverName so settings and driver resolve to
            // the same name.
            DriverName = "M81BncSource";
            Description = "PrisaDex M81 BNC Adapter Voltage Source";
            // Reports the version of the assembly that holds this driver type, not the version of
            // the calling application.
            Version = Assembly.GetAssembly(GetType()).GetName().Version.ToString();
            cancellationTokenSource = null;
        }

        #region Driver overrides

        /// <summary>
        /// Gets the unique name of the M81-BNC voltage source (M81BncSource) driver.
        /// </summary>
        public override string DriverName { get; }

        /// <summary>
        /// Gets the friendly name of the M81-BNC voltage source driver.
        /// </summary>
        public override string FriendlyName
        {
            get
            {
                const string returnString = "M81 BNC Voltage Source";
                return returnString;
            }
        }

        #endregion

        #region M81 BNC Adapter-specific properties and methods

        /// <summary>
        /// Gets/sets the output sweep type.
        /// </summary>
        [Scriptable]
        public SweepType SweepType
        {
            get
            {
                // Every sweep property forwards to SweepApi, so the first read or write of any of
                // them creates the sweep provider, and each binds it to the current simulator.
                return SweepApi.SweepType;
            }
            set
            {
                SweepApi.SweepType = value;
            }
        }

        /// <summary>
        /// Gets/sets the amplitude sweep mode.
        /// </summary>
        [Scriptable]
        public AmplitudeSweepMode AmplitudeSweepMode
        {
            get
            {
                return SweepApi.AmplitudeSweepMode;
            }
            set
            {
                SweepApi.AmplitudeSweepMode = value;
            }
        }

        /// <summary>
        /// Gets/sets the frequency sweep mode.
        /// </summary>
        [Scriptable]
        public FrequencySweepMode FrequencySweepMode
        {
            get
            {
                return SweepApi.FrequencySweepMode;
            }
            set
            {
                SweepApi.FrequencySweepMode = value;
            }
        }

        /// <summary>
        /// Gets/sets the starting point of the sweep.
        /// </summary>
        [Scriptable]
        public double SweepStart
        {
            get
            {
                return SweepApi.SweepStart;
            }
            set
            {
                SweepApi.SweepStart = value;
            }
        }

        /// <summary>
        /// Gets/sets the ending point of the sweep.
        /// </summary>
        [Scriptable]
        public double SweepEnd
        {
            get
            {
                return SweepApi.SweepEnd;
            }
            set
            {
                SweepApi.SweepEnd = value;
            }
        }

        /// <summary>
        /// Gets/sets the stepping interval used in the sweep.
        /// </summary>
        [Scriptable]
        public double SweepStep
        {
            get
            {
                return SweepApi.SweepStep;
            }
            set
            {
                SweepApi.SweepStep = value;
            }
        }

        /// <summary>
        /// Gets/sets the spacing used by the sweep.
        /// </summary>
        [Scriptable]
        public SourceSweepSpacing SweepSpacing
        {
            get
            {
                return SweepApi.SweepSpacing;
            }
            set
            {
                SweepApi.SweepSpacing = value;
            }
        }

        /// <summary>
        /// Gets/sets the sweep dwell time.
        /// </summary>
        [Scriptable]
        public double SweepDwell
        {
            get
            {
                return SweepApi.SweepDwell;
            }
            set
            {
                SweepApi.SweepDwell = value;
            }
        }

        /// <summary>
        /// Gets/sets the sweep duration.
        /// </summary>
        [Scriptable]
        public double SweepTime
        {
            get
            {
                return SweepApi.SweepTime;
            }
            set
            {
                SweepApi.SweepTime = value;
            }
        }

        /// <summary>
        /// Gets/sets the total number of points in the sweep.
        /// </summary>
        [Scriptable]
        public int SweepPoints
        {
            get
            {
                return SweepApi.SweepPoints;
            }
            set
            {
                SweepApi.SweepPoints = value;
            }
        }

        /// <summary>
        /// Gets whether a sweep is in progress.
        /// </summary>
        [Scriptable]
        public bool SweepActive
        {
            get
            {
                // Read-only; sweep state comes from the sweep provider and cannot be forced from
                // here.
                return SweepApi.SweepActive;
            }
        }

        /// <summary>
        /// Gets/sets whether the sweep is a round-trip back to the starting point.
        /// </summary>
        [Scriptable]
        public bool SweepRoundTrip
        {
            get
            {
                return SweepApi.SweepRoundTrip;
            }
            set
            {
                SweepApi.SweepRoundTrip = value;
            }
        }

        /// <summary>
        /// Gets/sets whether the sweep is 'down'.
        /// </summary>
        [Scriptable]
        public bool SweepDown
        {
            get
            {
                return SweepApi.SweepDown;
            }
            set
            {
                SweepApi.SweepDown = value;
            }
        }

        /// <summary>
        /// Gets/sets the user blanking delay.
        /// </summary>
        [Scriptable]
        public double UserBlankingDelay
        {
            get
            {
                return SweepApi.UserBlankingDelay;
            }
            set
            {
                SweepApi.UserBlankingDelay = value;
            }
        }

        /// <summary>
        /// Gets/sets the initial delay (seconds) before sweeping.
        /// </summary>
        [Scriptable]
        public double InitialDelay
        {
            get
            {
                return SweepApi.InitialDelay;
            }
            set
            {
                SweepApi.InitialDelay = value;
            }
        }

        /// <summary>
        /// Gets/sets whether auto-range is enabled. Always false on the M81 BNC module.
        /// </summary>
        public bool AutoRangeEnabled
        {
            // Auto-range is fixed off on this adapter; writes are accepted and discarded so
            // scripts that set it do not fail.
            get
            {
                return false;
            }
            set
            {
            }
        }

        /// <summary>
        /// Gets/sets the voltage amplitude autorange upper limit.
        /// </summary>
        public double AcVoltageRange
        {
            get
            {
                // Fixed 10 V range; assigned values are ignored, so reading back never returns
                // what was written.
                return 10;
            }
            set
            {
            }
        }

        /// <summary>
        /// Gets/sets the DC voltage amplitude autorange upper limit.
        /// </summary>
        public double DcVoltageRange
        {
            get
            {
                // Same fixed 10 V as the AC range; writes are ignored.
                return 10;
            }
            set
            {
            }
        }

        /// <summary>
        /// Returns the maximum output voltage that may be applied. Not defined on M81 adapters
        /// </summary>
        [Scriptable]
        public double MaxVoltage
        {
            get
            {
                // OutputLimitHigh and OutputLimitLow derive from this value, giving a symmetric
                // window of -10 V to +10 V.
                return 10;
            }
        }

        /// <summary>
        /// Gets/sets the voltage output limit high. Output is limited to at most 10 V
        /// </summary>
        [Scriptable]
        public override double OutputLimitHigh
        {
            get
            {
                // Returns +MaxVoltage, i.e. 10 V; the limit cannot be changed, see the setter.
                return MaxVoltage;
            }
            set
            {
                // Unlike the silent setters above, this one throws, so callers that copy limits
                // across drivers must skip it for this module.
                throw new NotSupportedException("Setting output limits not supported on the M81-BNC module");
            }
        }

        /// <summary>
        /// Gets/sets the voltage output limit low. Output is limited to at least -10 V
        /// </summary>
        [Scriptable]
        public override double OutputLimitLow
        {
            get
            {
                // Negated MaxVoltage: -10 V.
                return -MaxVoltage;
            }
            set
            {
                throw new NotSupportedException("Setting output limits not supported on the M81-BNC module");
            }
        }

        /// <summary>
        /// Gets whether the combined output is in compliance. Always false on M81 BNC module.
        /// </summary>
        [Scriptable]
        public bool InCompliance
        {
            get
            {
                // This adapter reports no compliance, so it never claims compliance and
                // compliance-triggered disabling never applies.
                return false;
            }
        }

        /// <summary>
        /// Gets/sets the compliance limit used to determine if the combined output is in compliance (Amperes). Always returns 0.0.
        /// </summary>
        [Scriptable]
        public double ComplianceLimit
        {
            get
            {
                // Always 0 A; writes are discarded.
                return 0;
            }
            set
            {
            }
        }

        /// <summary>
        /// Gets/sets whether the output should be disabled when in compliance.
        /// </summary>
        [Scriptable]
        public bool DisableOnCompliance
        {
            get
            {
                // Always false, matching InCompliance always being false; writes are discarded.
                return false;
            }
            set
            {
            }
        }

        /// <summary>
        /// Reading this always throws NotSupportedException with NotSupportedMessage; scripts must
        /// not read it on this adapter.
        /// </summary>
        public double MaxCurrent
        {
            get
            {
                throw NotSupportedException;
            }
        }

        #endregion

        #region DataChannelBacked properties

        /// <summary>
        /// Units string "V" used by the base class for this source's data channels.
        /// </summary>
        protected override string SourceUnits
        {
            get
            {
                return "V";
            }
        }

        /// <summary>
        /// Returns whether the console supports limit values.
        /// </summary>
        protected override bool ModuleSupportsOutputLimit
        {
            // False tells the base class to skip output-limit handling for this module.
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Returns whether the console supports protection values.
        /// </summary>
        protected override bool ModuleSupportsProtectionLimit
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Returns a new exception on each read so each throw site gets its own instance and stack
        /// trace.
        /// </summary>
        protected override NotSupportedException NotSupportedException
        {
            get
            {
                return new NotSupportedException(NotSupportedMessage);
            }
        }

        #endregion

        private IM81SourceSweepApi SweepApi
        {
            get
            {
                // Lazy creation; each connect makes a new Simulator, so the provider gets this
                // driver and the current Simulator on every access.
                if (sweepApi == null)
                {
                    IM81SourceSweepApiProvider newProvider = sweepApiProviderFactory();
                    sweepApi = newProvider;
                }
                sweepApi.Initialize(this, Simulator);
                return sweepApi;
            }
        }

        private M81BncAdapterSourceSettings M81BncSourceSettings
        {
            get
            {
                return (M81BncAdapterSourceSettings)this.Settings;
            }
        }

        #region IM81SourceSweepApi Members
        public void StartSimulatedSweep(PrisaDex.MCSPlatform.Scripting.Scripting.DataAcquisitionApi api, CancellationToken cancellationToken)
        {
            SweepApi.StartSimulatedSweep(api, cancellationToken);
        }

        public void ResetSimulatedSweep()
        {
            SweepApi.ResetSimulatedSweep();
        }

        #endregion

        #region Driver Methods

        /// <summary>
        /// Called to add the driver's utilities to the utility panel.
        /// </summary>
        /// <param name="templateService">The template service used to add the utilities.</param>
        public override void AddToUtilities(IUtilityTemplateService templateService)
        {
        }


        public override void CancelLongRunningProcesses()
        {
            // Null-conditional because the token source is null in the constructor and never
            // replaced here.
            cancellationTokenSource?.Cancel();
        }
        #endregion

        /// <summary>
        /// Indicates if the driver instance supports the specified source mode.
        /// </summary>
        /// <param name="mode">Mode to check (dc, ac)</param>
        /// <returns>True if supported, otherwise false</returns>
        protected override bool InstrumentSupportsSourceMode(SourceMode mode)
        {
            // Only DC is reported as supported; AC and other modes are rejected even though the AC
            // range property exists.
            return (mode == SourceMode.Voltage);
        }

        /// <summary>
        /// Sets operational properties on the instrument (base class does the heavy lifting)
        /// </summary>
        protected override void ApplySettings()
        {
            // Base settings go first; output enable is applied last so the output is switched only
            // once the other settings are in place.
            base.ApplySettings();

            // The Apply flag gates the write, so a saved OutputEnabled value is ignored unless the
            // user chose to apply it.
            if (M81BncSourceSettings.ApplyOutputEnabled)
            {
                this.OutputEnabled = M81BncSourceSettings.OutputEnabled;
            }
        }

        /// <summary>
        /// Gets the monitor view for the driver.
        /// </summary>
        /// <param name="template">The monitor pane template used for display.</param>
        /// <returns>The view to display in the monitor pane.</returns>
        protected override UserControl GetMonitorView(IMonitorPaneTemplate template)
        {
            // Resolved from the Prism container at call time, so the container must be initialized
            // before the monitor view is requested.
            var userPreferences = ContainerLocator.Container.Resolve<IUserPreferences>();
            return new M81BncAdapterSourceMonitor(new M81SourceMonitorViewModel(this, template, userPreferences));
        }

        /// <summary>
        /// Instantiates data channels for the M81-BNC driver.
        /// </summary>
        protected override void InstantiateDataChannels()
        {
            base.InstantiateDataChannels();
            // Channels created by the base are registered with the data feed engine only after
            // base creation finishes; calling this twice would add them again.
            DataFeedEngine.AddRange(DataChannels.Values);
        }
    }

    /// <summary>
    /// Settings for M81 BNC as a voltage source
    /// </summary>
    [DataContract(Namespace = "")]
    public class M81BncAdapterSourceSettings : M81SourceSettingsBase
    {
        /// <summary>
        /// Hides the base constant with new; code that reads it through the base type gets the base
        /// value.
        /// </summary>
        public new const string HelpContextString = "M81BncSourceSettings.html";
        /// <summary>
        /// Must equal the driver's DriverName so saved settings map back to this driver.
        /// </summary>
        public new const string DriverName = "M81BncSource";

        private M81BncAdapterSourceSettingsValidator validator;

        public M81BncAdapterSourceSettings()
        {
            Name = DriverName;
            // The source has no channel of its own, so no communication logger is used.
            CommunicationLoggerName = "NotUsed";  // Source not directly attached to channel
            InstrumentSignature = "M81 Bnc Adapter Voltage Source";
            InitializeCommunicationInterfaces();

            // Shape defaults to sine although the driver supports only DC mode; it matters only if
            // mode handling reads it.
            this.Shape = SourceShape.Sine;
        }

        public override void ShowProperties(IRegionManager regionManager, DeviceSettings deviceSettings)
        {
            this.ShowPropertiesHelper(regionManager, "M81BncAdapterSourceSettingsView", deviceSettings);
        }


        protected override DeviceSettings CreateNewSettings()
        {
            return new M81BncAdapterSourceSettings();
        }

        /// <summary>
        /// The validator is created on first use and reused for later validations.
        /// </summary>
        protected override FluentValidation.Results.ValidationResult Validate()
        {
            if (this.validator == null)
            {
                this.validator = new M81BncAdapterSourceSettingsValidator();
            }
            return validator.Validate(this);
        }

        /// <summary>
        /// Runs after deserialization; files that lack CurrentInterface get "Hosted", so
        /// CurrentInterface is never null once loading finishes.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext c)
        {
            // This is for serialized instances from where the property hasn't been deserialized properly
            if (CurrentInterface == null)
            {
                CurrentInterface = "Hosted";
            }
        }
    }
}
