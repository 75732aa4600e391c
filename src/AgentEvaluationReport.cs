using System.Collections.Generic;

namespace GarsaLor
{
    /// <summary>Tally of named evaluation checks: how many ran, how many passed, and the failures.</summary>
    internal sealed class AgentEvaluationReport
    {
        public int Total { get; set; }
        public int Passed { get; set; }
        public List<string> Failures { get; } = new List<string>();
    }
}
