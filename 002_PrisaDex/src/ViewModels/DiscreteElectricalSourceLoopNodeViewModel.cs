using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using PrisaDex.MCSPlatform.Interfaces;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.ViewModels;
using PrisaDex.MLInfrastructure;
using PrisaDex.Models;
using MCSPlatformCommon;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Interfaces;
using SciChart.Core.Extensions;

namespace PrisaDex.ViewModels
{
	public sealed class DiscreteElectricalSourceLoopNodeViewModel : ProfileNodeViewModelBase<DiscreteElectricalSourceLoopNode>
	{
		#region Private variables
		/// <summary>
		/// This is the electrical measurement loop help context.
		/// </summary>
		const string ElectricalLoopHelpContext = "topic6.html";

		/// <summary>
		/// This is the user preferences for displaying units.
		/// </summary>
		readonly IUserPreferences userPreferences;
		#endregion

		#region Constructor
		/// <summary>
		/// This is the default constructor.
		/// </summary>
		/// <param name="helpService">This is the help service</param>
		public DiscreteElectricalSourceLoopNodeViewModel(IHelpService helpService, IUserPreferences userPreferences) : base(helpService)
		{
			// Weak subscription, so the preferences object does not keep this view model alive.
			// The cast requires the preferences implementation to also implement
			// INotifyPropertyChanged, or construction throws InvalidCastException.
			this.userPreferences = userPreferences;

			// Handle when the users have changed their display digits. We can get this right away so
			// subscribe and not at activation
			WeakEventManager<System.ComponentModel.INotifyPropertyChanged, System.ComponentModel.PropertyChangedEventArgs>.AddHandler((System.ComponentModel.INotifyPropertyChanged)this.userPreferences, nameof(System.ComponentModel.INotifyPropertyChanged.PropertyChanged), UserPreferences_PropertyChanged);

			// Set the override for enabling. We don't care if they cant set instruments
			IsEnabled = true;

			// Build the available modes and shapes
			AvailableSourceModes = new List<KeyValuePair<string, Enum>>();
			// These builders run before SetModel, so Model is still null here and each one takes
			// its no-instrument branch, offering every option. AvailableSourceModes must already
			// exist because its builder clears the list rather than replacing it.
			BuildAvailableSourceModes();
			BuildAvailableSourceShapes();
			BuildAvailableLoopParameters();
			BuildAvailableAcValueModes();
			BuildAvailableLoopSpacing();
		}
		#endregion

		#region Protected methods
		/// <summary>
		/// This will get the help target for the view model
		/// </summary>
        public override string HelpTarget
        {
			get { return "ElectricalMeasurementsModule"; }
        }

		/// <summary>
		/// This is the help topic to navigate to when help file is invoked.
		/// </summary>
        public override string HelpContext => ElectricalLoopHelpContext;
		#endregion

		#region Public properties
		/// <summary>
		/// This is the Loop Name
		/// </summary>
		public string LoopName
		{
			get
			{
				return Model.LoopName;
			}
			set
			{
				Model.LoopName = value;
				RaisePropertyChanged(nameof(LoopName));
			}
		}

		/// <summary>
		/// This is on/off for the Loop Name empty
		/// </summary>
		public bool LoopNameEmpty
        {
			get
            {
				return string.IsNullOrEmpty(LoopName);
            }
        }

		/// <summary>
		/// This is the delay in milliseconds
		/// </summary>
		public int? DelayInMilliseconds
		{
			get { return Model.DelayInMilliseconds; }
			set
			{
				Model.DelayInMilliseconds = value;
				RaisePropertyChanged(nameof(DelayInMilliseconds));
			}
		}

		/// <summary>
		/// This is the selected source mode.
		/// </summary>
		public SourceMode SelectedSourceMode
        {
			get { return Model.InstrumentSourceMode; }
			set
            {
				Model.InstrumentSourceMode = value;
				RaisePropertyChanged(nameof(SelectedSourceMode));
            }
        }

