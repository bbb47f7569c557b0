/*
 * Backs the editor for an M81 synchronous measurement step. It reuses the shared fetch-measurement
 * base and adds the synchronous mnemonic dictionaries, a fixed help page, and the choice between
 * multiple fetch and multiple read. The query-type choices are built once in the constructor, and
 * SettleTimeout writes straight through to the node.
 */
using PrisaDex.MeasurementSteps.Enums;
using PrisaDex.MeasurementSteps.Validators;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.PrismExtensions;
using PrisaDex.MCSPlatform.Interfaces;
using System.Collections.Generic;

namespace PrisaDex.MeasurementSteps.ViewModels
{
    public class M81SynchronousMeasurementNodeViewModel : M81FetchMeasurementNodeViewModelBase<M81SynchronousMeasurementNode>, ICreateRegionManagerScope
    {
        private const string HelpContextString = "M81SyncMeasurementStep.html";

        #region Boilerplate

        public M81SynchronousMeasurementNodeViewModel(IHelpService helpService)
            : base(helpService)
        {
            PopulateQueryTypeChoices();
        }

        /// <summary>
        /// A dictionary of query types and descriptions
        /// </summary>
        public Dictionary<MeasurementType, string> QueryTypeChoices { get; private set; }

        public override string HelpContext => HelpContextString;

        /// <summary>
        /// Passes the value straight through to the node. Unlike the stream step's
        /// coordinated-timing setters, it raises no validation or change notification here.
        /// </summary>
        public double SettleTimeout
        {
            get => Node.SettleTimeout;
            set => Node.SettleTimeout = value;
        }

        public override IReadOnlyDictionary<string, string> AvailableSourceMnemonics => M81DataItems.SyncFriendlySourceNameDictionary;

        public override IReadOnlyDictionary<string, string> AvailableMeasureMnemonics => M81DataItems.SyncFriendlyMeasureNameDictionary;

        public string FetchReadTooltip => "\"Multiple fetch\" returns the most recent measurement.  \"Multiple read\" returns the measurement after waiting for the specified averaging time (number of NPLCs).";

        #endregion

        /// <summary>
        /// Only two of the measurement types are offered. Each is keyed by its enum value and
        /// labelled with that value's description text.
        /// </summary>
        private void PopulateQueryTypeChoices()
        {
            QueryTypeChoices = new Dictionary<MeasurementType, string>()
                               {
                                   [MeasurementType.MultipleFetch] = MeasurementType.MultipleFetch.GetDescription(),
                                   [MeasurementType.MultipleRead] = MeasurementType.MultipleRead.GetDescription()
                               };
        }
    }
}
