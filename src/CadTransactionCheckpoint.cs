/*
 * Carries one transaction checkpoint: the document and sketch state recorded at checkpoint time,
 * the chosen rollback strategy and certification, optional snapshot details, and flags for undo
 * recording, commit and rollback progress. Each instance gets its own Id and creation time. The
 * feature name set and the named dimension dictionary start empty and compare keys without regard
 * to case.
 */
using System;
using System.Collections.Generic;

namespace GarsaLor
{
    internal sealed class CadTransactionCheckpoint
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
        public string ToolName { get; set; }
        public bool HadActiveDocument { get; set; }
        public string DocumentTitle { get; set; }
        public string DocumentPath { get; set; }
        public int DocumentType { get; set; }
        public bool DocumentWasDirty { get; set; }
        public int BodyCount { get; set; }
        public string Scope { get; set; }
        public bool HadActiveSketch { get; set; }
        public string ActiveSketchName { get; set; }
        public bool IsTaskScope { get; set; }
        public string CertificationScope { get; set; }
        public CadSessionState BaselineState { get; set; }
        public string BaselineSignature { get; set; }
        public HashSet<string> FeatureNames { get; set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// These defaults equal the fallback that CadRollbackCertification.Resolve returns for an
        /// unknown mutating tool, so a checkpoint whose strategy is never set reads as an
        /// uncertified candidate.
        /// </summary>
        public CadRollbackStrategy RollbackStrategy { get; set; } = CadRollbackStrategy.Uncertified;
        public CadRollbackCertificationStatus CertificationStatus { get; set; } = CadRollbackCertificationStatus.Candidate;
        public string MetricScrewStateJson { get; set; }
        public Dictionary<string, double> NamedDimensionValues { get; set; } = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        public string SnapshotPath { get; set; }
        public string SnapshotMethod { get; set; }
        public string SnapshotSha256 { get; set; }
        /// <summary>
        /// Stored as a long tick count rather than a DateTime, and zero until it is set.
        /// </summary>
        public long SnapshotSourceLastWriteTimeUtcTicks { get; set; }
        public CadDocumentRevisionToken CreatedDocumentRevision { get; set; }
        public bool SnapshotCreated { get; set; }
        public long SnapshotBytes { get; set; }
        public double SnapshotElapsedMilliseconds { get; set; }
        public bool UndoRecordingStarted { get; set; }
        public bool UndoRecordingFinished { get; set; }
        public int CommittedUndoGroups { get; set; }
        public bool Committed { get; set; }
        public bool RollbackAttempted { get; set; }
        public bool RolledBack { get; set; }
        public bool RestoredFromSnapshot { get; set; }
    }
}