		/// <summary>
		/// This will be the instrument source shape.
		/// </summary>
		public SourceShape SelectedSourceShape
		{
			get { return Model.InstrumentSourceShape; }
			set
			{
				Model.InstrumentSourceShape = value;

				// Ac value mode doesn't trigger loop parameters so trigger
				// that also.
				BuildAvailableLoopParameters();
				// After this rebuild a DC shape only offers Amplitude, so the selection is forced
				// to match it below.
				BuildAvailableAcValueModes();

				// If dc shape, they can't sweep over frequency
				if(value == SourceShape.Dc)
                {
					// Frequency and offset are not in the DC list, so a previous sweep over them
					// would otherwise stay selected.
					SelectedLoopParameter = SourceSweepParameter.Amplitude;
                }

				// Update EnableAcValueMode binding since that can depend on SelectedSourceShape and SelectedInstrument
                RaisePropertyChanged(nameof(EnableAcValueMode));
				RaisePropertyChanged(nameof(SelectedSourceShape));
			}
		}

		/// <summary>
		/// This will be the available ac value modes to use
		/// </summary>
		public AcValueMode SelectedSourceAcValMode
        {
			get
            {
				return Model.InstrumentSourceAcValueMode;
            }
			set
            {
				Model.InstrumentSourceAcValueMode = value;
				// The loop parameter list is rebuilt whenever the AC value mode changes.
				BuildAvailableLoopParameters();

				RaisePropertyChanged(nameof(SelectedSourceAcValMode));
            }
        }

		/// <summary>
		/// This is the selected loop parameters.
		/// </summary>
		public SourceSweepParameter SelectedLoopParameter
		{
			get { return Model.LoopParameter; }
			set
			{
				Model.LoopParameter = value;
				RaisePropertyChanged(nameof(SelectedLoopParameter));
			}
		}

		/// <summary>
		/// This will be true if the amplitude should be enabled.
		/// </summary>
		public bool AmplitudeSelectionEnabled
		{
			// The field of the parameter being swept is disabled, because the loop supplies its
			// values.
			get { return Model.LoopParameter != SourceSweepParameter.Amplitude; }
		}

		/// <summary>
		/// This will be true if the frequency should be enabled.
		/// </summary>
		public bool FrequencySelectionEnabled
        {
			get { return Model.LoopParameter != SourceSweepParameter.Frequency; }
        }

		/// <summary>
		/// This will be if the offset should be enabled.
		/// </summary>
		public bool OffsetSelectionEnabled
        {
			get { return Model.LoopParameter != SourceSweepParameter.Offset; }
        }

		/// <summary>
		/// This is the amplitude starting value
		/// </summary>
		public bool AmplitudeStartingValueEnabled
        {
			// The starting value is enabled when amplitude is swept or when the user opts in. The
			// null-forgiving operator has no runtime effect.
			get { return Model.LoopParameter == SourceSweepParameter.Amplitude ||  Model!.UseAmplitudeStartingValue; }
        }

		/// <summary>
		/// This is the property on/off to enable the amplitude measurement cutoff limit.
		/// </summary>
		public bool AmplitudeMeasureCutoffLimitSupported
		{
			// Both interfaces are required on the same device. With no instrument this is false.
			get { return Model.SelectedInstrument?.Device is IMeter && Model.SelectedInstrument?.Device is ISource; }
		}

		/// <summary>
		/// This is the frequency starting value
		/// </summary>
		public bool FrequencyStartingValueEnabled
		{
			get { return Model.LoopParameter == SourceSweepParameter.Frequency || Model!.UseFrequencyStartingValue; }
		}

		/// <summary>
		/// This is the offset starting value
		/// </summary>
		public bool OffsetStartingValueEnabled
		{
			get { return Model.LoopParameter == SourceSweepParameter.Offset || Model!.UseOffsetStartingValue; }
		}

