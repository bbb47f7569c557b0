/*
 * Backs the editor for a node that sets an electrical source's mode, waveform shape, AC value mode
 * and output state, reading and writing each selection straight through to the bound
 * GoToElectricalSourceValueNode. The option lists start as unfiltered defaults in the constructor.
 * They are rebuilt when SetModel attaches a node or the node reports a new SelectedInstrument,
 * narrowing them to what the selected ISource device supports and pulling stored selections back
 * into range. Enable flags and display digits are computed on read, so setters and rebuild methods
 * raise their change notifications explicitly. Changes to the preferred voltage or current digits
 * are forwarded as ElectricalDisplayDigits notifications.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using PrisaDex.Models;
using MCSPlatformCommon.Interfaces;
using MCSPlatformCommon.Drivers;
using PrisaDex.MCSPlatform.Interfaces;
using PrisaDex.MLInfrastructure.PrismExtensions;
using PrisaDex.MCSPlatform.Sequence.ViewModels;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MLInfrastructure;

namespace PrisaDex.ViewModels
{
    public sealed class GoToElectricalSourceValueNodeViewModel :
        ProfileNodeViewModelBase<GoToElectricalSourceValueNode>,
        ICreateRegionManagerScope
    {
        private const string NodeHelpContext = "topic3.html";

        private readonly IUserPreferences userPreferences;

        public GoToElectricalSourceValueNodeViewModel(
            IHelpService helpService,
            IUserPreferences userPreferences)
            : base(helpService)
        {
            this.userPreferences = userPreferences;
            // A weak subscription, so the preferences object does not keep this view model alive
            // through its PropertyChanged event.
            WeakEventManager<INotifyPropertyChanged, PropertyChangedEventArgs>.AddHandler(this.userPreferences, "PropertyChanged", UserPreferences_PropertyChanged);

            AvailableSourceShapes = new List<KeyValuePair<string, Enum>>();
            AvailableAcValueModes = new List<KeyValuePair<string, Enum>>();
            AvailableSourceModes = new List<KeyValuePair<string, Enum>>();

            // Node is still null here, so Device is null and each list is filled with its
            // device-independent defaults; SetModel rebuilds them once a node is attached.
            BuildAvailableSourceModes();
            BuildAvailableSourceShapes();
            BuildAvailableAcValueModes();

            // Entry positions matter: SelectedOutputStateIndex maps indexes 0, 1 and 2 onto these
            // three entries.
            SourceStates = new List<string>() { "Do not change", "On", "Off" };
        }

        public GoToElectricalSourceValueNode Node { get; private set; }

        public override string HelpTarget
        {
            get { return "ElectricalMeasurementsModule"; }
        }

        public override string HelpContext
        {
            get { return NodeHelpContext; }
        }

        public Type InstrumentTypeToFilterOn => typeof(ISource);

        public Type DeviceFilterType => typeof(ISource);

        public bool CreateRegionManagerScope => true;

        public List<KeyValuePair<string, Enum>> AvailableSourceModes { get; private set; }

        public List<KeyValuePair<string, Enum>> AvailableSourceShapes { get; private set; }

        public List<KeyValuePair<string, Enum>> AvailableAcValueModes { get; private set; }

        public IReadOnlyList<string> SourceStates { get; }

        public int ElectricalDisplayDigits
        {
            // Anything other than Voltage, including Current and no mode (null), uses the current
            // digit count.
            get { return SelectedSourceMode == SourceMode.Voltage ? userPreferences.PreferredVoltageDigits : userPreferences.PreferredCurrentDigits; }
        }

        public int SelectedOutputStateIndex
        {
            get
            {
                // Maps the three-state OutputState onto SourceStates: null gives 0 (Do not
                // change), true gives 1 (On), false gives 2 (Off).
                switch (Node.OutputState)
                {
                    case true:
                        return 1;

                    case false:
                        return 2;

                    default:
                        return 0;
                }
            }
            set
            {
                // Any index other than 1 or 2, such as -1 for a cleared selection, stores null,
                // meaning the output state is left unchanged.
                switch (value)
                {
                    case 1:
                        Node.OutputState = true;
                        break;

                    case 2:
                        Node.OutputState = false;
                        break;

                    default:
                        Node.OutputState = null;
                        break;
                }
            }
        }

        public SourceMode? SelectedSourceMode
        {
            get { return Node.InstrumentSourceMode; }
            set
            {
                Node.InstrumentSourceMode = value;
                RaisePropertyChanged(nameof(SelectedSourceMode));
                // ElectricalDisplayDigits depends on the mode, so bound views must re-read it too.
                RaisePropertyChanged(nameof(ElectricalDisplayDigits));
            }
        }

        public SourceShape? SelectedSourceShape
        {
            get { return Node.InstrumentSourceShape; }
            set
            {
                Node.InstrumentSourceShape = value;
                // Both AC enable flags are derived from the shape, and bindings recompute them
                // only on these notifications.
                RaisePropertyChanged(nameof(EnableAcControls));
                RaisePropertyChanged(nameof(EnableAcValueMode));
                RaisePropertyChanged(nameof(SelectedSourceShape));
            }
        }

        public AcValueMode? SelectedAcValueMode
        {
            get { return Node.InstrumentAcValueMode; }
            set
            {
                Node.InstrumentAcValueMode = value;
                RaisePropertyChanged(nameof(SelectedAcValueMode));
            }
        }

        public bool EnableAcControls
        {
            // A null shape (Do not change) still enables the AC controls; only Dc disables them.
            get { return SelectedSourceShape != SourceShape.Dc; }
        }

        public bool EnableAcValueMode
        {
            // Unlike EnableAcControls, a null shape also disables this, so the AC value mode needs
            // a concrete non-Dc shape.
            get { return SelectedSourceShape != SourceShape.Dc && SelectedSourceShape != null; }
        }

        public bool EnableShape
        {
            get { return Device == null || Device.IsAcSupported; } 
        }

        public bool EnableModeControl
        {
            // && binds tighter than ||: enabled with no device, or with a device that is both a
            // current and a voltage source; a single-mode device leaves nothing to choose.
            get { return Device == null || Device.IsCurrentSource && Device.IsVoltageSource; }
        }

        private ISource Device
        {
            // Null when no node is set, no instrument is selected, or the instrument's device does
            // not implement ISource; each Build method treats null as the unfiltered case.
            get { return Node?.SelectedInstrument?.Device as ISource; }
        }

        public override void SetModel(Node node)
        {
            base.SetModel(node);
            // The cast throws InvalidCastException if the node is of another type.
            Node = (GoToElectricalSourceValueNode)node;
            // Subscribes to the base Model's PropertyChanged so that a change of
            // SelectedInstrument rebuilds the option lists.
            WeakEventManager<INotifyPropertyChanged, PropertyChangedEventArgs>.AddHandler(Model, "PropertyChanged", Node_PropertyChanged);
            // The option lists are rebuilt for the node's current instrument.
            BuildAvailableSourceShapes();
            BuildAvailableSourceModes();
            BuildAvailableAcValueModes();
            // Validation runs after the rebuilds, which may have rewritten the node's mode and
            // shape.
            Node.ValidateModel();
        }

        protected override void SetNavigationReturnValue(NavigationReturnParameter navigationReturn)
        {
            navigationReturn.ReturnValue = this;
        }

        /// <summary>
        /// Only a device offering both modes, or no device, gets a leading null Do not change
        /// entry. With a device, the stored mode is kept when it appears in the new list; otherwise
        /// the first entry is chosen. Example: a voltage-only device gives [Voltage], a stored
        /// Current or null is not found (index -1), so Voltage is written back to the node.
        /// </summary>
        private void BuildAvailableSourceModes()
        {
            AvailableSourceModes.Clear();
            var device = Device;
            
            if (EnableModeControl)
                AvailableSourceModes.Add(new KeyValuePair<string, Enum>("Do not change", null));

            if (device == null)
            {
                // With no device both modes are offered and the stored mode is left untouched.
                AvailableSourceModes.Add(new KeyValuePair<string, Enum>(SourceMode.Current.GetDescription(), SourceMode.Current));
                AvailableSourceModes.Add(new KeyValuePair<string, Enum>(SourceMode.Voltage.GetDescription(), SourceMode.Voltage));
                RaisePropertyChanged(nameof(AvailableSourceModes));
                RaisePropertyChanged(nameof(EnableModeControl));
                return;
            }

            if (device.IsCurrentSource)
                AvailableSourceModes.Add(new KeyValuePair<string, Enum>(SourceMode.Current.GetDescription(), SourceMode.Current));
            if (device.IsVoltageSource)
                AvailableSourceModes.Add(new KeyValuePair<string, Enum>(SourceMode.Voltage.GetDescription(), SourceMode.Voltage));

            RaisePropertyChanged(nameof(AvailableSourceModes));
            RaisePropertyChanged(nameof(EnableModeControl));

            // Unboxing each Enum value to SourceMode? lets the null Do not change entry match a
            // null stored mode, so with a two-mode device a stored null stays at index 0.
            var index = AvailableSourceModes.Select(pair => (SourceMode?)pair.Value).ToList().IndexOf(Node.InstrumentSourceMode);

            if (index > -1)
                SelectedSourceMode = (SourceMode?)AvailableSourceModes[index].Value;
            else
                SelectedSourceMode = (SourceMode?)AvailableSourceModes.First().Value;
        }

        /// <summary>
        /// Shapes come from the device's own AvailableSourceShapes, with a null Do not change entry
        /// only when the device supports AC.
        /// </summary>
        private void BuildAvailableSourceShapes()
        {
            AvailableSourceShapes.Clear();
            var device = Device;

            if (device == null)
            {
                AvailableSourceShapes.Add(new KeyValuePair<string, Enum>("Do not change", null));
                // GetValues yields one element per enum name, so Distinct drops names that share a
                // value.
                AvailableSourceShapes.AddRange(((SourceShape[])Enum.GetValues(typeof(SourceShape))).Distinct().Select(
                    s => new KeyValuePair<string, Enum>(s.GetDescription(), s)));

                RaisePropertiesChanged();
                return;
            }

            if (device.IsAcSupported)
                AvailableSourceShapes.Add(new KeyValuePair<string, Enum>("Do not change", null));

            AvailableSourceShapes.AddRange(device.AvailableSourceShapes.Select(s => new KeyValuePair<string, Enum>(s.GetDescription(),s)));

            if (SelectedSourceShape.HasValue)
            {
                // A stored shape the new device cannot produce falls back to Dc.
                if (!device.AvailableSourceShapes.Contains(SelectedSourceShape.Value))
                    SelectedSourceShape = SourceShape.Dc;
            }

            // A null shape is kept only when the list offers Do not change; a device without AC
            // support has no null entry, so the first shape it reports is selected instead, and
            // First throws if it reports none.
            if (!SelectedSourceShape.HasValue)
            {
                if (AvailableSourceShapes.All(pair => pair.Value != null))
                    SelectedSourceShape = device.AvailableSourceShapes.First();
            }

            RaisePropertiesChanged();

            // Shared by both exits so the list, the selection and each shape-derived flag refresh
            // together.
            void RaisePropertiesChanged()
            {
                RaisePropertyChanged(nameof(AvailableSourceShapes));
                RaisePropertyChanged(nameof(SelectedSourceShape));
                RaisePropertyChanged(nameof(EnableAcControls));
                RaisePropertyChanged(nameof(EnableShape));
            }
        }

        /// <summary>
        /// A device without AC support gets an empty list; no device or an AC-capable device gets
        /// Do not change, Peak and RMS. The stored AC value mode is not adjusted here.
        /// </summary>
        private void BuildAvailableAcValueModes()
        {
            AvailableAcValueModes.Clear();
            var device = Device;

            if (device != null && !device.IsAcSupported)
                return;

            AvailableAcValueModes.Add(new KeyValuePair<string, Enum>("Do not change", null));
            AvailableAcValueModes.Add(new KeyValuePair<string, Enum>("Peak", AcValueMode.Peak));
            AvailableAcValueModes.Add(new KeyValuePair<string, Enum>("RMS", AcValueMode.Rms));
        }

        private void Node_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Matched by literal name; the rebuilds run in the same order as in SetModel.
            if (e.PropertyName.Equals("SelectedInstrument"))
            {
                BuildAvailableSourceShapes();
                BuildAvailableSourceModes();
                BuildAvailableAcValueModes();
            }
        }
        private void UserPreferences_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals(nameof(IUserPreferences.PreferredVoltageDigits)) ||
                e.PropertyName.Equals(nameof(IUserPreferences.PreferredCurrentDigits)))
            {
                // Tell the Goto Electrical source node to display to the new precision for voltage or current
                RaisePropertyChanged(nameof(ElectricalDisplayDigits));
            }
        }
    }
}
