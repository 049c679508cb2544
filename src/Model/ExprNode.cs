using System.Collections.Generic;
using System.Linq;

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
        public bool Dynamic { get { return Children.Any(c => c.IsToken); } }

        public int End;
        public int Depth;
        public string Raw;
        /// <summary>
        /// Defaults to true.
        /// </summary>
        public bool Closed = true;
        public List<ExprNode> Children = new List<ExprNode>();
    }
}
