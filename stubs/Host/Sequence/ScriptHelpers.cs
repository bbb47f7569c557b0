// Stand-in for the host's script-writing helpers and its script object (PrisaDex.MCSPlatform.Sequence.*,
// MCSPlatformCommon.Enums): the helpers the steps call to declare results tables and to call their subroutines,
// and the members of the script's Script object that the steps name.
namespace MCSPlatformCommon.Enums
{
    using PrisaDex.MLInfrastructure;

    /// <summary>How the script engine's loops run through their values.</summary>
    [Scriptable]
    public enum LoopTravel
    {
        OneWay,
        RoundTrip,
    }
}

namespace PrisaDex.MCSPlatform.Sequence
{
    using PrisaDex.MCSPlatform.Sequence.Interfaces;

    /// <summary>The host's sequence constants; the steps use none of them by name.</summary>
    public static class Constants
    {
    }

    /// <summary>
    /// The script's Script object, which the host's script engine hands the script it runs; the steps only write the
    /// names of its members into their text. The engine is not rebuilt.
    /// </summary>
    public interface Script : IScript
    {
    }
}

namespace PrisaDex.MCSPlatform.Sequence.Interfaces
{
    using System;
    using System.Collections.Generic;
    using MCSPlatformCommon.Enums;
    using PrisaDex.MCSPlatform.Models;

    /// <summary>The script's Script object, as the steps name its members.</summary>
    public interface IScript
    {
        void SetRunningStep(string address);

        void ShowTable(MeasurementResults results);

        void SetStepStatus(string address, string status);

        void UpdateStatusBar(string text);

        void Pause(double milliseconds);

        bool PauseWithCallback(double milliseconds, double intervalInMilliseconds, Func<bool> callback);

        IEnumerable<double> LoopByPoints(double start, double end, int numberOfPoints, LoopTravel travel);

        IEnumerable<double> LoopLogSpacing(double start, double end, int numberOfPoints, LoopTravel travel);

        IEnumerable<double> LoopInverseParameterSpacing(double start, double end, int numberOfPoints, LoopTravel travel);

        string FormatEngineeringWithUnits(double value, int significantDigits, string units);
    }
}

namespace PrisaDex.MCSPlatform.Sequence.ScriptGenerator
{
    using System.Collections.Generic;
    using System.Text;
    using PrisaDex.MCSPlatform.Sequence.Interfaces;

    public static class ScriptHelpers
    {
        /// <summary>The text as one script line at the given indent, with its line ending.</summary>
        public static string Indent(string text, int indent) => ScriptExtensions.Indent(text, indent);

        /// <summary>Writes, at the current indent, the creation of a results table and of its columns.</summary>
        public static void DeclareMeasurementResult(IScriptBuilder scriptBuilder, string variableName, string description, IEnumerable<ColumnInfo> columns)
        {
            var code = new StringBuilder();
            code.Append($"{variableName} = New MeasurementResults({Quote(description)})".Indent(scriptBuilder.CurrentIndent));
            foreach (ColumnInfo column in columns)
            {
                code.Append($"{variableName}.AddColumn({Quote(column.Name)}, DataType.{column.DataType}, {Quote(column.Header)})".Indent(scriptBuilder.CurrentIndent));
            }

            scriptBuilder.Subroutines.Append(code);
        }

        private static string Quote(string text) => "\"" + (text ?? string.Empty).Replace("\"", "\"\"") + "\"";
    }
}

namespace PrisaDex.MCSPlatform.Sequence.Extensions
{
    using System.Collections.Generic;
    using System.Linq;
    using PrisaDex.MCSPlatform.Models;
    using PrisaDex.MCSPlatform.Sequence.Interfaces;
    using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
    using PrisaDex.MLInfrastructure.Types;

