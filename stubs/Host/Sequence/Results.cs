// Stand-in for the host's measurement results layer (PrisaDex.MCSPlatform.Sequence.*, PrisaDex.MCSPlatform.Models,
// PrisaDex.ResultsDisplay.*): the metadata that describes the results tables and the loops of a sequence, the script
// variables and loops the steps write, the steps that have results, and the results tables and their tabs.
namespace PrisaDex.MCSPlatform.Sequence.Interfaces
{
    using System;
    using System.Collections.Generic;
    using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;

    /// <summary>Collects the results tables of a sequence; a loop step pushes its loop.</summary>
    public interface IMeasurementResultsMetadataBuilder
    {
        /// <summary>The loops around the step being built, innermost first.</summary>
        IReadOnlyList<LoopInfo> Loops { get; }

        IReadOnlyList<MeasurementResultsMetadata> MeasurementResultsMetadata { get; }

        void AddMetadata(MeasurementResultsMetadata metadata);

        /// <summary>A loop step's loop: its children are built inside it.</summary>
        void PushLoop(LoopInfo loop);
    }

    /// <summary>Rebuilds the results metadata of a sequence (script group) after a step changed its results.</summary>
    public interface IMeasurementResultsMetadataService
    {
        void RebuildMetadata(Guid scriptGroupId);
    }
}

namespace PrisaDex.MCSPlatform.Sequence.ScriptGenerator
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using PrisaDex.MCSPlatform.Models;
    using PrisaDex.MLInfrastructure.Types;

    public interface IVariableInfo
    {
        string Name { get; }

        /// <summary>The script type, e.g. Double or MeasurementResults.</summary>
        string Type { get; }

        string InitialValue { get; }

        /// <summary>The declaration as one script line at the given indent.</summary>
        string BuildCode(int indent, bool isGlobal);
    }

    /// <summary>A script variable.</summary>
    public class VariableInfo : IVariableInfo
    {
        public VariableInfo(string name, string type, string initialValue = null, string description = null, bool isInternalVariable = false)
        {
            this.Name = name;
            this.Type = type;
            this.InitialValue = initialValue;
        }

        public string Name { get; }

        public string Type { get; }

        public string InitialValue { get; }

        /// <summary>Dim for a local variable, Public for a global one; with its initial value when it has one.</summary>
        public string BuildCode(int indent, bool isGlobal = false)
        {
            string declaration = (isGlobal ? "Public " : "Dim ") + this.Name + " As " + this.Type;
            if (this.InitialValue != null)
            {
                declaration += " = " + this.InitialValue;
            }

            return declaration.Indent(indent);
        }
    }

    /// <summary>A column of a results table: the table it belongs to, its name (its script variable), type and header.</summary>
    public class ColumnInfo
    {
        public ColumnInfo(Guid id, string name, DataType dataType, string header = null)
            : this(id.ToString(), name, dataType, null, header)
        {
        }

        public ColumnInfo(Guid id, string name, DataType dataType, LoopInfo loop, string header)
            : this(id.ToString(), name, dataType, loop, header)
        {
        }

        public ColumnInfo(string id, string name, DataType dataType, string header = null)
            : this(id, name, dataType, null, header)
        {
        }

        private ColumnInfo(string id, string name, DataType dataType, LoopInfo loop, string header)
        {
            this.Id = id;
            this.Name = name;
            this.DataType = dataType;
            this.Loop = loop;
            this.Header = header ?? name;
        }

        /// <summary>The results table's id: the step's id, or an id the step derives from it.</summary>
        public string Id { get; }

        public string Name { get; }

        public DataType DataType { get; }

        /// <summary>The loop whose value the column holds; null for a measured column.</summary>
        public LoopInfo Loop { get; }

        public string Header { get; }
    }

    /// <summary>A results table: the loop columns around its step (outermost first), then the step's own columns.</summary>
    public class MeasurementResultsMetadata
    {
        public MeasurementResultsMetadata(string id, string address, string name, string variableName, IEnumerable<ColumnInfo> columns)
        {
            this.Id = id;
            this.Address = address;
            this.Name = name;
            this.VariableName = variableName;
            this.Columns = columns.ToList();
        }

        public string Id { get; }

        /// <summary>The step's script-friendly address.</summary>
        public string Address { get; }

        /// <summary>The table's name as the user sees it.</summary>
        public string Name { get; }

        /// <summary>The script variable that holds the table.</summary>
        public string VariableName { get; }

        public IReadOnlyList<ColumnInfo> Columns { get; }
    }

    public enum LoopType
    {
        For,

        /// <summary>A step whose children each add their columns to one shared row.</summary>
        Join,
    }

    /// <summary>The code one step adds inside a loop.</summary>
    public class LoopCodeNodeBlock
    {
        public LoopCodeNodeBlock(Node node) => this.Node = node;

        public Node Node { get; }

        public StringBuilder LoopCode { get; } = new StringBuilder();
    }

    /// <summary>
    /// A loop a loop step writes around its children. Its text is: the code before the loop, the loop's start (up to
    /// and including its For line), the code blocks inside it (the loop step's own first, then one per child step),
    /// the loop's end, and the code that returns to the initial state.
    /// </summary>
    public class LoopInfo
    {
        public LoopInfo(Node node, LoopType loopType, DataType dataType)
        {
            this.Node = node;
            this.LoopType = loopType;
            this.DataType = dataType;
            this.LoopCodeNodeBlocks.Add(new LoopCodeNodeBlock(node));
        }

        public Node Node { get; }

        public LoopType LoopType { get; }

        public DataType DataType { get; }

        /// <summary>The variable that holds the loop's set value.</summary>
        public IVariableInfo NominalValueVar { get; set; }

        /// <summary>The variable that holds a value measured in the loop, if any.</summary>
        public IVariableInfo MeasuredValueVar { get; set; }

        /// <summary>The columns the loop adds in front of the results of the steps inside it.</summary>
        public List<ColumnInfo> ResultsColumns { get; } = new List<ColumnInfo>();

        /// <summary>Script code that formats the loop's value for display.</summary>
        public string CodeToFormatVariableForDisplay { get; set; }

        /// <summary>The indent the loop's code starts at.</summary>
        public ushort LoopIndent { get; set; }

        public StringBuilder BeforeLoopCode { get; } = new StringBuilder();

        public StringBuilder StartLoopCode { get; } = new StringBuilder();

        public List<LoopCodeNodeBlock> LoopCodeNodeBlocks { get; } = new List<LoopCodeNodeBlock>();

        /// <summary>The loop step's own code inside the loop (its first block).</summary>
        public StringBuilder LoopCode => this.LoopCodeNodeBlocks[0].LoopCode;

        public StringBuilder EndLoopCode { get; } = new StringBuilder();

        public StringBuilder ReturnToInitialStateCode { get; } = new StringBuilder();

        /// <summary>The loop's whole text, in order.</summary>
        public string BuildCode()
        {
            var code = new StringBuilder();
            code.Append(this.BeforeLoopCode).Append(this.StartLoopCode);
            foreach (LoopCodeNodeBlock block in this.LoopCodeNodeBlocks)
            {
                code.Append(block.LoopCode);
            }

            return code.Append(this.EndLoopCode).Append(this.ReturnToInitialStateCode).ToString();
        }
    }
}

