// Stand-in for the host's measurement results (PrisaDex.MCSPlatform.Models) as far as the M81 system driver and its
// measurement steps' base use them: a table of named, typed columns that a stream fills row by row, the factory the
// host hands to drivers that build result tables, and the base of steps that produce results.
namespace PrisaDex.MCSPlatform.Models
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using PrisaDex.MLInfrastructure.Types;

    /// <summary>A table of results: named, typed columns and the rows added to them.</summary>
    public class MeasurementResults
    {
        private readonly List<(string Name, DataType DataType)> columns = new List<(string Name, DataType DataType)>();
        private readonly List<object[]> rows = new List<object[]>();

        public MeasurementResults(string name)
        {
            this.Name = name;
        }

        public string Name { get; }

        public IReadOnlyList<(string Name, DataType DataType)> Columns => this.columns;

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

        public void AddColumn(string name, DataType dataType)
        {
            if (this.columns.Any(c => c.Name == name))
            {
                throw new ArgumentException($"The results {this.Name} already have a column {name}.", nameof(name));
            }

            this.columns.Add((name, dataType));
        }

        /// <summary>Adds a row: one value per column, in column order.</summary>
        public void AddRow(object[] values)
        {
            if (values == null || values.Length != this.columns.Count)
            {
                throw new ArgumentException($"A row of {this.Name} needs {this.columns.Count} values.", nameof(values));
            }

            lock (this.rows)
            {
                this.rows.Add(values);
            }
        }
    }

    /// <summary>Creates result tables; the host hands it to drivers that build their own.</summary>
    public interface IMeasurementResultsFactory
    {
        MeasurementResults CreateMeasurementResults(string name, bool showTable);
    }

    /// <summary>A driver that builds result tables and takes the host's factory for them.</summary>
    public interface IWantAMeasurementResultsFactory
    {
        void SetMeasurementResultsFactory(IMeasurementResultsFactory factory);

        void ClearMeasurementResultsFactory();
    }

    /// <summary>A step that produces measurement results.</summary>
    public abstract class NodeWithResults : Node
    {
        /// <summary>Copies this step's settings into a copy made by CopyNode.</summary>
        protected virtual void CopyHelper(Node copy)
        {
            copy.Name = this.Name;
        }
    }
}
