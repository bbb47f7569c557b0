// Stand-in for the host's script builder (PrisaDex.MCSPlatform.Sequence.*): collects the text the steps write,
// with the loops a loop step opens around its children and the results metadata the steps add.
// The host's script engine that runs that text is not rebuilt.
namespace PrisaDex.MCSPlatform.Sequence.Interfaces
{
    using System.Collections.Generic;
    using System.Text;
    using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;

    /// <summary>The steps pass the script builder wherever a metadata builder is asked for.</summary>
    public interface IScriptBuilder : IMeasurementResultsMetadataBuilder
    {
        StringBuilder NodeCode { get; }

        StringBuilder Subroutines { get; }

        /// <summary>The script's global variables, declared at its top.</summary>
        IList<IVariableInfo> GlobalVariables { get; }

        /// <summary>The loop the loop step being built has pushed (see <see cref="IMeasurementResultsMetadataBuilder.PushLoop"/>).</summary>
        LoopInfo CurrentLoop { get; }

        /// <summary>Adds a step's code where the step stands: in the enclosing loop, or in the main routine.</summary>
        void AppendNodeCode(PrisaDex.MCSPlatform.Models.Node node, string code);

        StringBuilder StartOfMain { get; }

        ushort CurrentIndent { get; }

        ushort Indent();

        ushort UnIndent();
    }
}

namespace PrisaDex.MCSPlatform.Sequence.ScriptGenerator
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using PrisaDex.MCSPlatform.Models;
    using PrisaDex.MCSPlatform.Sequence.Interfaces;

    /// <summary>
    /// Builds a sequence's script: each step writes its text; a loop step pushes a loop, its children are built
    /// inside it (the enclosing loops are <see cref="Loops"/>, innermost first), and the loop's text then goes where
    /// the step stands.
    /// </summary>
    public class ScriptBuilder : IScriptBuilder
    {
        private readonly List<LoopInfo> loops = new List<LoopInfo>();
        private readonly List<MeasurementResultsMetadata> metadata = new List<MeasurementResultsMetadata>();

        /// <summary>The code of the step being built, where it stands: in the main routine, or moved into its enclosing loop.</summary>
        public StringBuilder NodeCode { get; } = new StringBuilder();

        public StringBuilder Subroutines { get; } = new StringBuilder();

        public IList<IVariableInfo> GlobalVariables { get; } = new List<IVariableInfo>();

        public StringBuilder StartOfMain { get; } = new StringBuilder();

        public ushort CurrentIndent { get; private set; }

        public LoopInfo CurrentLoop { get; private set; }

        public IReadOnlyList<LoopInfo> Loops => this.loops;

        public IReadOnlyList<MeasurementResultsMetadata> MeasurementResultsMetadata => this.metadata;

        public void AddMetadata(MeasurementResultsMetadata resultsMetadata) => this.metadata.Add(resultsMetadata);

        public void PushLoop(LoopInfo loop) => this.CurrentLoop = loop;

        /// <summary>Indents what follows one step more; returns the new indent.</summary>
        public ushort Indent() => ++this.CurrentIndent;

        public ushort UnIndent()
        {
            if (this.CurrentIndent > 0)
            {
                this.CurrentIndent--;
            }

            return this.CurrentIndent;
        }

        /// <summary>Builds the script of the given steps, numbered 1, 2, ... in order (children 1.1, 1.2, ...).</summary>
        public string Build(params Node[] nodes)
        {
            for (int i = 0; i < nodes.Length; i++)
            {
                nodes[i].CurrentAddress = (i + 1).ToString();
                this.BuildNode(nodes[i]);
            }

            return this.ToString();
        }

        /// <summary>
        /// Where a step's code goes: into the innermost enclosing loop, as a block of its own after the loop
        /// step's own code, or else into the main routine.
        /// </summary>
        public void AppendNodeCode(Node node, string code)
        {
            if (this.loops.Count == 0)
            {
                this.NodeCode.Append(code);
                return;
            }

            var block = new LoopCodeNodeBlock(node);
            block.LoopCode.Append(code);
            this.loops[0].LoopCodeNodeBlocks.Add(block);
        }

        public override string ToString()
        {
            var globals = new StringBuilder();
            foreach (IVariableInfo variable in this.GlobalVariables)
            {
                globals.Append(variable.BuildCode(0, true));
            }

            return globals.ToString() + Environment.NewLine
                + "Sub Main()" + Environment.NewLine + this.StartOfMain + this.NodeCode + "End Sub" + Environment.NewLine
                + this.Subroutines;
        }

        private void BuildNode(Node node)
        {
            this.CurrentLoop = null;
            int nodeCodeStart = this.NodeCode.Length;
            node.BuildScript(this);
            if (this.loops.Count > 0 && this.NodeCode.Length > nodeCodeStart)
            {
                string code = this.NodeCode.ToString(nodeCodeStart, this.NodeCode.Length - nodeCodeStart);
                this.NodeCode.Length = nodeCodeStart;
                this.AppendNodeCode(node, code);
            }

            LoopInfo loop = this.CurrentLoop;
            this.CurrentLoop = null;
            if (loop == null || loop.Node != node)
            {
                return;
            }

            loop.LoopIndent = this.CurrentIndent;
            this.loops.Insert(0, loop);
            this.Indent();
            for (int i = 0; i < node.Children.Count; i++)
            {
                Node child = node.Children[i];
                child.CurrentAddress = node.CurrentAddress + "." + (i + 1);
                this.BuildNode(child);
            }

            this.UnIndent();
            this.loops.RemoveAt(0);
            this.AppendNodeCode(node, loop.BuildCode());
        }
    }

    public static class ScriptExtensions
    {
        private const string IndentText = "    ";

        /// <summary>The text as one script line at the given indent, with its line ending.</summary>
        public static string Indent(this string text, int indent)
        {
            var line = new StringBuilder();
            for (int i = 0; i < indent; i++)
            {
                line.Append(IndentText);
            }

            return line.Append(text).Append(Environment.NewLine).ToString();
        }

        public static string ToVb(this bool value) => value ? "True" : "False";

        /// <summary>The script variable that holds a results column's value, e.g. "Source I+" gives Source_I_.</summary>
        public static string ColumnNameToVariableName(this string columnName)
        {
            var name = new StringBuilder();
            foreach (char c in columnName ?? string.Empty)
            {
                name.Append(char.IsLetterOrDigit(c) || c == '_' ? c : '_');
            }

            if (name.Length == 0 || char.IsDigit(name[0]))
            {
                name.Insert(0, '_');
            }

            return name.ToString();
        }

        /// <summary>The text as it stands inside a script string: each quote doubled.</summary>
        public static string ToVb(this string text) => text.Replace("\"", "\"\"");
    }
}
