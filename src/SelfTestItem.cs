namespace zenrelin.S7Simulator
{
    /// <summary>One line of a self-test: its name, outcome and what was seen.</summary>
    public sealed class SelfTestItem
    {
        public string Name { get; set; }
        public bool Passed { get; set; }
        /// <summary>The check could not run here (its target or a prerequisite is absent).</summary>
        public bool Skipped { get; set; }
        public string Detail { get; set; }

        /// <summary>What the check observed; the same text as Detail.</summary>
        public string Observation
        {
            get { return Detail; }
            set { Detail = value; }
        }
    }
}