		/// <summary>
		/// This allows the UI to show the inverted source mode units when the instrument 
		/// doesn't support dual source modes.
		/// </summary>
		public string InvertedSourceModeUnits
        {
			// Any unit other than "V" shows as "V", e.g. "A" becomes "V" and "V" becomes "A".
			get { return Model.SourceModeUnits == "V" ? "A" : "V"; }
        }

		/// <summary>
		/// This is the property to determine if ac value mode should be enabled.
		/// </summary>
		public bool EnableAcValueMode
        {
			get
            {
				// AC value mode is only enabled when the shape is not DC and the device is an
				// AC-capable ISource. With no instrument it is always false.
				if(SelectedSourceShape != SourceShape.Dc)
                {
					if(Model.SelectedInstrument?.Device is ISource src)
                    {
						return src.IsAcSupported;
                    }
                }

				return false;
            }
        }
		#endregion

		#region IProfileNodeView
		/// <summary>
		/// This is the driver type to filter by
		/// </summary>
		public Type DeviceFilterType => typeof(ISource);

		/// <summary>
		/// This will be the available source modes.
		/// </summary>
		public List<KeyValuePair<string, Enum>> AvailableSourceModes { get; private set; }

		/// <summary>
		/// This is the available ac value modes to use.
		/// </summary>
		public List<KeyValuePair<string, Enum>> AvailableAcValueModes { get; private set; }

		/// <summary>
		/// This will be the available source shapes.
		/// </summary>
		public List<KeyValuePair<string, Enum>> AvailableSourceShapes { get; private set; }

		/// <summary>
		/// This will be the available loop parameter options.
		/// </summary>
		public List<KeyValuePair<string, Enum>> AvailableLoopParameters { get; private set; }

		/// <summary>
		/// This will be the available loop spacing options.
		/// </summary>
		public List<KeyValuePair<string, Enum>> AvailableLoopSpacing { get; private set; }
		#endregion

		#region Display properties
		/// <summary>
		/// This will return the preferred electrical digits the user has set
		/// </summary>
		public int ElectricalDisplayDigits
        {
			get
            {
				switch(Model!.InstrumentSourceMode)
                {
					case SourceMode.Voltage:
						return userPreferences.PreferredVoltageDigits;
					case SourceMode.Current:
						return userPreferences.PreferredCurrentDigits;
					// Only voltage and current have digit preferences, so any other mode throws.
					// The amplitude and offset step size texts reach this getter through
					// GetFormattedNumericValue.
					default: throw new NotImplementedException();
                }
            }
        }

		/// <summary>
		/// This is the display text of amplitude step size
		/// </summary>
		public string AmplitudeStepSize
		{
			get
			{
				// With no step size the text is empty. A NaN step size formats to an empty number,
				// so only the units show, e.g. "V".
				return Model.AmplitudeStepSizeInSourceModeUnits.HasValue ? GetFormattedNumericValue(Model.AmplitudeStepSizeInSourceModeUnits.Value) + Model.SourceModeUnits : string.Empty;
			}
		}

		/// <summary>
		/// This is the display text of offset step size
		/// </summary>
		public string OffsetStepSize
		{
			get
			{
                if (Model.OffsetStepSizeInSourceModeUnits.HasValue)
                {
                    var valueText = GetFormattedNumericValue(Model.OffsetStepSizeInSourceModeUnits.Value);
                    if (Model.InstrumentSourceMode == SourceMode.Current)
                    {
                        // The units come from the source mode, not from SourceModeUnits.
                        return valueText + "A";
                    }
                    else
                    {
                        return valueText + "V";
                    }
                }

                return string.Empty;
            }
		}

		/// <summary>
		/// This is the display text of frequency step size
		/// </summary>
		public string FrequencyStepSize
		{
			get
			{
				// Up to six decimals with no trailing zeros, e.g. 0.5 gives "0.5 Hz", 1000 gives
				// "1000 Hz" and 12.3456789 gives "12.345679 Hz".
				return string.Format("{0:####0.######} Hz", Model.FrequencyStepSizeInHertz);
			}
		}
		#endregion

