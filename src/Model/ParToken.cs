namespace UIScriptingForEWP.Model
{
    /// <summary>
    /// Where a '&lt;par0&gt;'-style token sits in a page's text and what it
    /// links to.
    /// </summary>
    internal sealed class ParToken
    {
        /// <summary>The token's '&lt;' position in the text.</summary>
        public int Start;

        /// <summary>The token's length, from '&lt;' through its '&gt;'.</summary>
        public int Length;

        /// <summary>The token exactly as written, e.g. "&lt;par0&gt;".</summary>
        public string Raw;

        /// <summary>The name the token links to.</summary>
        public string Name;

        /// <summary>Whether the token covers its index and every one after it.</summary>
        public bool Rest;

        /// <summary>A token that is not supported; it covers nothing.</summary>
        public bool Unsupported;

        /// <summary>The token's default value, or null.</summary>
        public string Default;

        /// <summary>Whether this token covers argument index i: its own index,
        /// every index from it on for a <see cref="Rest"/> token, or any index
        /// for a token without one that is not a <see cref="Rest"/> token.</summary>
        public bool Covers(int i) { return !Unsupported && (Index < 0 ? !Rest : Rest ? i >= Index : i == Index); }

        /// <summary>The argument index this token links to; -1 if
        /// <see cref="Name"/> is not one of them.</summary>
        public int Index = -1;
    }
}
