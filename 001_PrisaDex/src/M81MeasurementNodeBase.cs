/*
 * Abstract base for sequence measurement nodes that target one instrument. It stores the chosen
 * device as the single entry of the inherited device metadata and keeps a serialized settle
 * timeout; each property write re-validates and then raises a change notification. Equality adds
 * the timeout to the base check, while copying carries both the timeout and the selected
 * instrument.
 */
using System.Linq;
using System.Runtime.Serialization;
using System.Windows.Media;
using MCSPlatformCommon.Models;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Models;
using PrisaDex.MCSPlatform.Models;

namespace PrisaDex;

[DataContract(Namespace = "")]
public abstract class M81MeasurementNodeBase : NodeWithResults
{
    private double settleTimeout;

    protected M81MeasurementNodeBase()
    {
        IsBranchNode = false;
        Icon = (ImageSource)ImageResourceLoader.LoadBitmapFromAssembly("MCSPlatform.Sequence", "MeasurementNode.png");
    }

    [DataMember]
    public double SettleTimeout
    {
        get => settleTimeout;
        set
        {
            settleTimeout = value;
            ValidateModel();
            RaisePropertyChanged(nameof(SettleTimeout));
        }
    }

    public virtual DeviceInfo SelectedInstrument
    {
        // Only the first metadata entry counts; the result is null when the list is empty.
        get => DeviceMetadata.FirstOrDefault();
        set
        {
            // Clearing first keeps at most one device, and assigning null leaves the list empty.
            DeviceMetadata.Clear();
            if (value != null)
                DeviceMetadata.Add(value);

            ValidateModel();
            RaisePropertyChanged(nameof(SelectedInstrument));
        }
    }

    /// <summary>
    /// Falls back to "M81" when no instrument is selected or the selected one has no name.
    /// </summary>
    protected string InstrumentName => SelectedInstrument?.Name ?? "M81";

    public override bool Equals(Node model)
    {
        if (!base.Equals(model))
            return false;

        // The direct cast throws InvalidCastException if a node of another type passes the base
        // check.
        var m81MeasurementNodeModel = (M81MeasurementNodeBase)model;
        return MathHelper.AreEqual(SettleTimeout, m81MeasurementNodeModel.SettleTimeout);
    }
    protected override void CopyHelper(Node copy)
    {
        base.CopyHelper(copy);

        var copyM81MeasurementNode = (M81MeasurementNodeBase)copy;
        copyM81MeasurementNode.SelectedInstrument = SelectedInstrument;
        copyM81MeasurementNode.SettleTimeout = SettleTimeout;
    }
}
