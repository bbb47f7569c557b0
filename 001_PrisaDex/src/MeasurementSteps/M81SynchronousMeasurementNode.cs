/*
 * Generates script for one M81 step that fetches or reads several stream items from one instrument
 * in a single call and adds them as one results row. BuildScript finds or declares a global
 * results variable and emits an initialization subroutine, called once from the start of main,
 * that declares the results and their columns. It then emits a per-iteration subroutine that sets
 * settle timeouts, clears and re-adds the stream items, waits while the measure modules settle,
 * and calls MultipleFetch or MultipleRead. Stream items come from FetchItems with a non-null
 * Mnemonic, and duplicate column names are numbered. FetchItems channels starting with "M" select
 * hosted measure modules from the active system configuration; those modules drive the settle
 * handling and are added to the device metadata.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.Serialization;
using FluentValidation.Results;
using PrisaDex.MCSPlatform.Interfaces;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.Extensions;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using PrisaDex.MeasurementSteps.Enums;
using PrisaDex.MeasurementSteps.Models;
using PrisaDex.MLInfrastructure;
using PrisaDex.Sources;
using MCSPlatformCommon.Models;
using Newtonsoft.Json;
using Prism.Ioc;

namespace PrisaDex.MeasurementSteps
{
    /// <summary>
    /// Serialized through a data contract; of the members declared here, only MeasurementType is a
    /// DataMember, and loading does not run the constructor.
    /// </summary>
    [DataContract(Namespace = "")]
    public sealed class M81SynchronousMeasurementNode : M81FetchMeasurementNodeBase
    {
        /// <summary>
        /// Used as the node's default Name, which the constructor sets.
        /// </summary>
        public const string TitleText = "M81 Synchronous Measurement";
        private PrisaDex.MeasurementSteps.Validators.M81SynchronousMeasurementNodeValidator validator;
        /// <summary>
        /// Resolved from the Prism container on the first GetHostedMeasureModules call that has a
        /// selected instrument, then reused.
        /// </summary>
        private ISystemConfigurationDataService systemConfigDataService;
        private MeasurementType queryType;

        /// <summary>
        /// Sets the defaults that IsDefault checks, so any change here must match the check in
        /// IsDefault.
        /// </summary>
        public M81SynchronousMeasurementNode()
        {
            validator = new PrisaDex.MeasurementSteps.Validators.M81SynchronousMeasurementNodeValidator();

            Icon = ImageResourceLoader.LoadCallingAssemblyBitmap("M81SynchronousMeasurement.png");
            Name = TitleText;

            MeasurementType = MeasurementType.MultipleFetch;
        }

        /// <summary>
        /// If this is a multiple-measurement node, returns false;
        /// Otherwise, returns true
        /// </summary>
        public override bool IsSingleRowMeasurement => true;

        #region Enums

        #region MeasurementType
        [DataMember]
        public MeasurementType MeasurementType
        {
            get => queryType;
            set => SetProperty(ref queryType, value);
        }

        #endregion MeasurementType

        #endregion Enums

        /// <summary>
        /// Indicates whether this node is in default state
        /// </summary>
        public override bool IsDefault
        {
            get
            {
                // The node counts as default only if the base state is default and the fetch mode
                // is still MultipleFetch.
                if (!base.IsDefault) { return false; }
                return MeasurementType == MeasurementType.MultipleFetch;
            }
        }

        /// <summary>
        /// Builds the column list from the same stream items the script fetches, so column order
        /// and names match the syncData array.
        /// </summary>
        public override void BuildMeasurementResultsMetadata(IMeasurementResultsMetadataBuilder metadataBuilder)
        {
            string resultsDescription = $"M81 Synchronized measurement {CurrentAddress} results";
            var streamDataItems = BuildStreamDataItems();
            var columns = BuildColumnInfoList(streamDataItems);

            var measurementResultsMetadata = this.GetMeasurementResultsMetadata(ScriptFriendlyAddress,
                                                                                resultsDescription,
                                                                                GetMeasurementResultsVariableName(),
                                                                                metadataBuilder.Loops,
                                                                                columns.ToArray());

            // BuildInitSubroutine reads this entry back with Last(), so no other metadata may be
            // added between this call and that read.
            metadataBuilder.AddMetadata(measurementResultsMetadata);
        }

        public override void BuildScript(IScriptBuilder scriptBuilder)
        {
            // The variable is named by GetMeasurementResultsVariableName, so the metadata and the
            // script refer to the same results object.
            var globalMeasurementResults = this.FindOrDeclareMeasurementResults(
                                                    scriptBuilder,
                                                    GetMeasurementResultsVariableName());
            var streamDataItems = BuildStreamDataItems();
            var usedMeasureModuleNames = GetUsedMeasureModuleNames();

            //Create the synchronized measurement initialization subroutine
            string subInitSynchedMeasurement = BuildInitSubroutine(scriptBuilder, globalMeasurementResults);
            // The init subroutine runs once at the start of main, so the results are declared only
            // once, not on each loop iteration.
            scriptBuilder.StartOfMain.AppendLine($"Call {subInitSynchedMeasurement}");

            string subCallName = AssembleSubroutine(scriptBuilder, globalMeasurementResults, streamDataItems, usedMeasureModuleNames);

            //The subroutine must not have any loop variables so that all iterations will call the same subroutine
            var subCall = this.AssembleSubCall(scriptBuilder, subCallName);

            this.AssembleNodeCode(scriptBuilder, subCall);
        }

        /// <summary>
        /// Returns the name with "()" already attached, so the caller can emit "Call" with it
        /// unchanged.
        /// </summary>
        private string BuildInitSubroutine(IScriptBuilder scriptBuilder, VariableInfo globalMeasurementResults)
        {
            string subroutineName = $"InitM81Synchronized_{ScriptFriendlyAddress}()";

            scriptBuilder.Subroutines.AppendLine();
            scriptBuilder.Subroutines.AppendLine($"Sub {subroutineName}");
            scriptBuilder.Indent();

            //Tell the script which step is running
            scriptBuilder.Subroutines.AppendLine($"Script.SetRunningStep(\"{CurrentAddress}\")".Indent(scriptBuilder.CurrentIndent));

            string resultsDescription = $"M81 Synchronized Measurement {CurrentAddress} results";

            //Build the measurement results metadata
            BuildMeasurementResultsMetadata(scriptBuilder);

            //The last item is the metadata that was just added in the above statement
            var measurementResultsMetadata = scriptBuilder.MeasurementResultsMetadata.Last();

            this.DeclareMeasurementResult(scriptBuilder, globalMeasurementResults.Name, resultsDescription, measurementResultsMetadata.Columns);

            // When ShouldCreateTable is set, the results table is shown as soon as it is declared.
            if (ShouldCreateTable)
            {
                scriptBuilder.Subroutines.AppendLine();
                scriptBuilder.Subroutines.Append($"Script.ShowTable({globalMeasurementResults.Name})".Indent(scriptBuilder.CurrentIndent));
            }

            scriptBuilder.UnIndent();

            scriptBuilder.Subroutines.AppendLine("End Sub");

            return subroutineName;
        }

        private string AssembleSubroutine(IScriptBuilder scriptBuilder, VariableInfo globalMeasurementResults, ICollection<PrisaDex.Sources.StreamDataItem> streamDataItems, ICollection<string> usedMeasureModuleNames)
        {
            var subroutineName = $"DoM81Synchronized_{ScriptFriendlyAddress}";

            // The out addResultsStatement is an unfinished call; the line that emits it later
            // closes the call by appending "syncData)".
            this.BuildColumnMeasurementScriptElements(scriptBuilder, globalMeasurementResults, subroutineName, out string addResultsStatement, out string subroutineDeclaration, true);

            scriptBuilder.Subroutines.AppendLine();
            scriptBuilder.Subroutines.AppendLine($"Sub {subroutineDeclaration}");
            scriptBuilder.Indent();

            //Get loop data columns (can be 0 columns if loops is empty)
            var loopDataColumns = IsInJoin(scriptBuilder)
                                    ? new List<ColumnInfo>()
                                    : scriptBuilder.Loops.Reverse().SelectMany(loop => loop.ResultsColumns).ToList();
            
            // With no loops the bound is empty, giving an unsized array that is assigned whole.
            // With 2 loop columns and 3 stream items, the bound is 4, so the indices are 0 to 4.
            var upperBound = scriptBuilder.Loops.Count == 0 ? string.Empty : (loopDataColumns.Count + streamDataItems.Count - 1).ToString();

            var scriptLine = $"Dim syncData({upperBound}) As Object";

            //Start with a blank array of the right size
            scriptBuilder.Subroutines.Append(scriptLine.Indent(scriptBuilder.CurrentIndent));

            // A newline goes only before the first settle-timeout line, to separate that block
            // from the Dim line.
            string prepend = $"{Environment.NewLine}";
            //Configure settle timeouts for each measure module
            foreach (var measureModule in usedMeasureModuleNames)
            {
                // Invariant formatting keeps SettleTimeout in script syntax whatever the current
                // culture (a decimal point, not a comma).
                scriptBuilder.Subroutines.Append(FormattableString.Invariant($"{prepend}{measureModule}.SettleTimeout = {SettleTimeout}").Indent(scriptBuilder.CurrentIndent));
                prepend = string.Empty;
            }
            scriptBuilder.Subroutines.AppendLine();

            //Clear the stream items to be sure that we are not leaving some behind due to a previous error
            scriptLine = $"{InstrumentName}.{nameof(M81SourceMeasureSystemDriver.ClearStreamItems)}";
            scriptBuilder.Subroutines.Append(scriptLine.Indent(scriptBuilder.CurrentIndent));

            //Add the stream items to the instrument first
            foreach (var item in streamDataItems)
            {
                // Items are added in streamDataItems order, the same order used for the metadata
                // columns and for the copy into syncData.
                scriptLine = $"{InstrumentName}.{M81DataItems.BuildAddStatement(item.DataItem, item.Channel)}";
                scriptBuilder.Subroutines.Append(scriptLine.Indent(scriptBuilder.CurrentIndent));
            }

            scriptBuilder.Subroutines.AppendLine();

            //Now wait for the measure modules to be ready to fire
            if (SettleTimeout > 0)
            {
                // Joins the module names into a condition and removes the trailing " Or " (4
                // characters). For modules A and B this gives "A.IsSettling Or B.IsSettling". With
                // no used modules the string stays empty and no wait is emitted.
                string measureModules = usedMeasureModuleNames.Aggregate(string.Empty, (current, measureModule) => current + $"{measureModule}.IsSettling Or ");

                if (!string.IsNullOrEmpty(measureModules))
                {
                    measureModules = measureModules.Remove(measureModules.Length - 4);
                    // An empty While body: the script polls until no measure module is still
                    // settling.
                    scriptLine = $"While {measureModules}";
                    scriptBuilder.Subroutines.Append(scriptLine.Indent(scriptBuilder.CurrentIndent));

                    scriptLine = "End While";
                    scriptBuilder.Subroutines.Append(scriptLine.Indent(scriptBuilder.CurrentIndent));
                    scriptBuilder.Subroutines.AppendLine();
                }
            }

            //And, finally... Do the multiple fetch or read
            string method;
            // Any MeasurementType other than the two fetch modes stops script generation with an
            // exception.
            switch (MeasurementType)
            {
                case MeasurementType.MultipleFetch:
                    method = nameof(M81SourceMeasureSystemDriver.MultipleFetch);
                    break;
                case MeasurementType.MultipleRead:
                    method = nameof(M81SourceMeasureSystemDriver.MultipleRead);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            //If we don't have any loop results, the data can be coppied directly
            if (loopDataColumns.Count == 0)
            {
                // Without loop columns the instrument's returned array becomes the row as it is.
                scriptLine = $"syncData = {InstrumentName}.{method}()";
                scriptBuilder.Subroutines.Append(scriptLine.Indent(scriptBuilder.CurrentIndent));
            }
            else
            {
                //First bring the loop columns we have so far
                int i = 0;
                // i is kept after the loop and becomes the start index of the copy. With 2 loop
                // columns: syncData(0) and syncData(1) are set, then Array.Copy(..., 0, syncData,
                // 2, count) is emitted.
                for (; i < loopDataColumns.Count; i++)
                {
                    var loopDataColumn = loopDataColumns[i];

                    // Each loop column is filled from the script variable that holds that loop's
                    // current value.
                    scriptLine = $"syncData({i}) = {loopDataColumn.Name.ColumnNameToVariableName()}";
                    scriptBuilder.Subroutines.Append(scriptLine.Indent(scriptBuilder.CurrentIndent));
                }
                //...then copy the fetch, or read, results to the global measurementResults
                scriptLine = $"Array.Copy({InstrumentName}.{method}(), 0, syncData, {i}, {streamDataItems.Count})";
                scriptBuilder.Subroutines.Append(scriptLine.Indent(scriptBuilder.CurrentIndent));
            }

            scriptLine = $"{addResultsStatement}syncData)";
            scriptBuilder.Subroutines.Append(scriptLine.Indent(scriptBuilder.CurrentIndent));

            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.AppendLine("End Sub");

            return subroutineName;
        }

        /// <summary>
        /// Builds StreamDataItems for configuring the measurement
        /// </summary>
        /// <returns></returns>
        private List<StreamDataItem> BuildStreamDataItems()
        {
            // Items with a null Mnemonic are skipped, so the list can be shorter than FetchItems.
            var streamDataItems = new List<StreamDataItem>(FetchItems.Count);
            var mnemonicCount = new Dictionary<string, int>();
            var fetchMeasurements = FetchItems.Where(fi => fi.Mnemonic != null).ToList();

            //Make multiple columns unique by appending a number to the name
            foreach (var item in fetchMeasurements)
            {
                var streamDataItem = item.ToStreamDataItem();

                // The first of a name keeps it as it is and stores a count of 1. Later ones raise
                // the count and append it: three "Voltage" items give "Voltage", "Voltage 2",
                // "Voltage 3".
                if (mnemonicCount.TryGetValue(streamDataItem.ColumnName, out int mnemonicId))
                {
                    mnemonicId++;
                    mnemonicCount[streamDataItem.ColumnName] = mnemonicId;

                    streamDataItem.ColumnName += $" {mnemonicId}";
                }
                else
                {
                    mnemonicCount.Add(streamDataItem.ColumnName, 1);
                }

                streamDataItems.Add(streamDataItem);
            }

            return streamDataItems;
        }

        #region Copy And Equals Functions
        public override Node CopyNode() => Copy();

        /// <summary>
        /// This function overrides the equals default function to check if the data is equal
        /// </summary>
        /// <param name="model">Object used to compare to this object</param>
        /// <returns>true when values are equal</returns>
        public override bool Equals(Node model)
        {
            // base.Equals handles the shared state; this override adds only the MeasurementType
            // comparison.
            if (!base.Equals(model)) { return false; }

            var other = (M81SynchronousMeasurementNode)model;
            if (other is null) { return false; }

            return MeasurementType == other.MeasurementType;
        }

        /// <summary>
        /// This function overrides the equals function to check if the data is equal
        /// </summary>
        /// <param name="other">Other object used to compare to this object</param>
        /// <returns>true when values are equal</returns>
        public bool Equals(M81SynchronousMeasurementNode other) => Equals((Node)other);

        /// <summary>
        /// CopyHelper copies the base state; MeasurementType is copied here, and the copy is
        /// validated so its errors are filled in.
        /// </summary>
        public M81SynchronousMeasurementNode Copy()
        {
            var m81Read = new M81SynchronousMeasurementNode();

            CopyHelper(m81Read);

            m81Read.MeasurementType = MeasurementType;

            m81Read.ValidateModel();

            return m81Read;
        }
        #endregion

        /// <summary>
        /// The address makes the name unique for each step, so several synchronous steps get
        /// separate result variables.
        /// </summary>
        public string GetMeasurementResultsVariableName() => $"m81SynchronizedResults_{ScriptFriendlyAddress}";
        protected override ValidationResult Validate()
        {
            Errors.Clear();
            // Loading runs no constructor, so the validator is created here on first use.
            return (validator ??= new PrisaDex.MeasurementSteps.Validators.M81SynchronousMeasurementNodeValidator()).Validate(this);
        }

        /// <summary>
        /// Adds each hosted measure module whose channel is used by a fetch item and that no
        /// existing metadata entry already matches.
        /// </summary>
        protected override DeviceMetadataCollection GetAggregatedDeviceMetadata()
        {
            var deviceMetadataCollection = base.GetAggregatedDeviceMetadata();
            var modulesToSync = GetUsedMeasureChannelNumbers();

            foreach (var module in GetHostedMeasureModules())
            {
                // Assumes every hosted module carries M81HostedSettings; the cast throws
                // otherwise.
                var hostedModule = (M81HostedSettings)module.DeviceSettings.CurrentInterfaceSettings;
                if (modulesToSync.Contains(hostedModule.Channel) && !deviceMetadataCollection.Any(d => d.Matches(module)))
                {
                    deviceMetadataCollection.Add(module);
                }
            }

            return deviceMetadataCollection;
        }

        /// <summary>
        /// Channels "M1", "M1", "S2", "M3" give [1, 3]. A channel such as "MX" would make int.Parse
        /// throw a FormatException.
        /// </summary>
        private int[] GetUsedMeasureChannelNumbers()
        {
            return FetchItems.Select(fi => fi.Channel)
                            .Distinct()
                            .Where(channel => channel.StartsWith("M"))
                            .Select(ch => int.Parse(ch.Substring(1)))
                            .ToArray();
        }

        private IEnumerable<DeviceInfo> GetHostedMeasureModules()
        {
            // With no selected instrument there are no modules, so no settle timeouts, no wait
            // loop and no extra device metadata.
            if (SelectedInstrument == null)
            {
                return new List<DeviceInfo>();
            }

            systemConfigDataService ??= ContainerLocator.Container.Resolve<ISystemConfigurationDataService>();

            // Deferred query: it selects measure-type devices hosted on the selected instrument
            // (matched by host name) and is re-evaluated on each enumeration.
            return systemConfigDataService.ActiveConfiguration.Devices.Where(dev =>
                    dev.DeviceSettings.IsHosted && dev.DeviceSettings.HostName == SelectedInstrument.Name)
                .Where(hd => ((M81HostedSettings)hd.DeviceSettings.CurrentInterfaceSettings).ModuleType ==
                             ModuleType.Measure);
        }

        /// <summary>
        /// These device names are used directly as script object names in the settle-timeout and
        /// IsSettling lines.
        /// </summary>
        private ICollection<string> GetUsedMeasureModuleNames()
        {
            var hostedMeasureModules = GetHostedMeasureModules();
            var modulesToSync = GetUsedMeasureChannelNumbers();
            var usedMeasureModuleNames = new List<string>();

            foreach (var module in hostedMeasureModules)
            {
                var hostedModule = (M81HostedSettings)module.DeviceSettings.CurrentInterfaceSettings;
                if (modulesToSync.Contains(hostedModule.Channel))
                {
                    usedMeasureModuleNames.Add(module.Name);
                }
            }

            return usedMeasureModuleNames;
        }
    }
}
