/*
 * Holds one step of a CAD plan: what to do, which tool and arguments to prefer, which steps it
 * depends on, and its progress through execution.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace GarsaLor
{
    internal sealed class CadPlanStep
    {
        public string Id { get; set; }
        public string Phase { get; set; }
        public string Description { get; set; }
        public string Capability { get; set; }
        public string PreferredTool { get; set; }
        public JObject Arguments { get; set; } = new JObject();
        public List<string> DependsOn { get; set; } = new List<string>();
        public string ExpectedOutcome { get; set; }
        public string FallbackStrategy { get; set; }
        public string RequiredEntityType { get; set; }
        public string MissingSelectionCriterion { get; set; }
        /// <summary>
        /// The defaults describe a fresh step: required, alternative tools allowed, selection
        /// "resolved", status Pending and no attempts.
        /// </summary>
        public bool AllowAlternativeTool { get; set; } = true;
        public bool Required { get; set; } = true;
        public string SelectionStatus { get; set; } = "resolved";
        public List<string> Evidence { get; set; } = new List<string>();
        public CadPlanStepStatus Status { get; set; } = CadPlanStepStatus.Pending;
        public string CompletedByTool { get; set; }
        public int AttemptCount { get; set; }
        public string LastError { get; set; }
    }
}
