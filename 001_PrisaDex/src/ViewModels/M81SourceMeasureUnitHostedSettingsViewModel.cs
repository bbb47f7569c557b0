/*
 * Extends the hosted settings view model with measure-channel properties by casting Model to
 * M81SourceMeasureUnitHostedSettings, and the casts throw if Model has another type. The measure
 * channel is shown only when its enable flag is set and channel selection is enabled.
 * UpdateAppearance adds notifications for these properties.
 */
using Prism.Events;

namespace PrisaDex.ViewModels;

public class M81SourceMeasureUnitHostedSettingsViewModel : M81HostedSettingsViewModel
{
    public M81SourceMeasureUnitHostedSettingsViewModel(IEventAggregator eventAggregator)
        : base(eventAggregator)
    {
    }

    public string SelectedMeasureChannelName
    {
        get { return ((M81SourceMeasureUnitHostedSettings) this.Model).SelectedMeasureChannelName; }
    }

    public bool IsMeasureChannelEnabled
    {
        get { return ((M81SourceMeasureUnitHostedSettings) this.Model).MeasureChannelEnabled; }
        set
        {
            ((M81SourceMeasureUnitHostedSettings) this.Model).MeasureChannelEnabled = value;
            this.RaisePropertyChanged("IsMeasureChannelEnabled");
            // Raised here as well because ShowMeasureChannel depends on this flag.
            this.RaisePropertyChanged(nameof(this.ShowMeasureChannel));
        }
    }

    public bool ShowMeasureChannel
    {
        get { return this.IsMeasureChannelEnabled && this.IsSelectedChannelEnabled; }
    }

    /// <summary>
    /// Runs the base notifications first, then the measure-channel ones, since ShowMeasureChannel
    /// reads IsSelectedChannelEnabled.
    /// </summary>
    protected override void UpdateAppearance()
    {
        base.UpdateAppearance();
        this.RaisePropertyChanged("SelectedMeasureChannelName");
        this.RaisePropertyChanged(nameof(this.ShowMeasureChannel));
    }
}
