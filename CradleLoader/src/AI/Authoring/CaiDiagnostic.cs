/*
 * One finding of CaiValidator: a code such as CAI0204, its severity, a message, and the tree and
 * node it concerns when there is one. ToString puts them on one line for logs and error messages.
 */
namespace CradleLoader.AI.Authoring
{
    public enum CaiDiagnosticSeverity
    {
        Error,
        Warning
    }

    public sealed class CaiDiagnostic
    {
        public CaiDiagnostic(string code, CaiDiagnosticSeverity severity, string message, string tree, string node)
        {
            Code = code;
            Severity = severity;
            Message = message;
            Tree = tree;
            Node = node;
        }

        public string Code { get; }
        public CaiDiagnosticSeverity Severity { get; }
        public string Message { get; }
        public string Tree { get; }
        public string Node { get; }

        /// <summary>For example "CAI0204 error (tree main): Root node 'x' does not exist."</summary>
        public override string ToString()
        {
            string where = Tree == null ? "" : Node == null ? " (tree " + Tree + ")" : " (tree " + Tree + ", node " + Node + ")";
            return Code + (Severity == CaiDiagnosticSeverity.Error ? " error" : " warning") + where + ": " + Message;
        }
    }
}