		#region Protected methods
        public override void SetModel(Node model)
        {
			base.SetModel(model);

			// When the model is set, we want to subscribe to the property change event
			WeakEventManager<System.ComponentModel.INotifyPropertyChanged, System.ComponentModel.PropertyChangedEventArgs>.AddHandler(Model, nameof(Model.PropertyChanged), Node_PropertyChanged);

			// The option lists are rebuilt for the model's current instrument.
			BuildAvailableSourceShapes();
			BuildAvailableLoopParameters();
			BuildAvailableSourceModes();

            // Revalidate model so that errors request are raised
            Model.ValidateModel();
        }

        protected override void SetNavigationReturnValue(MLInfrastructure.PrismExtensions.NavigationReturnParameter navigationReturn)
        {
            // The caller receives this whole view model as the navigation result.
            navigationReturn.ReturnValue = this;
        }
		#endregion

		#region Private methods
		/// <summary>
		/// This method will update the available source modes.
		/// </summary>
		void BuildAvailableSourceModes()
        {
			try
			{
				// Get the available source modes
				AvailableSourceModes.Clear();

				// If no device, just use both
				if(Model?.SelectedInstrument?.Device == null || false == Model?.SelectedInstrument?.Device is ISource source)
                {
					AvailableSourceModes.Add(new KeyValuePair<string, Enum>(SourceMode.Current.GetDescription(), SourceMode.Current));
					AvailableSourceModes.Add(new KeyValuePair<string, Enum>(SourceMode.Voltage.GetDescription(), SourceMode.Voltage));
					return;
                }

				// If we are a current source, add the current source mode
				if (source.IsCurrentSource)
				{
					AvailableSourceModes.Add(new KeyValuePair<string, Enum>(SourceMode.Current.GetDescription(), SourceMode.Current));
				}

				// If we are a voltage source, add the voltage source mode
				if (source.IsVoltageSource)
				{
					AvailableSourceModes.Add(new KeyValuePair<string, Enum>(SourceMode.Voltage.GetDescription(), SourceMode.Voltage));
				}

				// Find the index of the current mode if it exists
				var index = AvailableSourceModes.Select(pair => (SourceMode)pair.Value).ToList().IndexOf(Model!.InstrumentSourceMode);
				if (index > -1)
				{
					SelectedSourceMode = (SourceMode)AvailableSourceModes[index].Value;
				}
				else
				{
					SelectedSourceMode = (SourceMode)AvailableSourceModes.First().Value;
				}
			}
			finally
			{
				RaisePropertyChanged(nameof(AvailableSourceModes));
			}
		}

		/// <summary>
		/// This will update the available source shapes.
		/// </summary>
		void BuildAvailableSourceShapes()
        {
			try
			{
				AvailableSourceShapes = new List<KeyValuePair<string, Enum>>();

				if (Model?.SelectedInstrument?.Device == null || false == Model?.SelectedInstrument?.Device is ISource source)
                {
					AvailableSourceShapes.Add(new KeyValuePair<string, Enum>("DC", SourceShape.Dc));
					// "AC" and "Sine" both map to SourceShape.Sine.
					AvailableSourceShapes.Add(new KeyValuePair<string, Enum>("AC", SourceShape.Sine));
					AvailableSourceShapes.Add(new KeyValuePair<string, Enum>("Sine", SourceShape.Sine));
					AvailableSourceShapes.Add(new KeyValuePair<string, Enum>(SourceShape.Square.GetDescription(), SourceShape.Square));
					AvailableSourceShapes.Add(new KeyValuePair<string, Enum>(SourceShape.Triangle.GetDescription(), SourceShape.Triangle));
					return;
                }

				AvailableSourceShapes.AddRange(source.AvailableSourceShapes.Select(s => new KeyValuePair<string, Enum>(s.GetDescription(), s)));

				// Set default shape
				if(false == source.AvailableSourceShapes.Contains(SelectedSourceShape))
                {
					SelectedSourceShape = source.AvailableSourceShapes.First();
                }
			}
			finally
			{
				RaisePropertyChanged(nameof(AvailableSourceShapes));
			}
		}

