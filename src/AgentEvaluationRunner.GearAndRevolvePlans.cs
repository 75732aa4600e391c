/*
 * Builds fixed CadTaskPlan fixtures for the agent evaluation and the helpers that score them. The
 * gear builder takes the engineering plan and replaces its step list with its own, and a flag
 * switches four details of that list. The revolve builder returns a plan whose steps are already
 * completed. Check records each assertion in the shared report, and HasDimension is a lookup such
 * assertions can use.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace GarsaLor
{
    internal static partial class AgentEvaluationRunner
    {
        /// <summary>
        /// With valid false, four things change: the base circle takes radius 0.026 instead of
        /// 0.0215, and the tooth sketch opens on Front instead of Top. That sketch also no longer
        /// depends on the base extrusion, and the tooth extrusion does not merge. The profile
        /// evidence is the same in both variants.
        /// </summary>
        private static CadTaskPlan BuildSpurGearFeatureStrategyPlan(bool valid)
        {
            var plan = BuildSpurGearEngineeringPlan(24, .002, 24, .048, .052, .043);
            // The 0.012 extrusion distances in the steps below match this 12 mm width.
            plan.Request += ", ancho 12 mm";
            double profileRadius = valid ? .0215 : .026;
            // Each step lists its predecessors in DependsOn, so the chain runs open, draw, close,
            // extrude, and then select and pattern. The radius uses the invariant culture so the
            // decimal separator stays a dot inside the JSON. With format "0.####", 0.0215 prints
            // as 0.0215.
            plan.Steps = new List<CadPlanStep>
            {
                new CadPlanStep { Id = "base_open", PreferredTool = "create_new_sketch", Arguments = JObject.Parse("{\"planeName\":\"Top\"}") },
                new CadPlanStep { Id = "base_circle", PreferredTool = "create_sketch_circle", Arguments = JObject.Parse("{\"centerX\":0,\"centerY\":0,\"pointX\":"+profileRadius.ToString("0.####",CultureInfo.InvariantCulture)+",\"pointY\":0}"), DependsOn = new List<string>{"base_open"} },
                new CadPlanStep { Id = "base_close", PreferredTool = "exit_sketch", DependsOn = new List<string>{"base_circle"} },
                new CadPlanStep { Id = "base", Description="Crear el cuerpo base o blank del engranaje.", PreferredTool = "create_extrusion", Arguments = JObject.Parse("{\"distance\":0.012,\"merge\":true}"), DependsOn = new List<string>{"base_close"} },
                new CadPlanStep { Id = "tooth_open", PreferredTool = "create_new_sketch", Arguments = JObject.Parse("{\"planeName\":\""+(valid?"Top":"Front")+"\"}"), DependsOn = valid?new List<string>{"base"}:new List<string>() },
                new CadPlanStep { Id = "profile", Description="Crear ambos flancos de involuta del diente.", ExpectedOutcome="Perfil de diente de involuta cerrado.", PreferredTool = "create_sketch_polyline", Arguments = BuildGearProfileEvidence(.026,.0215), DependsOn = new List<string>{"tooth_open"} },
                new CadPlanStep { Id = "tooth_close", PreferredTool = "exit_sketch", DependsOn = new List<string>{"profile"} },
                new CadPlanStep { Id = "tooth", Description="Extruir una unica semilla local de diente.", ExpectedOutcome="Un diente de involuta unido al cuerpo raiz.", PreferredTool = "create_extrusion", Arguments = JObject.Parse("{\"distance\":0.012,\"merge\":"+(valid?"true":"false")+"}"), DependsOn = new List<string>{"tooth_close"} },
                new CadPlanStep { Id = "select_tooth", PreferredTool = "select_last_feature", DependsOn = new List<string>{"tooth"} },
                new CadPlanStep { Id = "teeth", PreferredTool = "create_circular_feature_pattern", Arguments = JObject.Parse("{\"count\":24,\"total_angle_degrees\":360}"), DependsOn = new List<string>{"select_tooth"} }
            };
            return plan;
        }

        /// <summary>
        /// Every step is already Completed by its preferred tool, and the constraints give radii of
        /// 18 and 27 mm and an axial span of ±4 mm. The flag only chooses the construction axis: x
        /// 0 from y -0.05 to 0.05 when vertical, otherwise y 0 from x -0.05 to 0.05.
        /// </summary>
        private static CadTaskPlan BuildExplicitRevolvedRectanglePlan(bool verticalAxis)
        {
            var axis = verticalAxis
                ? JObject.Parse("{\"startX\":0,\"startY\":-0.05,\"endX\":0,\"endY\":0.05,\"construction\":true}")
                : JObject.Parse("{\"startX\":-0.05,\"startY\":0,\"endX\":0.05,\"endY\":0,\"construction\":true}");
            var plan = new CadTaskPlan
            {
                Request = "crea un perfil entre radio 18 mm y radio 27 mm, desde -4 mm hasta +4 mm, y revolucion 360 grados",
                OperationMode = CadTaskOperationMode.Modify,
                DocumentType = "part",
                Steps = new List<CadPlanStep>
                {
                    new CadPlanStep { Id = "axis", PreferredTool="create_sketch_line", Arguments=axis, Status=CadPlanStepStatus.Completed, CompletedByTool="create_sketch_line" },
                    new CadPlanStep { Id = "profile", PreferredTool="create_sketch_rectangle", Arguments=JObject.Parse("{\"corner1X\":-0.027,\"corner1Y\":-0.004,\"corner2X\":0,\"corner2Y\":0.004}"), Status=CadPlanStepStatus.Completed, CompletedByTool="create_sketch_rectangle" },
                    new CadPlanStep { Id = "cut", PreferredTool="create_revolved_cut", Arguments=JObject.Parse("{\"angle_degrees\":360}"), Status=CadPlanStepStatus.Completed, CompletedByTool="create_revolved_cut" }
                },
                Constraints = new List<CadPlanConstraint>
                {
                    new CadPlanConstraint { Name="inner_radius", SiValue=.018, Source="explicit" },
                    new CadPlanConstraint { Name="outer_radius", SiValue=.027, Source="explicit" },
                    new CadPlanConstraint { Name="profile_axis_min", SiValue=-.004, Source="explicit" },
                    new CadPlanConstraint { Name="profile_axis_max", SiValue=.004, Source="explicit" }
                }
            };
            return plan;
        }

        /// <summary>
        /// Names are compared ignoring case, and SiValue must lie within an absolute 1e-12 of the
        /// expected value. A null sequence or null entries count as no match and do not throw.
        /// </summary>
        private static bool HasDimension(IEnumerable<CadDimension> dimensions, string name, double expected) =>
            (dimensions ?? Enumerable.Empty<CadDimension>()).Any(dimension => dimension != null && string.Equals(dimension.Name, name, StringComparison.OrdinalIgnoreCase) && Math.Abs(dimension.SiValue - expected) < 1e-12);

        /// <summary>
        /// Total always goes up by one, and Passed goes up only when the assertion returns true. An
        /// exception is recorded as the name plus its message, so the checks after it still run.
        /// </summary>
        private static void Check(AgentEvaluationReport report, string name, Func<bool> assertion)
        {
            report.Total++;
            try { if (assertion()) report.Passed++; else report.Failures.Add(name); }
            catch (Exception ex) { report.Failures.Add(name + ": " + ex.Message); }
        }
    }
}
