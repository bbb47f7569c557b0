// Stand-in for the host's script builder (PrisaDex.MCSPlatform.Sequence.*): collects the text the steps write.
// The host's script engine that runs that text is not rebuilt.
namespace PrisaDex.MCSPlatform.Sequence.Interfaces
{
    using System.Text;

    public interface IScriptBuilder
    {
        StringBuilder NodeCode { get; }

        StringBuilder Subroutines { get; }

        StringBuilder GlobalVariables { get; }

        StringBuilder StartOfMain { get; }

        ushort CurrentIndent { get; }

        ushort Indent();

        ushort UnIndent();
    }
}

namespace PrisaDex.MCSPlatform.Sequence.ScriptGenerator
{
    using System;
    using System.Text;
    using PrisaDex.MCSPlatform.Models;
    using PrisaDex.MCSPlatform.Sequence.Interfaces;

    public class ScriptBuilder : IScriptBuilder
    {
        public StringBuilder NodeCode { get; } = new StringBuilder();

        public StringBuilder Subroutines { get; } = new StringBuilder();

        public StringBuilder GlobalVariables { get; } = new StringBuilder();

        public StringBuilder StartOfMain { get; } = new StringBuilder();

        public ushort CurrentIndent { get; private set; }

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

        /// <summary>Builds the script of the given steps, numbered 1, 2, ... in order.</summary>
        public string Build(params Node[] nodes)
        {
            for (int i = 0; i < nodes.Length; i++)
            {
                nodes[i].CurrentAddress = (i + 1).ToString();
                nodes[i].BuildScript(this);
            }

            return this.ToString();
        }

        public override string ToString()
        {
            return this.GlobalVariables.ToString() + Environment.NewLine
                + "Sub Main()" + Environment.NewLine + this.StartOfMain + this.NodeCode + "End Sub" + Environment.NewLine
                + this.Subroutines;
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

        /// <summary>The text as it stands inside a script string: each quote doubled.</summary>
        public static string ToVb(this string text) => text.Replace("\"", "\"\"");
    }
}