namespace PrisaDex.MCSPlatform.Models
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Runtime.Serialization;
    using PrisaDex.MCSPlatform.Sequence.Interfaces;
    using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
    using PrisaDex.MLInfrastructure.Types;
    using PrisaDex.ResultsDisplay.Services;
    using PrisaDex.ResultsDisplay.Tabs;

    /// <summary>A step whose script fills results tables, which the host shows in result tabs.</summary>
    [DataContract(Namespace = "")]
    public abstract class NodeWithResults : Node
    {
        private ResultsTabManager resultsTabManager;
        private ResultsTabCollection resultsTabCollection;
        private MeasurementResultsCollection measurementResultsCollection;
        private MeasurementResultsCollection injectedMeasurementResultsCollection;

        /// <summary>True when each run of the step adds one row.</summary>
        public virtual bool IsSingleRowMeasurement => false;

        public ResultsTabManager ResultsTabManager => this.resultsTabManager ?? (this.resultsTabManager = new ResultsTabManager());

        public ResultsTabCollection ResultsTabCollection => this.resultsTabCollection ?? (this.resultsTabCollection = new ResultsTabCollection());

        public int ResultsTabIndex { get; set; }

        /// <summary>The tables the step's last run filled.</summary>
        public MeasurementResultsCollection MeasurementResultsCollection => this.measurementResultsCollection ?? (this.measurementResultsCollection = new MeasurementResultsCollection());

        /// <summary>Tables handed to the step from outside (e.g. loaded results); shown instead of its own when there are any.</summary>
        public MeasurementResultsCollection InjectedMeasurementResultsCollection => this.injectedMeasurementResultsCollection ?? (this.injectedMeasurementResultsCollection = new MeasurementResultsCollection());

        /// <summary>The base part of a step with results writes nothing; each step writes its own script.</summary>
        public override void BuildScript(IScriptBuilder scriptBuilder)
        {
        }

        /// <summary>The step's editor shows its results rather than its setup.</summary>
        public bool ResultsMode { get; set; }

        public virtual void ClearResults()
        {
            this.MeasurementResultsCollection.Clear();
            this.InjectedMeasurementResultsCollection.Clear();
        }

        /// <summary>Starts the step's results afresh, before a run.</summary>
        protected void InitializeDataAcquisitionResult() => this.MeasurementResultsCollection.Clear();

        protected void DeclareMeasurementResult(IScriptBuilder scriptBuilder, string variableName, string description, IEnumerable<ColumnInfo> columns)
            => ScriptHelpers.DeclareMeasurementResult(scriptBuilder, variableName, description, columns);

        /// <summary>True inside a join, where each column is added to the shared row by its own call.</summary>
        protected bool IsInJoin(IScriptBuilder scriptBuilder) => scriptBuilder.Loops.Any(loop => loop.LoopType == LoopType.Join);
    }

    /// <summary>A results table as a script fills it: its name, columns and rows.</summary>
    public class MeasurementResults
    {
        private readonly List<MeasurementResultsColumn> columns = new List<MeasurementResultsColumn>();
        private readonly List<object[]> rows = new List<object[]>();

        public MeasurementResults(string name) => this.Name = name;

        public string Name { get; }

        public IReadOnlyList<MeasurementResultsColumn> Columns => this.columns;

        public IReadOnlyList<object[]> Rows
        {
            get
            {
                lock (this.rows)
                {
                    return this.rows.ToList();
                }
            }
        }

        public void AddColumn(string name, DataType dataType, string header = null)
        {
            if (this.rows.Count > 0)
            {
                throw new InvalidOperationException($"The table {this.Name} has rows; no column can be added.");
            }

            this.columns.Add(new MeasurementResultsColumn(name, dataType, header));
        }

        /// <summary>Adds a row: one value per column, in column order.</summary>
        public void AddRow(params object[] values)
        {
            if (values.Length != this.columns.Count)
            {
                throw new ArgumentException($"The table {this.Name} has {this.columns.Count} columns; the row has {values.Length} values.");
            }

            lock (this.rows)
            {
                this.rows.Add(values);
            }
        }
    }

    public class MeasurementResultsColumn
    {
        public MeasurementResultsColumn(string name, DataType dataType, string header)
        {
            this.Name = name;
            this.DataType = dataType;
            this.Header = header;
        }

        public string Name { get; }

        public DataType DataType { get; }

        public string Header { get; }
    }

    public class MeasurementResultsCollection : ObservableCollection<MeasurementResults>
    {
    }
}