    /// <summary>What the steps write to declare their results and to call their subroutines inside the loops around them.</summary>
    public static class NodeExtensions
    {
        /// <summary>The global results table variable of that name, declared now if the script has none yet.</summary>
        public static VariableInfo FindOrDeclareMeasurementResults(this Node node, IScriptBuilder scriptBuilder, string variableName)
        {
            VariableInfo variable = scriptBuilder.GlobalVariables.OfType<VariableInfo>().FirstOrDefault(v => v.Name == variableName);
            if (variable == null)
            {
                variable = new VariableInfo(variableName, nameof(DataType.MeasurementResults));
                scriptBuilder.GlobalVariables.Add(variable);
            }

            return variable;
        }

        /// <summary>The call of a subroutine with the values of the loops around the step, e.g. DoIt_2_1(loopValue_1).</summary>
        public static string AssembleSubCall(this Node node, IScriptBuilder scriptBuilder, string subroutineName) => scriptBuilder.Loops.AssembleSubCall(subroutineName);

        /// <summary>The call of a subroutine with the values of these loops (innermost first), outermost first.</summary>
        public static string AssembleSubCall(this IEnumerable<LoopInfo> loops, string subroutineName)
            => subroutineName + "(" + string.Join(", ", LoopColumns(loops).Select(column => column.Name.ColumnNameToVariableName())) + ")";

        /// <summary>The step's code where it stands: it marks the step as running and calls the given code.</summary>
        public static void AssembleNodeCode(this Node node, IScriptBuilder scriptBuilder, string callCode)
        {
            string code = ("Script.SetRunningStep(\"" + node.CurrentAddress + "\")").Indent(scriptBuilder.CurrentIndent)
                + ("Call " + callCode).Indent(scriptBuilder.CurrentIndent);
            scriptBuilder.AppendNodeCode(node, code);
        }

        /// <summary>
        /// The two pieces of a subroutine that adds a row to a results table: its declaration, with one parameter per loop
        /// column (e.g. DoIt_2(loopValue_1 As System.Double)), and the open add-row call, with the loop values first
        /// unless the caller passes them itself (e.g. results_2.AddRow(loopValue_1, ), to which the caller appends
        /// the measured values and the closing parenthesis.
        /// </summary>
        public static void BuildColumnMeasurementScriptElements(this Node node, IScriptBuilder scriptBuilder, IVariableInfo measurementResults, string subroutineName,
            out string addRowCall, out string subroutineDeclaration, bool callerAddsLoopValues = false)
        {
            List<ColumnInfo> loopColumns = LoopColumns(scriptBuilder.Loops).ToList();
            subroutineDeclaration = subroutineName + "(" + string.Join(", ", loopColumns.Select(column => $"{column.Name.ColumnNameToVariableName()} As {column.DataType.ToType()}")) + ")";
            addRowCall = measurementResults.Name + ".AddRow(";
            if (!callerAddsLoopValues)
            {
                addRowCall += string.Concat(loopColumns.Select(column => column.Name.ColumnNameToVariableName() + ", "));
            }
        }

        /// <summary>A results table of the step: the loop columns around it, then its own columns; the step's id names the table.</summary>
        public static MeasurementResultsMetadata GetMeasurementResultsMetadata(this Node node, string address, string name, string variableName, IEnumerable<LoopInfo> loops, params ColumnInfo[] columns)
            => node.GetMeasurementResultsMetadata(node.Id.ToString(), address, name, variableName, loops, columns);

        /// <summary>A results table of the step under an id of its own (for a step with more than one table).</summary>
        public static MeasurementResultsMetadata GetMeasurementResultsMetadata(this Node node, string id, string address, string name, string variableName, IEnumerable<LoopInfo> loops, params ColumnInfo[] columns)
            => new MeasurementResultsMetadata(id, address, name, variableName, LoopColumns(loops).Concat(columns));

        /// <summary>The loop columns, outermost loop first.</summary>
        private static IEnumerable<ColumnInfo> LoopColumns(IEnumerable<LoopInfo> loops) => Enumerable.Reverse(loops.ToList()).SelectMany(loop => loop.ResultsColumns);
    }
}
