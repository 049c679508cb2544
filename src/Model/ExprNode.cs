namespace UIScriptingForEWP.Model
{
    /// <summary>A node of a yaml expression tree, with the value region and the token children.</summary>
    internal sealed class ExprNode
    {
        public bool IsToken;
        public int Start;
        /// <summary>
        /// A node is dynamic when any direct child is a token; deeper descendants are not looked
        /// at.
        /// </summary>
        public bool Dynamic { get { return System.Linq.Enumerable.Any(Children, delegate (ExprNode c) { return c.IsToken; }); } }

        public int End;
        public int Depth;
        public string Raw;
        /// <summary>
        /// Defaults to true.
        /// </summary>
        public bool Closed = true;
        public System.Collections.Generic.List<ExprNode> Children = new System.Collections.Generic.List<ExprNode>();
    }
}
