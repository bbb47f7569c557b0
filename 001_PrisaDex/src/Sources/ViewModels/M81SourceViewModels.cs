/*
 * View models for M81 source modules: a voltage source settings page, a balanced current source
 * settings page, a monitor pane for the balanced current source driver, and an option value used
 * for sync source lists. The settings view models read and write a settings model held by their
 * base class. Each setter that changes a value calls ValidateModel and raises change
 * notifications. A NaN entry in a range list stands for auto range, and each group of Apply flags
 * rolls up into a tri-state toggle. The monitor pane listens to three driver data channels and
 * turns each new double Value into a formatted string.
 */
using PrisaDex.MCSPlatform.Interfaces;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Models;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Interfaces;
using Prism.Events;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace PrisaDex.Sources.ViewModels
{
	/// <summary>
	/// Settings page for the voltage source. Every read and write goes to the voltage settings
	/// reached through the M81VsSettings cast.
	/// </summary>
	public class M81VoltageSourceSettingsViewModel : M81SourceSettingsViewModelBase
	{
		private readonly IUserPreferences userPreferences;

		public M81VoltageSourceSettingsViewModel(IEventAggregator eventAggregator, IGlobalExecutionService globalExecutionService, ISystemConfigurationDataService systemConfigurationDataService, IUserPreferences userPreferences)
			: base(eventAggregator, globalExecutionService, systemConfigurationDataService, userPreferences)
		{
			Title = "Settings";
			this.userPreferences = userPreferences;
			// The NaN entry is the "Auto range" choice. The AC and DC range setters read NaN as a
			// request for auto range, and the other entries hand their value in volts, so "100 mV"
			// passes 0.1.
			AvailableVoltageRanges = new List<KeyValuePair<string, double>>
			{
				new KeyValuePair<string, double>("Auto range", double.NaN),
				new KeyValuePair<string, double>("10 V", 10.0),
				new KeyValuePair<string, double>("1 V", 1.0),
				new KeyValuePair<string, double>("100 mV", 0.1),
				new KeyValuePair<string, double>("10 mV", 0.01)
			};
		}

		public List<KeyValuePair<string, double>> AvailableVoltageRanges { get; }

		public override int PreferredUnitDigits
		{
			get
			{
				return userPreferences.PreferredVoltageDigits;
			}
		}

		/// <summary>
		/// Only this class can set this flag. The range setters below also change the underlying
		/// flag directly.
		/// </summary>
		public bool AutoRangeEnabled
		{
			get
			{
				return M81VsSettings.AutoRangeEnabled;
			}
			private set
			{
				if (M81VsSettings.AutoRangeEnabled != value)
				{
					M81VsSettings.AutoRangeEnabled = value;
					M81VsSettings.ValidateModel();
					RaisePropertyChanged("AutoRangeEnabled");
				}
			}
		}

		/// <summary>
		/// While auto range is on, this returns NaN so the binding shows the "Auto range" entry,
		/// whatever range is stored.
		/// </summary>
		public double AcVoltageRange
		{
			get
			{
				if (M81VsSettings.AutoRangeEnabled)
				{
					return double.NaN;
				}
				return M81VsSettings.AcVoltageRange;
			}
			set
			{
				// NaN only switches auto range on and keeps the stored AC range. A number switches
				// auto off and stores it. For example, with auto on, setting 1.0 clears auto,
				// stores 1.0 and raises both range notifications, so the DC getter stops returning
				// NaN and shows its stored range.
				bool isAutoRange = double.IsNaN(value);
				bool changed = isAutoRange != M81VsSettings.AutoRangeEnabled;
				if (changed)
				{
					M81VsSettings.AutoRangeEnabled = isAutoRange;
				}
				if (!isAutoRange)
				{
					M81VsSettings.AcVoltageRange = value;
					// A concrete value always counts as a change, even when it equals the stored
					// range, so validation and both notifications still run.
					changed = true;
				}
				if (changed)
				{
					M81VsSettings.ValidateModel();
					RaisePropertyChanged("AcVoltageRange");
					// Auto range is one flag shared by AC and DC, so DC bindings must re-read
					// whenever AC switches auto on or off.
					RaisePropertyChanged("DcVoltageRange");
				}
			}
		}

		/// <summary>
		/// Same as the AC range, applied to the DC range, with the two notifications in the
		/// opposite order.
		/// </summary>
		public double DcVoltageRange
		{
			get
			{
				if (M81VsSettings.AutoRangeEnabled)
				{
					return double.NaN;
				}
				return M81VsSettings.DcVoltageRange;
			}
			set
			{
				bool isAutoRange = double.IsNaN(value);
				bool changed = isAutoRange != M81VsSettings.AutoRangeEnabled;
				if (changed)
				{
					M81VsSettings.AutoRangeEnabled = isAutoRange;
				}
				if (!isAutoRange)
				{
					M81VsSettings.DcVoltageRange = value;
					changed = true;
				}
				if (changed)
				{
					M81VsSettings.ValidateModel();
					RaisePropertyChanged("DcVoltageRange");
					RaisePropertyChanged("AcVoltageRange");
				}
			}
		}

		public bool ApplyAcVoltageRange
		{
			get
			{
				return M81VsSettings.ApplyAcVoltageRange;
			}
			set
			{
				if (M81VsSettings.ApplyAcVoltageRange != value)
				{
					M81VsSettings.ApplyAcVoltageRange = value;
					M81VsSettings.ValidateModel();
					RaisePropertyChanged("ApplyAcVoltageRange");
					// The roll-up toggle depends on this flag, so it is notified as well.
					RaisePropertyChanged("ToggleSourceRangesApplyIsChecked");
				}
			}
		}

		public bool ApplyDcVoltageRange
		{
			get
			{
				return M81VsSettings.ApplyDcVoltageRange;
			}
			set
			{
				if (M81VsSettings.ApplyDcVoltageRange != value)
				{
					M81VsSettings.ApplyDcVoltageRange = value;
					M81VsSettings.ValidateModel();
					RaisePropertyChanged("ApplyDcVoltageRange");
					RaisePropertyChanged("ToggleSourceRangesApplyIsChecked");
				}
			}
		}

		public bool ApplyProtectionLimit
		{
			get
			{
				// Reads only the high-limit apply flag. The setter writes both the high and low
				// flags, which keeps them equal.
				return M81SourceSettings.ApplyProtectionLimitHigh;
			}
			set
			{
				if (M81SourceSettings.ApplyProtectionLimitHigh != value)
				{
					M81SourceSettings.ApplyProtectionLimitHigh = value;
					M81SourceSettings.ApplyProtectionLimitLow = value;
					M81SourceSettings.ValidateModel();
					RaisePropertyChanged("ApplyProtectionLimit");
					RaisePropertyChanged("ToggleSourceRangesApplyIsChecked");
				}
			}
		}

		public virtual double ProtectionLimit
		{
			get
			{
				return M81SourceSettings.ProtectionLimitHigh;
			}
			// Stores a symmetric limit from the magnitude of the input. Entering -5 sets the high
			// limit to 5 and the low limit to -5. The equality check uses the raw input, so -5
			// with a high limit already at 5 still writes and notifies.
			set
			{
				if (!MathHelper.AreEqual(M81SourceSettings.ProtectionLimitHigh, value))
				{
					double limit = Math.Abs(value);
					M81SourceSettings.ProtectionLimitHigh = limit;
					M81SourceSettings.ProtectionLimitLow = -limit;
					M81SourceSettings.ValidateModel();
					RaisePropertyChanged("ProtectionLimit");
				}
			}
		}

		/// <summary>
		/// True when all five Apply flags are set, false when none are, and null when they are
		/// mixed. The two output-limit flags come from the base class.
		/// </summary>
		public override bool? ToggleSourceRangesApplyIsChecked
		{
			get
			{
				if (ApplyDcVoltageRange && ApplyAcVoltageRange && ApplyProtectionLimit && ApplyOutputLimitHigh && ApplyOutputLimitLow)
				{
					return true;
				}
				if (!ApplyDcVoltageRange && !ApplyAcVoltageRange && !ApplyProtectionLimit && !ApplyOutputLimitHigh && !ApplyOutputLimitLow)
				{
					return false;
				}
				return null;
			}
			set
			{
				// A null from the checkbox counts as unchecked. Each flag setter notifies only if
				// its own value changed, so the toggle is notified once more at the end.
				bool flag = value == true;
				ApplyAcVoltageRange = flag;
				ApplyDcVoltageRange = flag;
				ApplyProtectionLimit = flag;
				ApplyOutputLimitHigh = flag;
				ApplyOutputLimitLow = flag;
				RaisePropertyChanged("ToggleSourceRangesApplyIsChecked");
			}
		}

		/// <summary>
		/// Throws InvalidCastException if the base settings object is not the voltage settings
		/// type.
		/// </summary>
		private M81VoltageSourceSettings M81VsSettings
		{
			get
			{
				return (M81VoltageSourceSettings)M81SourceSettings;
			}
		}
	}

	/// <summary>
	/// Immutable option value for a sync source. Equality covers all three properties and ignores
	/// the case of the name.
	/// </summary>
	public class SyncSourceViewModel : IEquatable<SyncSourceViewModel>
	{
		public string Name { get; }

		public SourceChannel SyncSource { get; }

		public bool ChannelHasDevice { get; }

		public SyncSourceViewModel(string name, SourceChannel syncSource, bool channelHasDevice)
		{
			Name = name;
			SyncSource = syncSource;
			ChannelHasDevice = channelHasDevice;
		}

		public override string ToString()
		{
			// If there is no name, or the name only repeats the channel (ignoring case), this
			// shows just the channel. Otherwise it shows "name (channel)", for example "Ref (X)".
			if (Name == null || Name.Equals(SyncSource.ToString(), StringComparison.CurrentCultureIgnoreCase))
			{
				return SyncSource.ToString();
			}
			return string.Format("{0} ({1})", Name, SyncSource);
		}

		public bool Equals(SyncSourceViewModel other)
		{
			if (other == null)
			{
				return false;
			}
			if (ReferenceEquals(this, other))
			{
				return true;
			}
			// Names are compared with invariant-culture ignore-case, while ToString matches names
			// with current-culture ignore-case.
			return string.Equals(Name, other.Name, StringComparison.InvariantCultureIgnoreCase) && SyncSource == other.SyncSource && ChannelHasDevice == other.ChannelHasDevice;
		}

		public override bool Equals(object obj)
		{
			if (obj == null)
			{
				return false;
			}
			if (ReferenceEquals(this, obj))
			{
				return true;
			}
			// Requires the exact runtime type, so an instance of a subclass is never equal to a
			// base instance.
			if (obj.GetType() != GetType())
			{
				return false;
			}
			return Equals((SyncSourceViewModel)obj);
		}

		public override int GetHashCode()
		{
			return HashCode.Combine(Name, (int)SyncSource, ChannelHasDevice);
		}
	}

	/// <summary>
	/// Monitor pane for the balanced current source driver. The amplitude channel fills the pane's
	/// main value, and the DC offset and range channels fill secondary strings. All values are
	/// shown in amperes using the current-digits preference.
	/// </summary>
	public class M81BcsBalancedCurrentSourceDriverMonitorViewModel : M81SourceMonitorPaneViewModelBase
	{
		private readonly M81BcsBalancedCurrentSourceDriver model;

		private readonly IUserPreferences userPreferences;

		public M81BcsBalancedCurrentSourceDriverMonitorViewModel(M81BcsBalancedCurrentSourceDriver driver, IMonitorPaneTemplate monitorPaneTemplate, IUserPreferences userPreferences)
			: base(driver, monitorPaneTemplate, userPreferences)
		{
			// The model must be assigned before the handlers are attached, because
			// AddDataChannelEventHandlers reads it and returns early when it is null.
			model = driver;
			this.userPreferences = userPreferences;
			AddDataChannelEventHandlers();
		}

		public override int ModuleUnitSignificantDigits
		{
			get
			{
				return userPreferences.PreferredCurrentDigits;
			}
		}

		public override string ModuleUnits
		{
			get
			{
				return "A";
			}
		}

		/// <summary>
		/// Lets the base class handle the property first, then mirrors the driver's last auto-range
		/// state. Any exception is reported through the pane template and not thrown back to
		/// whoever raised the notification.
		/// </summary>
		protected override void ModelPropertyChanged(string propertyName)
		{
			try
			{
				base.ModelPropertyChanged(propertyName);
				if (propertyName == "LastAutoRangeEnabled")
				{
					AutoRange = model.LastAutoRangeEnabled;
					RaisePropertyChanged("AutoRange");
				}
			}
			catch (Exception ex)
			{
				MonitorPaneTemplate.ReportMonitorPaneOperationException(ex, "M81 BCS monitor pane error processing model property changed");
			}
		}

		private void AddDataChannelEventHandlers()
		{
			if (model == null)
			{
				return;
			}
			// Weak handlers do not keep this pane alive through the channels' subscriptions. The
			// casts throw if a channel does not implement INotifyPropertyChanged, and that
			// exception is not caught here.
			Utilities.AddWeakPropertyChangedHandler((INotifyPropertyChanged)model.CurrentAmplitudeDataChannel, CurrentAmplitudeDataChannel_PropertyChanged);
			Utilities.AddWeakPropertyChangedHandler((INotifyPropertyChanged)model.CurrentDcOffsetDataChannel, CurrentDcOffsetDataChannel_PropertyChanged);
			Utilities.AddWeakPropertyChangedHandler((INotifyPropertyChanged)model.CurrentRangeDataChannel, CurrentRangeDataChannel_PropertyChanged);
		}

		private void CurrentAmplitudeDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Only a change to Value needs a redraw. Other channel properties are ignored.
			if (e.PropertyName != "Value")
			{
				return;
			}
			try
			{
				// A Value that is not a double, including null, is skipped and the last display
				// stays. A new amplitude also triggers UpdateStatus.
				if (model.CurrentAmplitudeDataChannel.Value is double amplitude)
				{
					MonitorPaneTemplate.Value = FormatValue(amplitude, ModuleUnitSignificantDigits, ModuleUnits);
					UpdateStatus();
				}
			}
			catch (Exception ex)
			{
				MonitorPaneTemplate.ReportMonitorPaneOperationException(ex, "M81 source monitor pane error updating current amplitude data channel");
			}
		}

		private void CurrentDcOffsetDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName != "Value")
			{
				return;
			}
			try
			{
				// A Value that is not a double leaves the previous DC offset text in place.
				if (!(model.CurrentDcOffsetDataChannel.Value is double dcOffset))
				{
					return;
				}
				DcOffset = FormatValue(dcOffset, ModuleUnitSignificantDigits, ModuleUnits);
				RaisePropertyChanged("DcOffset");
			}
			catch (Exception ex)
			{
				MonitorPaneTemplate.ReportMonitorPaneOperationException(ex, "M81 source monitor pane error updating DC offset data channel");
			}
		}

		private void CurrentRangeDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName != "Value")
			{
				return;
			}
			try
			{
				// A Value that is not a double leaves the previous range text in place.
				if (!(model.CurrentRangeDataChannel.Value is double range))
				{
					return;
				}
				Range = FormatValue(range, ModuleUnitSignificantDigits, ModuleUnits);
				RaisePropertyChanged("Range");
			}
			catch (Exception ex)
			{
				MonitorPaneTemplate.ReportMonitorPaneOperationException(ex, "M81 source monitor pane error updating current range data channel");
			}
		}
	}

	/// <summary>
	/// Settings page for the balanced current source. It edits the settings obtained by casting the
	/// base Model, and keeps two tri-state Apply toggles: one for source ranges and one for other
	/// settings.
	/// </summary>
	public class M81BcsBalancedCurrentSourceSettingsViewModel : M81SourceSettingsViewModelBase
	{
		/// <summary>
		/// Sentinel for the "Disabled" entry in the CMF list. It stands for CmfState being false,
		/// not for a CmfSources value.
		/// </summary>
		public const int DisabledValue = -1;

		private readonly IUserPreferences userPreferences;

		public M81BcsBalancedCurrentSourceSettingsViewModel(IEventAggregator eventAggregator, IGlobalExecutionService globalExecutionService, ISystemConfigurationDataService systemConfigurationDataService, IUserPreferences userPreferences)
			: base(eventAggregator, globalExecutionService, systemConfigurationDataService, userPreferences)
		{
			Title = "Settings";
			AvailableCouplingShapes = EnumExtensions.ToKeyValueList(typeof(ViewModelCouplingType));
			this.userPreferences = userPreferences;
			// The 0 and 1 here are cast back to CmfSources by the CmfSource setter, so they must
			// match the enum values of Internal and External.
			AvailableCmfSources = new List<KeyValuePair<string, int>>
			{
				new KeyValuePair<string, int>("Disabled", DisabledValue),
				new KeyValuePair<string, int>(EnumExtensions.GetDescription(CmfSources.Internal), 0),
				new KeyValuePair<string, int>(EnumExtensions.GetDescription(CmfSources.External), 1)
			};
			// The NaN entry selects auto range. The other entries are ranges in amperes, in decade
			// steps from 0.1 down to 1e-08.
			AvailableCurrentRanges = new List<KeyValuePair<string, double>>
			{
				new KeyValuePair<string, double>("Auto range", double.NaN),
				new KeyValuePair<string, double>("100 mA", 0.1),
				new KeyValuePair<string, double>("10 mA", 0.01),
				new KeyValuePair<string, double>("1 mA", 0.001),
				new KeyValuePair<string, double>("100 µA", 0.0001),
				new KeyValuePair<string, double>("10 µA", 1e-05),
				new KeyValuePair<string, double>("1 µA", 1e-06),
				new KeyValuePair<string, double>("100 nA", 1e-07),
				new KeyValuePair<string, double>("10 nA", 1e-08)
			};
			AvailableOption = new List<KeyValuePair<string, bool>>
			{
				new KeyValuePair<string, bool>("Enable", true),
				new KeyValuePair<string, bool>("Disable", false)
			};
		}

		public List<KeyValuePair<string, Enum>> AvailableCouplingShapes { get; }

		public List<KeyValuePair<string, double>> AvailableCurrentRanges { get; }

		public List<KeyValuePair<string, int>> AvailableCmfSources { get; }

		public List<KeyValuePair<string, bool>> AvailableOption { get; }

		public override int PreferredUnitDigits
		{
			get
			{
				return userPreferences.PreferredCurrentDigits;
			}
		}

		/// <summary>
		/// The auto flag takes precedence. When it is off, Dc maps to Dc and any other stored
		/// coupling maps to Ac.
		/// </summary>
		public ViewModelCouplingType Coupling
		{
			get
			{
				if (!M81BcsSettings.CouplingAuto)
				{
					if (M81BcsSettings.Coupling != CouplingType.Dc)
					{
						return ViewModelCouplingType.Ac;
					}
					return ViewModelCouplingType.Dc;
				}
				return ViewModelCouplingType.Auto;
			}
			set
			{
				// Choosing Auto only sets CouplingAuto and leaves the stored Coupling unchanged.
				// Ac or Dc clears CouplingAuto and stores the matching CouplingType.
				if (value == ViewModelCouplingType.Auto)
				{
					M81BcsSettings.CouplingAuto = true;
					return;
				}
				M81BcsSettings.CouplingAuto = false;
				M81BcsSettings.Coupling = value == ViewModelCouplingType.Dc ? CouplingType.Dc : CouplingType.Ac;
				RaisePropertyChanged("Coupling");
			}
		}

		public bool ApplyCoupling
		{
			get
			{
				return M81BcsSettings.ApplyCoupling;
			}
			set
			{
				if (M81BcsSettings.ApplyCoupling != value)
				{
					M81BcsSettings.ApplyCoupling = value;
					M81BcsSettings.ValidateModel();
					RaisePropertyChanged("ApplyCoupling");
					// Coupling, guards and CMF source roll up into the other-settings toggle, not
					// the source-ranges toggle.
					RaisePropertyChanged("ToggleOtherSettingsMeasurementApplyIsChecked");
				}
			}
		}

		public bool GuardState
		{
			get
			{
				return M81BcsSettings.GuardsEnabled;
			}
			set
			{
				if (M81BcsSettings.GuardsEnabled != value)
				{
					M81BcsSettings.GuardsEnabled = value;
					M81BcsSettings.ValidateModel();
					RaisePropertyChanged("GuardState");
				}
			}
		}

		public bool ApplyGuardState
		{
			get
			{
				return M81BcsSettings.ApplyGuardsEnabled;
			}
			set
			{
				if (M81BcsSettings.ApplyGuardsEnabled != value)
				{
					M81BcsSettings.ApplyGuardsEnabled = value;
					M81BcsSettings.ValidateModel();
					RaisePropertyChanged("ApplyGuardState");
					RaisePropertyChanged("ToggleOtherSettingsMeasurementApplyIsChecked");
				}
			}
		}

		/// <summary>
		/// Returns -1 while CMF is off, otherwise the source as an int. For example, changing from
		/// Internal (0) to -1 turns CmfState off, keeps the stored source, and makes the getter
		/// return -1.
		/// </summary>
		public int CmfSource
		{
			get
			{
				if (M81BcsSettings.CmfState)
				{
					return (int)M81BcsSettings.CmfSource;
				}
				return DisabledValue;
			}
			set
			{
				// The comparison uses the computed value, so setting -1 while CMF is already off
				// does nothing.
				if (CmfSource != value)
				{
					if (value != DisabledValue)
					{
						M81BcsSettings.CmfState = true;
						M81BcsSettings.CmfSource = (CmfSources)value;
					}
					else
					{
						M81BcsSettings.CmfState = false;
					}
					M81BcsSettings.ValidateModel();
					RaisePropertyChanged("CmfSource");
				}
			}
		}

		public bool ApplyCmfSource
		{
			get
			{
				return M81BcsSettings.ApplyCmfSource;
			}
			set
			{
				if (M81BcsSettings.ApplyCmfSource != value)
				{
					M81BcsSettings.ApplyCmfSource = value;
					M81BcsSettings.ValidateModel();
					RaisePropertyChanged("ApplyCmfSource");
					RaisePropertyChanged("ToggleOtherSettingsMeasurementApplyIsChecked");
				}
			}
		}

		public double CurrentRange
		{
			get
			{
				if (M81BcsSettings.AutoRangeEnabled)
				{
					return double.NaN;
				}
				return M81BcsSettings.CurrentRange;
			}
			set
			{
				// Same auto-range handling as the voltage ranges, but there is only one range, so
				// only CurrentRange is notified. A concrete value always counts as a change.
				bool isAutoRange = double.IsNaN(value);
				bool changed = isAutoRange != M81BcsSettings.AutoRangeEnabled;
				if (changed)
				{
					M81BcsSettings.AutoRangeEnabled = isAutoRange;
				}
				if (!isAutoRange)
				{
					M81BcsSettings.CurrentRange = value;
					changed = true;
				}
				if (changed)
				{
					M81BcsSettings.ValidateModel();
					RaisePropertyChanged("CurrentRange");
				}
			}
		}

		public bool ApplyCurrentRange
		{
			get
			{
				return M81BcsSettings.ApplyCurrentRange;
			}
			set
			{
				if (M81BcsSettings.ApplyCurrentRange != value)
				{
					M81BcsSettings.ApplyCurrentRange = value;
					M81BcsSettings.ValidateModel();
					RaisePropertyChanged("ApplyCurrentRange");
					RaisePropertyChanged("ToggleSourceRangesApplyIsChecked");
				}
			}
		}

		public bool AutoRangeEnabled
		{
			get
			{
				return M81BcsSettings.AutoRangeEnabled;
			}
			set
			{
				if (M81BcsSettings.AutoRangeEnabled != value)
				{
					M81BcsSettings.AutoRangeEnabled = value;
					M81BcsSettings.ValidateModel();
					RaisePropertyChanged("AutoRangeEnabled");
				}
			}
		}

		public bool DisableOnCompliance
		{
			get
			{
				return M81BcsSettings.DisableOnCompliance;
			}
			set
			{
				if (M81BcsSettings.DisableOnCompliance != value)
				{
					M81BcsSettings.DisableOnCompliance = value;
					M81BcsSettings.ValidateModel();
					RaisePropertyChanged("DisableOnCompliance");
				}
			}
		}

		public bool ApplyDisableOnCompliance
		{
			get
			{
				return M81BcsSettings.ApplyDisableOnCompliance;
			}
			set
			{
				if (M81BcsSettings.ApplyDisableOnCompliance != value)
				{
					M81BcsSettings.ApplyDisableOnCompliance = value;
					M81BcsSettings.ValidateModel();
					RaisePropertyChanged("ApplyDisableOnCompliance");
					RaisePropertyChanged("ToggleSourceRangesApplyIsChecked");
				}
			}
		}

		/// <summary>
		/// True when coupling, guard state and CMF source are all applied, false when none are, and
		/// null when mixed. The setter treats null as false.
		/// </summary>
		public bool? ToggleOtherSettingsMeasurementApplyIsChecked
		{
			get
			{
				if (ApplyCoupling && ApplyGuardState && ApplyCmfSource)
				{
					return true;
				}
				if (!ApplyCoupling && !ApplyGuardState && !ApplyCmfSource)
				{
					return false;
				}
				return null;
			}
			set
			{
				bool flag = value == true;
				ApplyCoupling = flag;
				ApplyGuardState = flag;
				ApplyCmfSource = flag;
				RaisePropertyChanged("ToggleOtherSettingsMeasurementApplyIsChecked");
			}
		}

		/// <summary>
		/// Same roll-up over current range, both output limits and disable-on-compliance. Unlike
		/// the voltage page, it has no protection limit or AC/DC ranges.
		/// </summary>
		public override bool? ToggleSourceRangesApplyIsChecked
		{
			get
			{
				if (ApplyCurrentRange && ApplyOutputLimitHigh && ApplyOutputLimitLow && ApplyDisableOnCompliance)
				{
					return true;
				}
				if (!ApplyCurrentRange && !ApplyOutputLimitHigh && !ApplyOutputLimitLow && !ApplyDisableOnCompliance)
				{
					return false;
				}
				return null;
			}
			set
			{
				bool flag = value == true;
				ApplyCurrentRange = flag;
				ApplyOutputLimitHigh = flag;
				ApplyOutputLimitLow = flag;
				ApplyDisableOnCompliance = flag;
				RaisePropertyChanged("ToggleSourceRangesApplyIsChecked");
			}
		}

		/// <summary>
		/// Throws InvalidCastException if Model is not the balanced current source settings type.
		/// </summary>
		private M81BcsBalancedCurrentSourceSettings M81BcsSettings
		{
			get
			{
				return (M81BcsBalancedCurrentSourceSettings)Model;
			}
		}
	}
}
