/*
 * Exposes M81SourceModuleSettings for sweep editing. Most setters write through to the model,
 * validate it and raise their own change. Option lists for source modes, voltage and current
 * ranges, sweep modes and spacings are built in the constructor. Source modes and voltage ranges
 * depend on the type of the selected sweep device, so they are rebuilt when it changes. In the
 * range selections, NaN stands for auto range. A weak model handler rebuilds source modes and
 * reformats the step-size text as model properties change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Collections.ObjectModel;
using PrisaDex.MeasurementSteps.Enums;
using PrisaDex.MeasurementSteps.Models;
using PrisaDex.Measures;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.ViewModels;
using PrisaDex.Sources;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Models;
using SciChart.Core.Extensions;

#nullable enable

namespace PrisaDex.MeasurementSteps.ViewModels;

public class M81SourceModuleSettingsViewModel : ModelBaseViewModel<M81SourceModuleSettings>
{
    #region ElectricalDisplayDigits

    private int electricalDisplayDigits;
    /// <summary>
    /// The digit count handed to the numeric formatter for the step-size text.
    /// </summary>
    public int ElectricalDisplayDigits
    {
        get => 3;
        set => SetProperty(ref electricalDisplayDigits, value);
    }

    #endregion

    #region Sweep Tab Properties

    public DeviceInfo? SelectedSweepDevice 
    {
        get => Model.SelectedSweepDevice;
        // Writes the device, then rebuilds sweep modes and voltage ranges for it. Source modes are
        // rebuilt through Model_PropertyChanged when the model reports SelectedSweepDevice.
        set 
        { 
            Model.SelectedSweepDevice = value;
            BuildAvailableSweepModes();
            BuildAvailableVoltageRanges();
            RaisePropertyChanged();
        }
    }
    /// <summary>
    /// The device picker filters on this interface. SweepDevice casts to the same interface.
    /// </summary>
    public Type SweepDeviceFilterType => typeof(IM81Source);

    public List<KeyValuePair<string, Enum>>? AvailableSweepSourceModes { get; private set; }
    public ObservableCollection<KeyValuePair<string, double>>? AvailableVoltageRanges { get; private set; }
    public ObservableCollection<KeyValuePair<string, double>>? AvailableFixedIntervalVoltageRanges { get; private set; }
    public List<KeyValuePair<string, double>>? AvailableCurrentRanges { get; private set; }
    public List<KeyValuePair<string, double>>? AvailableFixedIntervalCurrentRanges { get; private set; }
    public List<KeyValuePair<string, Enum>>? AvailableSweepModes { get; private set; }
    public List<KeyValuePair<string, Enum>>? AvailableSweepSpacings { get; private set; }

    public SweepMode SelectedSweepMode 
    {
        get => Model.SweepMode;
        set 
        { 
            Model.SweepMode = value;
            Model.ValidateModel();
            RaisePropertyChanged();
        }
    }

    public double SelectedCurrentRange 
    {
        // NaN means auto range, matching the "Auto range" entry in AvailableCurrentRanges.
        get => Model.CurrentAutoRangeEnabled ? double.NaN : Model.CurrentRange;
        set
        {
            // Setting NaN while auto is off only turns auto on and leaves CurrentRange as it was.
            // Setting 0.01 turns auto off and stores 0.01. Setting NaN while auto is already on
            // changes nothing, so there is no validation and no notice.
            bool changed = false;
            bool enableCurrentAutoRange = double.IsNaN(value);
            if (enableCurrentAutoRange != Model.CurrentAutoRangeEnabled)
            {
                Model.CurrentAutoRangeEnabled = enableCurrentAutoRange;
                changed = true;
            }
            if (!enableCurrentAutoRange)
            {
                Model.CurrentRange = value;
                changed = true;
            }
            if (changed)
            {
                Model.ValidateModel();
                RaisePropertyChanged();
            }
        }
    }

    public double SelectedFixedIntervalCurrentRange 
    {
        get => Model.FixedIntervalCurrentRange; 
        set 
        {
            Model.FixedIntervalCurrentRange = value;
            Model.ValidateModel();
            RaisePropertyChanged();
        } 
    }

    public double SelectedVoltageRange
    {
        // Uses the same NaN-for-auto encoding as SelectedCurrentRange, with the voltage flag and
        // range.
        get => Model.VoltageAutoRangeEnabled ? double.NaN : Model.VoltageRange;
        set
        {
            bool changed = false;
            bool enableVoltageAutoRange = double.IsNaN(value);
            if (enableVoltageAutoRange != Model.VoltageAutoRangeEnabled)
            {
                Model.VoltageAutoRangeEnabled = enableVoltageAutoRange;
                changed = true;
            }
            if (!enableVoltageAutoRange)
            {
                Model.VoltageRange = value;
                changed = true;
            }
            if (changed)
            {
                Model.ValidateModel();
                RaisePropertyChanged();
            }
        }
    }

    public double SelectedFixedIntervalVoltageRange 
    {
        get => Model.FixedIntervalVoltageRange; 
        set
        {
            Model.FixedIntervalVoltageRange = value;
            Model.ValidateModel();
            RaisePropertyChanged();
        } 
    }

    public SourceMode SelectedSourceMode 
    {
        get => Model.SourceMode;
        set 
        { 
            Model.SourceMode = value;
            Model.ValidateModel();
            RaisePropertyChanged();
        }
    }

    public SourceSweepSpacing SelectedSweepSpacing
    {
        get => Model.SweepSpacing;
        set 
        { 
            Model.SweepSpacing = value;
            Model.ValidateModel();
            RaisePropertyChanged();
        }
    }

    public double SweepInitialDelayInSeconds 
    {
        get => Model.SweepInitialDelayInSeconds;
        set 
        { 
            Model.SweepInitialDelayInSeconds = value;
            Model.ValidateModel();
            RaisePropertyChanged();
        }
    }

    public double SweepUserBlankingDelayInSeconds 
    {
        get => Model.SweepUserBlankingDelayInSeconds;
        set 
        { 
            Model.SweepUserBlankingDelayInSeconds = value;
            Model.ValidateModel();
            RaisePropertyChanged();
        }
    }

    private string? sweepStepSize;
    /// <summary>
    /// Display text built by SetFormattedSweepStepSize, not the model's numeric step size.
    /// </summary>
    public string? SweepStepSize
    {
        get => sweepStepSize;
        set => SetProperty(ref sweepStepSize, value);
    }

    #endregion

    public M81SourceModuleSettingsViewModel(M81SourceModuleSettings model)
    {
        // Model is assigned before the builders run, because every builder reads it.
        Model = model;
        Utilities.AddWeakPropertyChangedHandler(Model, Model_PropertyChanged);
        BuildAvailableSweepModes();
        BuildAvailableSweepSpacings();
        BuildAvailableSweepSourceModes();
        BuildAvailableVoltageRanges();
        BuildAvailableCurrentRanges();
        SetFormattedSweepStepSize();
    }

    #region Sweep Tab Methods

    /// <summary>
    /// Null when no device is selected or the device does not implement IM81Source.
    /// </summary>
    private IM81Source? SweepDevice => Model?.SelectedSweepDevice?.Device as IM81Source;

    private void BuildAvailableSweepSourceModes() 
    {
        AvailableSweepSourceModes = new List<KeyValuePair<string, Enum>>();
        var currentSource = new KeyValuePair<string, Enum>("Current", SourceMode.Current);
        var voltageSource = new KeyValuePair<string, Enum>("Voltage", SourceMode.Voltage);
        
        // With no device, both modes are offered and the method returns early, leaving SourceMode
        // untouched.
        if(SweepDevice == null)
        {
            AvailableSweepSourceModes.Add(currentSource);
            AvailableSweepSourceModes.Add(voltageSource);
            RaisePropertyChanged(nameof(AvailableSweepSourceModes));
            return;
        }
        else
        {
            if(SweepDevice.IsCurrentSource)
            {
                AvailableSweepSourceModes.Add(new KeyValuePair<string, Enum>("Current", SourceMode.Current));
            }

            if(SweepDevice.IsVoltageSource)
            {
                AvailableSweepSourceModes.Add(new KeyValuePair<string, Enum>("Voltage", SourceMode.Voltage));
            }
        }

        RaisePropertyChanged(nameof(AvailableSweepSourceModes));

        // IndexOf compares pairs by value, so the pairs added above match currentSource and
        // voltageSource. If the model is in Voltage mode but the device is only a current source,
        // the lookup returns -1 and the first entry, Current, is selected.
        var unitType = Model.SourceMode == SourceMode.Current ? currentSource : voltageSource;
        var selectedSourceModeIndex = AvailableSweepSourceModes.IndexOf(unitType);
        SelectedSourceMode = selectedSourceModeIndex > -1 ? (SourceMode)AvailableSweepSourceModes[selectedSourceModeIndex].Value : (SourceMode)AvailableSweepSourceModes.First().Value;
    }

    private void BuildAvailableVoltageRanges()
    {
        // Reads the device through SelectedSweepDevice. Any other driver type, or no device,
        // leaves both lists as they were, which is null on the first build.
        var currentDevice = SelectedSweepDevice?.Device;

        if(currentDevice is M81CurrentMeasureDriver or M81BncAdapterVoltageSourceDriver)
        {
            AvailableVoltageRanges = new ObservableCollection<KeyValuePair<string, double>>()
            {
                new("10 V", 10)
            };
            AvailableFixedIntervalVoltageRanges = new ObservableCollection<KeyValuePair<string, double>>()
            {
                new("10 V", 10)
            };
            // These devices offer only 10 V. Setting the range to 10 also switches voltage auto
            // range off through the setter.
            SelectedVoltageRange = 10;
            SelectedFixedIntervalVoltageRange = 10;
        }
        else if(currentDevice is M81BcsBalancedCurrentSourceDriver or M81SourceMeasureUnitDriver or M81VoltageSourceDriver)
        {
            // For these devices the current selections are kept. Only the fixed-interval list
            // leaves out auto range.
            AvailableVoltageRanges = new ObservableCollection<KeyValuePair<string, double>>()
            {
                new("Auto range", double.NaN),
                new("10 V", 10),
                new("1 V", 1),
                new("100 mV", 0.1),
                new("10 mV", 0.01)
            };
            AvailableFixedIntervalVoltageRanges = new ObservableCollection<KeyValuePair<string, double>>()
            {
                new("10 V", 10),
                new("1 V", 1),
                new("100 mV", 0.1),
                new("10 mV", 0.01)
            };
        }

        RaisePropertyChanged(nameof(AvailableVoltageRanges));
        RaisePropertyChanged(nameof(AvailableFixedIntervalVoltageRanges));
    }

    private void BuildAvailableCurrentRanges()
    {
        // The same current ranges apply to every device and are built only in the constructor.
        // Each label's value is in amperes, so "100 µA" is 0.0001.
        AvailableCurrentRanges = new List<KeyValuePair<string, double>>()
        {
            new("Auto range", double.NaN),
            new("100 mA", 0.1),
            new("10 mA", 0.01),
            new("1 mA", 0.001),
            new("100 µA", 0.0001),
            new("10 µA", 0.00001),
            new("1 µA", 0.000001),
            new("100 nA", 0.0000001),
            new("10 nA", 0.00000001)
        };

        AvailableFixedIntervalCurrentRanges = new List<KeyValuePair<string, double>>()
        {
            new("100 mA", 0.1),
            new("10 mA", 0.01),
            new("1 mA", 0.001),
            new("100 µA", 0.0001),
            new("10 µA", 0.00001),
            new("1 µA", 0.000001),
            new("100 nA", 0.0000001),
            new("10 nA", 0.00000001)
        };
    }

    private void BuildAvailableSweepModes()
    {
        AvailableSweepModes = typeof(SweepMode).ToKeyValueList();
    }

    private void BuildAvailableSweepSpacings()
    {
        AvailableSweepSpacings = typeof(SourceSweepSpacing).ToKeyValueList();
    }

    private void SetFormattedSweepStepSize()
    {
        // NaN shows as "N/A". Otherwise the unit follows SelectedSourceMode, so 0.5 in Voltage
        // mode gets " V" appended to the formatted number. Any other mode throws
        // ArgumentOutOfRangeException.
        if(Model.SweepStepSize.IsNaN())
        {
            SweepStepSize = "N/A";
        }
        else
        {
            var formattedValue = GetFormattedNumericValue(Model.SweepStepSize);
            SweepStepSize = SelectedSourceMode switch 
            {
                SourceMode.Voltage =>  $"{formattedValue} V",
                SourceMode.Current => $"{formattedValue} A",
                _ => throw new ArgumentOutOfRangeException()
            };
        }
    }

    private string GetFormattedNumericValue(double numericValue)
    {
        if (numericValue.IsNaN())
        {
            // A NaN input returns an empty string rather than being formatted.
            return string.Empty;
        }

        return UnitUserControlHelper.GetTextValueHelper(numericValue, ElectricalDisplayDigits, value => value);
    }

    #endregion

    private void Model_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A change of source mode or step size reformats the text. A change of device rebuilds the
        // offered source modes, which may also change SourceMode.
        if(e.PropertyName!.Equals(nameof(Model.SelectedSweepDevice)))
        {
            BuildAvailableSweepSourceModes();
        }

        if(e.PropertyName!.Equals(nameof(Model.SweepStepSize)))
        {
            SetFormattedSweepStepSize();
        }

        if(e.PropertyName!.Equals(nameof(Model.SourceMode)))
        {
            SetFormattedSweepStepSize();
        }
    }
}
