/*
 * Declares the enums the CAD agent uses to label request intent, mutation effects, where a value
 * came from, units, plan step progress, tool risk and rollback handling. No member has an explicit
 * number, so each value is its position counted from zero. An unset field of any of these types
 * therefore takes the first member, and reordering members changes their numbers.
 */
using System.IO;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarsaLor
{
    internal enum CadMutationEffect
    {
        None,
        Document,
        Sketch,
        Body,
        Feature,
        View,
        File
    }

    /// <summary>
    /// Conversation is first, so an unset AgentRequestIntent reads as Conversation, not None, which
    /// sits last with value 4.
    /// </summary>
    internal enum AgentRequestIntent
    {
        Conversation,
        CadQuery,
        CadMutation,
        Ambiguous,
        None
    }

    internal enum CadValueSource
    {
        Explicit,
        Inferred,
        Standard,
        Calculated
    }

    internal enum CadUnitKind
    {
        Length,
        Angle,
        Count,
        Unknown
    }

    internal enum CadLengthUnit
    {
        Millimeter,
        Centimeter,
        Meter,
        Inch,
        Foot,
        FootInch,
        Yard,
        Micron,
        Nanometer,
        Mil
    }

    internal enum CadPlanStepStatus
    {
        Pending,
        InProgress,
        Completed,
        Failed,
        Skipped
    }

    internal enum CadToolRisk
    {
        ReadOnly,
        ReversibleMutation,
        FileSystem,
        Destructive,
        Mutating
    }

    /// <summary>
    /// An unset CadRollbackStrategy reads as Uncertified, its zero member.
    /// </summary>
    internal enum CadRollbackStrategy
    {
        Uncertified,
        NoRollbackNeeded,
        UndoGroup,
        SnapshotRequired,
        CompensatingAction
    }

    internal enum CadRollbackCertificationStatus
    {
        NotApplicable,
        Candidate,
        Certified,
        NotCertified
    }

    internal enum CadTaskOperationMode
    {
        Conversation,
        Inspect,
        Create,
        Modify,
        Delete,
        Export,
        Measure
    }
}
