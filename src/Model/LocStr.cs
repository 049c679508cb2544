namespace UIScriptingForEWP.Model
{
    /// <summary>
    /// A text that carries its own language lookup: a <see cref="Loc"/> id
    /// and its English fallback, looked up each time it is shown.
    /// </summary>
    internal readonly struct LocStr
    {
        /// <summary>The language file's id, or null for English only.</summary>
        public readonly string Id;

        /// <summary>The English text (and the fallback for a missing file).</summary>
        public readonly string En;

        /// <summary>A text from the <see cref="Loc" /> id, else English.</summary>
        public LocStr(string id, string en)
        {
            // A null id means Loc is never asked, so the English text is shown as is. A default
            // LocStr carries null for both fields.
            Id = id;
            En = en;
        }

        /// <summary>The text itself (<see cref="Loc.T" /> at print time), for string concatenation.</summary>
        public override string ToString() { return Id != null ? Loc.T(Id, En) : En; }

        /// <summary>The text itself (<see cref="Loc.T" /> at conversion time), for string concatenation.</summary>
        public static implicit operator string(LocStr s) { return s.Id != null ? Loc.T(s.Id, s.En) : s.En; }
    }
}