		void BuildAvailableAcValueModes()
        {
			// This is a fixed list that does not depend on the instrument.
			AvailableAcValueModes = new List<KeyValuePair<string, Enum>>()
			{
				new KeyValuePair<string, Enum>("Peak", AcValueMode.Peak),
				new KeyValuePair<string, Enum>("RMS", AcValueMode.Rms),
			};
		}

		/// <summary>
		/// This method will update the available loop parameters.
		/// </summary>
		void BuildAvailableLoopParameters()
        {
			try
			{
				AvailableLoopParameters = new List<KeyValuePair<string, Enum>>();

				if (null == Model?.SelectedInstrument?.Device || false == Model?.SelectedInstrument?.Device is ISource src)
                {
					// SelectedSourceShape reads from Model, so the null check must come first.
					// With no model, all three parameters are offered.
					if (null != Model && SelectedSourceShape == SourceShape.Dc)
					{
						AvailableLoopParameters.Add(new KeyValuePair<string, Enum>(SourceSweepParameter.Amplitude.GetDescription(), SourceSweepParameter.Amplitude));
					}
					else
					{
						AvailableLoopParameters.Add(new KeyValuePair<string, Enum>(SourceSweepParameter.Amplitude.GetDescription(), SourceSweepParameter.Amplitude));
						AvailableLoopParameters.Add(new KeyValuePair<string, Enum>(SourceSweepParameter.Frequency.GetDescription(), SourceSweepParameter.Frequency));
						AvailableLoopParameters.Add(new KeyValuePair<string, Enum>(SourceSweepParameter.Offset.GetDescription(), SourceSweepParameter.Offset));
					}
				}
				else
                {
					// Frequency and offset sweeps need both an AC-capable source and a non-DC
					// shape. Otherwise only amplitude is offered.
					if (src.IsAcSupported && SelectedSourceShape != SourceShape.Dc)
					{
						AvailableLoopParameters.Add(new KeyValuePair<string, Enum>(SourceSweepParameter.Amplitude.GetDescription(), SourceSweepParameter.Amplitude));
						AvailableLoopParameters.Add(new KeyValuePair<string, Enum>(SourceSweepParameter.Frequency.GetDescription(), SourceSweepParameter.Frequency));
						AvailableLoopParameters.Add(new KeyValuePair<string, Enum>(SourceSweepParameter.Offset.GetDescription(), SourceSweepParameter.Offset));
					}
					else
					{
						AvailableLoopParameters.Add(new KeyValuePair<string, Enum>(SourceSweepParameter.Amplitude.GetDescription(), SourceSweepParameter.Amplitude));
					}
				}

			}
			finally
            {
				RaisePropertyChanged(nameof(AvailableLoopParameters));
            }
        }

		void BuildAvailableLoopSpacing()
        {
			try
			{
				// Every value of SourceSweepParameter's spacing enum is offered, with no
				// instrument filtering.
				AvailableLoopSpacing = typeof(SourceSweepSpacing).ToKeyValueList();
			}
			finally
            {
				RaisePropertyChanged(nameof(AvailableLoopSpacing));
            }
        }

		/// <summary>
		/// This method returns the formatted numeric value of the string value.
		/// </summary>
		/// <param name="numericValue">This is the numeric value to display.</param>
		/// <returns>Returns a formatted string of numeric value.</returns>
		string GetFormattedNumericValue(double numericValue)
		{
			if (numericValue.IsNaN())
			{
				return string.Empty;
			}

			// Digits follow the current source mode, so the same value can render differently in
			// voltage and current mode.
			return UnitUserControlHelper.GetTextValueHelperWithNoPrefix(numericValue, ElectricalDisplayDigits, (value) => value);
		}