namespace PrisaDex.ResultsDisplay.Tabs
{
    using System.Collections.ObjectModel;
    using PrisaDex.MCSPlatform.Models;

    /// <summary>A result tab showing one results table.</summary>
    public class ResultsTab
    {
        public ResultsTab(MeasurementResults results)
        {
            this.Results = results;
            this.Header = results.Name;
        }

        public string Header { get; }

        public MeasurementResults Results { get; }
    }

    public class ResultsTabCollection : ObservableCollection<ResultsTab>
    {
    }
}

namespace PrisaDex.ResultsDisplay.Services
{
    using System;
    using System.Linq;
    using PrisaDex.MCSPlatform.Models;
    using PrisaDex.ResultsDisplay.Tabs;
    using Prism.Regions;

    /// <summary>Keeps a step's result tabs, one per results table; the host's window shows them in the region.</summary>
    public class ResultsTabManager
    {
        private ResultsTabCollection tabs;

        public IRegion ResultRegion { get; set; }

        public IRegionManager RegionManager { get; set; }

        public int SelectedIndex { get; private set; } = -1;

        /// <summary>Adds a tab for each table that has none and selects the given tab (the last one when out of range).</summary>
        public void LoadAndDisplay(ResultsTabCollection resultsTabs, MeasurementResultsCollection results, int selectedIndex)
        {
            this.tabs = resultsTabs;
            foreach (MeasurementResults table in results)
            {
                if (!resultsTabs.Any(tab => ReferenceEquals(tab.Results, table)))
                {
                    resultsTabs.Add(new ResultsTab(table));
                }
            }

            this.SelectedIndex = resultsTabs.Count == 0 ? -1 : Math.Max(0, Math.Min(selectedIndex, resultsTabs.Count - 1));
        }

        public void ClearTabs()
        {
            this.tabs?.Clear();
            this.SelectedIndex = -1;
        }
    }
}
