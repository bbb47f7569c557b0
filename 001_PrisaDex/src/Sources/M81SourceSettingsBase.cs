/*
 * Holds the persisted configuration for one source module of an M81 system and decides which
 * channels it may use as a sync source. Each output setting is paired with an Apply flag, and all
 * of them are serialized as data members, duplicated by Copy and compared by Equals. A single
 * hosted interface is created in the constructor, and its selected channel name drives the sync
 * source rules. IsChannelSelected maps a channel to a display name and compares it with that name,
 * and ValidSyncSources uses it to leave out the module's own channel. Changes to the name, either
 * from UpdateValidSyncSources or from the interface's PropertyChanged event, raise a change
 * notification for ValidSyncSources so bound views refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Prism.Regions;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.PrismExtensions;
using MCSPlatformCommon.Settings;
using MCSPlatformCommon.Drivers;
using Newtonsoft.Json;
using Prism.Ioc;
using Prism.Mvvm;

namespace PrisaDex.Sources
{
    [DataContract(Namespace = "")]
    public abstract class M81SourceSettingsBase : DeviceSettings
    {
        /// <summary>
        /// Sets the defaults for a new settings object, in an order that matters.
        /// </summary>
        protected M81SourceSettingsBase()
        {
            // This must be assigned before InitializeCommunicationInterfaces, which copies
            // CommunicationLoggerName into the hosted interface settings it creates.
            CommunicationLoggerName = "NotUsed";
            InitializeCommunicationInterfaces();

            // Validate sync source
            if (!IsChannelValidSyncSource(SyncSource))
            {
                // When the sync source the object starts with is the module's own hosted channel,
                // the first entry of the filtered list replaces it, so a new object never syncs to
                // itself.
                SyncSource = ValidSyncSources.First();
            }
            Shape = SourceShape.Dc;
            AcValueMode = AcValueMode.Rms;
            AutoRangeEnabled = true;
            Frequency = 1000;
        }

        #region Properties

        public override DriverCategory DriverCategory
        {
            // Tells the platform to treat this driver as a source.
            get { return DriverCategory.Source; }
        }

        #region Interface Independent Source Config

        [DataMember]
        public bool ApplyAmplitudeAtFinish { get; set; }

        [DataMember]
        public double AmplitudeAtFinish { get; set; }

        [DataMember]
        public bool ApplyOutputEnabledAtFinish { get; set; }

        [DataMember]
        public bool OutputEnabledAtFinish { get; set; }

        [DataMember]
        public SourceMode SourceMode { get; set; }

        [DataMember]
        public SourceShape Shape { get; set; }

        [DataMember]
        public bool ApplyShape { get; set; }

        [DataMember]
        public double Frequency { get; set; }

        [DataMember]
        public bool ApplyFrequency { get; set; }

        [DataMember]
        public double Duty { get; set; }

        [DataMember]
        public bool ApplyDuty { get; set; }

        [DataMember]
        public bool OutputEnabled { get; set; }

        [DataMember]
        public bool ApplyOutputEnabled { get; set; }

        [DataMember]
        public bool SyncEnabled { get; set; }

        [DataMember]
        public bool ApplySyncEnabled { get; set; }

        [DataMember]
        public SourceChannel SyncSource { get; set; }

        [DataMember]
        public bool ApplySyncSource { get; set; }

        [DataMember]
        public double SyncPhaseShift { get; set; }

        [DataMember]
        public bool ApplySyncPhaseShift { get; set; }

        [DataMember]
        public bool AutoRangeEnabled { get; set; }

        [DataMember]
        public double Amplitude { get; set; }

        [DataMember]
        public bool ApplyAmplitude { get; set; }

        [DataMember]
        [JsonConverter(typeof(AcValueModeJsonConverter))]
        public AcValueMode AcValueMode { get; set; }

        [DataMember]
        public bool ApplyAcValueMode { get; set; }

        [DataMember]
        public double DcOffset { get; set; }

        [DataMember]
        public bool ApplyDcOffset { get; set; }

        [DataMember]
        public double OutputLimitHigh { get; set; }

        [DataMember]
        public bool ApplyOutputLimitHigh { get; set; }

        [DataMember]
        public double OutputLimitLow { get; set; }

        [DataMember]
        public bool ApplyOutputLimitLow { get; set; }

        [DataMember]
        public double ProtectionLimitHigh { get; set; }

        [DataMember]
        public bool ApplyProtectionLimitHigh { get; set; }

        [DataMember]
        public double ProtectionLimitLow { get; set; }

        [DataMember]
        public bool ApplyProtectionLimitLow { get; set; }

        /// <summary>
        /// this property limits the sync sources available.
        /// It returns all sync sources if the module is standalone.
        /// If the module is being hosted, it returns all sync sources except the sync source
        /// that corresponds to the channel being hosted.
        /// </summary>
        public List<SourceChannel> ValidSyncSources
        {
            get
            {
                // While hosted, the module's own channel is dropped. For example, a selected
                // channel name of "Source 2" removes S2 and leaves the other channels.
                // IsChannelSelected returns false for every channel when not hosted, so both
                // branches agree in that case.
                if (CurrentInterfaceSettings is M81HostedSettings)
                {
                    var list = GetAllSyncSources().Where(IsChannelValidSyncSource).ToList();
                    return list;
                }
                else
                {
                    return GetAllSyncSources();
                }
            }
        }

        #endregion

        #endregion

        /// <summary>
        /// This returns the key for the help associated with this settings class
        /// </summary>
        public override string HelpTarget
        {
            // Key used to look up the help content for this settings class.
            get { return "M81SourceMeasureSystemDriverModule"; }
        }

        /// <summary>
        /// Retreives the sync input options provided by the module
        /// </summary>
        /// <returns></returns>
        public static List<SourceChannel> GetAllSyncSources()
        {
            // Builds the list from every member of the SourceChannel enum by way of
            // ToKeyValueList. Members are not filtered, and the result does not depend on the
            // instance.
            return
                PrisaDex.MLInfrastructure.EnumExtensions.ToKeyValueList(typeof(SourceChannel))
                    .Select(kvp => (SourceChannel)kvp.Value).ToList();
        }

        /// <summary>
        /// This method ensures that the channel provided is not currently in use.
        /// Only valid for hosted modules.
        /// </summary>
        /// <param name="channel"></param>
        /// <returns></returns>
        public bool IsChannelValidSyncSource(SourceChannel channel)
        {
            // A channel is valid whenever it is not the one this hosted module occupies. When not
            // hosted, every channel passes.
            return !IsChannelSelected(channel);
        }

        /// <summary>
        /// Reports whether the channel is the one the hosted interface has selected, by comparing
        /// display names rather than enum values.
        /// </summary>
        public bool IsChannelSelected(SourceChannel channel)
        {
            var hostedSettings = CurrentInterfaceSettings as M81HostedSettings;

            // Local function that turns the enum value into the display text used for
            // SelectedChannelName. A change to those labels on the interface side has to be made
            // here as well, or no channel will ever match.
            bool ChannelNamesMatch()
            {
                string channelName;
                switch (channel)
                {
                    case SourceChannel.S1:
                        channelName = "Source 1";
                        break;
                    case SourceChannel.S2:
                        channelName = "Source 2";
                        break;
                    case SourceChannel.S3:
                        channelName = "Source 3";
                        break;
                    case SourceChannel.Rin:
                        channelName = "Remote Input";
                        break;
                    default:
                        channelName = string.Empty;
                        break;
                }
                return hostedSettings.SelectedChannelName == channelName;
            }

            // The null check comes first and short-circuits, so ChannelNamesMatch never
            // dereferences a missing hosted interface, and a standalone module reports no channel
            // as selected.
            return hostedSettings != null && ChannelNamesMatch();
        }

        /// <summary>
        /// This method sets the new channel name for the module and notifies
        /// that the available sync sources have changed.
        /// </summary>
        /// <param name="newChannelName"></param>
        public void UpdateValidSyncSources(string newChannelName)
        {
            // Update the channel name
            var hostedSettings = CurrentInterfaceSettings as M81HostedSettings;
            // When the interface is not hosted, the name is not stored, but the notification below
            // is still raised.
            if (hostedSettings != null)
            {
                hostedSettings.SelectedChannelName = newChannelName;
            }

            // Notify UI 
            RaisePropertyChanged(nameof(ValidSyncSources));
        }

        /// <summary>
        /// create a deep copy of this object
        /// </summary>
        /// <returns></returns>
        public override DeviceSettings Copy()
        {
            // The base class copies its own state and creates the object of the runtime type. The
            // cast works because every instance derives from this class. Each property added to
            // this class has to be listed here and in Equals, or copies and comparisons will
            // silently ignore it.
            var copy = (M81SourceSettingsBase)base.Copy();

            copy.Duty = Duty;
            copy.ApplyDuty = ApplyDuty;
            copy.SourceMode = SourceMode;
            copy.Shape = Shape;
            copy.ApplyShape = ApplyShape;
            copy.AcValueMode = AcValueMode;
            copy.ApplyAcValueMode = ApplyAcValueMode;
            copy.Frequency = Frequency;
            copy.ApplyFrequency = ApplyFrequency;
            copy.OutputEnabled = OutputEnabled;
            copy.ApplyOutputEnabled = ApplyOutputEnabled;
            copy.SyncEnabled = SyncEnabled;
            copy.ApplySyncEnabled = ApplySyncEnabled;
            copy.SyncSource = SyncSource;
            copy.ApplySyncSource = ApplySyncSource;
            copy.SyncPhaseShift = SyncPhaseShift;
            copy.ApplySyncPhaseShift = ApplySyncPhaseShift;
            copy.AutoRangeEnabled = AutoRangeEnabled;
            copy.Amplitude = Amplitude;
            copy.ApplyAmplitude = ApplyAmplitude;
            copy.DcOffset = DcOffset;
            copy.ApplyDcOffset = ApplyDcOffset;
            copy.OutputLimitHigh = OutputLimitHigh;
            copy.ApplyOutputLimitHigh = ApplyOutputLimitHigh;
            copy.OutputLimitLow = OutputLimitLow;
            copy.ApplyOutputLimitLow = ApplyOutputLimitLow;
            copy.ProtectionLimitHigh = ProtectionLimitHigh;
            copy.ApplyProtectionLimitHigh = ApplyProtectionLimitHigh;
            copy.ProtectionLimitLow = ProtectionLimitLow;
            copy.ApplyProtectionLimitLow = ApplyProtectionLimitLow;
            copy.ApplyAmplitudeAtFinish = ApplyAmplitudeAtFinish;
            copy.AmplitudeAtFinish = AmplitudeAtFinish;
            copy.OutputEnabledAtFinish = OutputEnabledAtFinish;
            copy.ApplyOutputEnabledAtFinish = ApplyOutputEnabledAtFinish;

            return copy;
        }

        /// <summary>
        /// Value equality over the base state and every source setting and Apply flag.
        /// </summary>
        public override bool Equals(object other)
        {
            var otherTyped = other as M81SourceSettingsBase;
            // Any object that is not of this type, null included, compares unequal.
            if (otherTyped == null) return false;

            // Doubles are compared through MathHelper.AreEqual rather than with ==. Amplitude,
            // DcOffset and the output and protection limits pass an extra argument of 9, while
            // Duty, Frequency, SyncPhaseShift and AmplitudeAtFinish use the two-argument form.
            return base.Equals(other) &&
                   MathHelper.AreEqual(Duty, otherTyped.Duty) &&
                   ApplyDuty == otherTyped.ApplyDuty &&
                   Shape == otherTyped.Shape &&
                   ApplyShape == otherTyped.ApplyShape &&
                   SourceMode == otherTyped.SourceMode &&
                   AcValueMode == otherTyped.AcValueMode &&
                   ApplyAcValueMode == otherTyped.ApplyAcValueMode &&
                   MathHelper.AreEqual(Frequency, otherTyped.Frequency) &&
                   ApplyFrequency == otherTyped.ApplyFrequency &&
                   OutputEnabled == otherTyped.OutputEnabled &&
                   ApplyOutputEnabled == otherTyped.ApplyOutputEnabled &&
                   SyncEnabled == otherTyped.SyncEnabled &&
                   ApplySyncEnabled == otherTyped.ApplySyncEnabled &&
                   SyncSource == otherTyped.SyncSource &&
                   ApplySyncSource == otherTyped.ApplySyncSource &&
                   MathHelper.AreEqual(SyncPhaseShift, otherTyped.SyncPhaseShift) &&
                   ApplySyncPhaseShift == otherTyped.ApplySyncPhaseShift &&
                   AutoRangeEnabled == otherTyped.AutoRangeEnabled &&
                   MathHelper.AreEqual(Amplitude, otherTyped.Amplitude, 9) &&
                   ApplyAmplitude == otherTyped.ApplyAmplitude &&
                   MathHelper.AreEqual(DcOffset, otherTyped.DcOffset, 9) &&
                   ApplyDcOffset == otherTyped.ApplyDcOffset &&
                   MathHelper.AreEqual(OutputLimitHigh, otherTyped.OutputLimitHigh, 9) &&
                   ApplyOutputLimitHigh == otherTyped.ApplyOutputLimitHigh &&
                   MathHelper.AreEqual(OutputLimitLow, otherTyped.OutputLimitLow, 9) &&
                   ApplyOutputLimitLow == otherTyped.ApplyOutputLimitLow &&
                   MathHelper.AreEqual(ProtectionLimitHigh, otherTyped.ProtectionLimitHigh, 9) &&
                   ApplyProtectionLimitHigh == otherTyped.ApplyProtectionLimitHigh &&
                   MathHelper.AreEqual(ProtectionLimitLow, otherTyped.ProtectionLimitLow, 9) &&
                   ApplyProtectionLimitLow == otherTyped.ApplyProtectionLimitLow &&
                   ApplyAmplitudeAtFinish == otherTyped.ApplyAmplitudeAtFinish &&
                   MathHelper.AreEqual(AmplitudeAtFinish, otherTyped.AmplitudeAtFinish) &&
                   OutputEnabledAtFinish == otherTyped.OutputEnabledAtFinish &&
                   ApplyOutputEnabledAtFinish == otherTyped.ApplyOutputEnabledAtFinish;
        }

        public override int GetHashCode()
        {
            // The hash comes only from the base class, so none of the fields declared here affect
            // it.
            return base.GetHashCode();
        }

        /// <summary>
        /// sets up the list of all supported communication interfaces for the settings object
        /// </summary>
        protected void InitializeCommunicationInterfaces()
        {
            // Clears the list so that a repeated call leaves exactly one interface rather than
            // adding another.
            SupportedInterfaces.Clear();

            // The hosted settings describe this module as a source hosted by the M81 system driver
            // and inherit the logger name set just before the call.
            var m81 = new M81HostedSettings
            {
                ModuleType = ModuleType.Source,
                HostDeviceType = typeof(M81SourceMeasureSystemDriver),
                CommunicationLoggerName = CommunicationLoggerName
            };
            SupportedInterfaces.Add(m81);

            // Makes the only supported interface the current one.
            CurrentInterface = SupportedInterfaces.First().Name;
        }

        /// <summary>
        /// show/reveal the properties specific for this driver
        /// </summary>
        /// <param name="regionManager"></param>
        /// <param name="viewName"></param>
        /// <param name="deviceSettings"></param>
        protected void ShowPropertiesHelper(IRegionManager regionManager, string viewName, DeviceSettings deviceSettings)
        {
            // Navigate to selected view
            ContainerLocator.Container.Resolve<MLInfrastructure.Interfaces.ILoggerFacade>().Log($"Show settings for {InstrumentSignature} driver", MLInfrastructure.Enums.Category.Info);
            // The settings object is passed to the target view under the key "DeviceSettings",
            // which the view has to read with the same key.
            var navigationParam = new NavigationParameters
            {
                { "DeviceSettings", deviceSettings }
            };
            // Navigation targets the "DeviceSettingsTabRegion" region, and
            // NavigationUtility.Callback receives the result.
            regionManager.RequestNavigate("DeviceSettingsTabRegion", viewName, NavigationUtility.Callback, navigationParam);
        }

        /// <summary>
        /// Handles property changes raised by the interface settings. The base handler runs first
        /// so its own processing is not skipped.
        /// </summary>
        protected override void InterfaceSettings_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Update the sync sources if the selected channel name changes
            base.InterfaceSettings_PropertyChanged(sender, e);
            // The property is matched by its name as a literal string, so renaming
            // SelectedChannelName on the interface settings would stop this branch from running.
            if (e.PropertyName == "SelectedChannelName")
            {
                // Validation runs again because the currently chosen SyncSource may now be the
                // module's own channel.
                ValidateModel();
                // Let our dependent ValidSyncSources property know it has changed
                RaisePropertyChanged(nameof(ValidSyncSources));
            }
        }

        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {

        }
    }
}