        void Node_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
			// Raise change events to properties that rely on the model values
			RaisePropertyChanged(nameof(AmplitudeStepSize));
			RaisePropertyChanged(nameof(OffsetStepSize));
			RaisePropertyChanged(nameof(FrequencyStepSize));

			// After an instrument change the handler returns early, so the per-property checks
			// below are skipped for that event. The step size texts above are raised for every
			// model change.
			if(e.PropertyName.Equals(nameof(Model.SelectedInstrument)))
            {
				// Refresh our available source shapes
				BuildAvailableSourceShapes();
				BuildAvailableLoopParameters();
				BuildAvailableSourceModes();

				// Need to raise amplitude starting limit supported
				RaisePropertyChanged(nameof(AmplitudeMeasureCutoffLimitSupported));
				RaisePropertyChanged(nameof(EnableAcValueMode));
				// The cutoff limit needs a device that is both a meter and a source. If the new
				// instrument is not, the option is switched off rather than left on.
				if (Model!.UseAmplitudeMeasureCutoffLimit && AmplitudeMeasureCutoffLimitSupported == false)
				{
					// If this is on and the instrument has changed and it is not
					// supported we will turn it off
					Model.UseAmplitudeMeasureCutoffLimit = false;
				}

				return;
            }

			// Changing the swept parameter flips which fixed-value and starting-value fields are
			// enabled.
			if(e.PropertyName == nameof(Model.LoopParameter) || e.PropertyName == nameof(Model.InstrumentSourceMode))
            {
				RaisePropertyChanged(nameof(AmplitudeSelectionEnabled));
				RaisePropertyChanged(nameof(FrequencySelectionEnabled));
				RaisePropertyChanged(nameof(OffsetSelectionEnabled));
				RaisePropertyChanged(nameof(AmplitudeStartingValueEnabled));
				RaisePropertyChanged(nameof(FrequencyStartingValueEnabled));
				RaisePropertyChanged(nameof(OffsetStartingValueEnabled));
			}

			if(e.PropertyName == nameof(Model.UseAmplitudeStartingValue))
            {
				RaisePropertyChanged(nameof(AmplitudeStartingValueEnabled));
            }

			if(e.PropertyName == nameof(Model.UseFrequencyStartingValue))
            {
				RaisePropertyChanged(nameof(FrequencyStartingValueEnabled));
			}

			if(e.PropertyName == nameof(Model.UseOffsetStartingValue))
            {
				RaisePropertyChanged(nameof(OffsetStartingValueEnabled));
            }

			if(e.PropertyName == nameof(Model.LoopName))
            {
				RaisePropertyChanged(nameof(LoopNameEmpty));
            }

			if(e.PropertyName == nameof(Model.SourceModeUnits))
            {
				RaisePropertyChanged(nameof(InvertedSourceModeUnits));
            }
		}

		/// <summary>
		/// This method will fire when the user preferences model has changed
		/// </summary>
		/// <param name="sender">This is the sender of the event.</param>
		/// <param name="e">This is the property changed event arguments.</param>
		void UserPreferences_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
			// If display units for voltage or current has changed, re-render the ui
			if (e.PropertyName.Equals(nameof(IUserPreferences.PreferredVoltageDigits)) || e.PropertyName.Equals(nameof(IUserPreferences.PreferredCurrentDigits)))
			{
				// The frequency step text is not refreshed, because it does not use the digit
				// preferences.
				RaisePropertyChanged(nameof(ElectricalDisplayDigits));
				RaisePropertyChanged(nameof(AmplitudeStepSize));
				RaisePropertyChanged(nameof(OffsetStepSize));
			}
		}
		#endregion
	}
}
