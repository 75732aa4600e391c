/*
 * Keeps an in-memory, append-only list of execution records, one per tool run, each with its
 * arguments, result, before and after session states and rollback data. Callers add records in
 * execution order. The queries then count successful mutations, check whether a tool or capability
 * has ever succeeded, and extract the leading run of clean records that carry a request for
 * replay.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarsaLor
{
    /// <summary>
    /// Only StartedAtUtc has a default, taken when the record is constructed, so FinishedAtUtc
    /// stays DateTime.MinValue until it is set.
    /// </summary>
    internal sealed class CadExecutionRecord
    {
        public DateTime StartedAtUtc { get; set; } = DateTime.UtcNow;
        public DateTime FinishedAtUtc { get; set; }
        public string ToolName { get; set; }
        public string Capability { get; set; }
        public string ArgumentsJson { get; set; }
        public string ResultJson { get; set; }
        public bool Success { get; set; }
        public bool RolledBack { get; set; }
        public string FailureCategory { get; set; }
        public string RecoveryHint { get; set; }
        public CadSessionState Before { get; set; }
        public CadSessionState After { get; set; }
        public bool HasGeometricProgress { get; set; }
        public CadToolRequest Request { get; set; }
        public CadMutationReceipt Receipt { get; set; }
        public Guid TransactionId { get; set; }
        public CadRollbackStrategy RollbackStrategy { get; set; }
        public CadRollbackCertificationStatus RollbackCertificationStatus { get; set; }
        public bool Replayed { get; set; }
        public string PlanStepId { get; set; }
        public bool IsTerminalCommitGate { get; set; }
        public string TerminalPlanStepId { get; set; }
    }

    internal sealed class CadExecutionJournal
    {
        private readonly List<CadExecutionRecord> _records = new List<CadExecutionRecord>();
        /// <summary>
        /// Returns a read-only wrapper over the live list, so callers see later additions but
        /// cannot add or remove entries through it.
        /// </summary>
        public IList<CadExecutionRecord> Records { get { return _records.AsReadOnly(); } }
        /// <summary>
        /// Counts only successes that captured both a Before and an After state; a success missing
        /// either state is not counted.
        /// </summary>
        public int SuccessfulMutations { get { return _records.FindAll(r => r.Success && r.Before != null && r.After != null).Count; } }
        /// <summary>
        /// A null record is ignored rather than stored, so every stored entry is non-null.
        /// </summary>
        public void Add(CadExecutionRecord record) { if (record != null) _records.Add(record); }
        public bool HasSuccessfulCapability(string capability)
        {
            if (string.IsNullOrWhiteSpace(capability)) return false;
            return _records.Exists(r => r.Success && string.Equals(r.Capability, capability, StringComparison.OrdinalIgnoreCase));
        }
        public bool HasSuccessfulTool(string toolName)
        {
            if (string.IsNullOrWhiteSpace(toolName)) return false;
            return _records.Exists(r => r.Success && string.Equals(r.ToolName, toolName, StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// Stops at the first null, failed or rolled-back record, then drops records without a
        /// Request; for example success, success without request, failure, success yields only the
        /// first record.
        /// </summary>
        public IList<CadExecutionRecord> GetVerifiedReplayPrefix()
        {
            return _records
                .TakeWhile(record => record != null && record.Success && !record.RolledBack)
                .Where(record => record.Request != null)
                .ToList()
                .AsReadOnly();
        }
    }
}
