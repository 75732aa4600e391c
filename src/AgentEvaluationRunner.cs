/*
 * Supplies the data for evaluating a CAD agent: evaluation cases, tool catalogues and hand-built
 * task plans for sheet-metal, flange, gear and hole-pattern scenarios. Cases come from a JSON file
 * through LoadCases, and ExpandCases turns each one into several prompt variants. Every tool-set
 * builder follows the same order: it declares tools with a name and a mutating flag (a few also
 * get an argument hint), then attaches metadata derived from each finished tool. Each plan builder
 * returns a CadTaskPlan whose steps are linked by DependsOn ids, and its bool or numeric
 * parameters choose between plan variants. All members are static and share no state; numbers
 * built into JSON text use InvariantCulture so the text always has a decimal point.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace GarsaLor
{
    internal static partial class AgentEvaluationRunner
    {
        /// <summary>
        /// Returns the case list stored as a JSON array at path and never returns null. A blank
        /// path, a missing file, content that deserializes to null or any exception while reading
        /// or parsing all give an empty list, so a malformed file cannot be told apart from an
        /// empty one by the result alone.
        /// </summary>
        public static IList<AgentEvaluationCase> LoadCases(string path)
        {
            // The blank and existence checks run before any file access, so the path alone can
            // short-circuit to the empty result.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return new List<AgentEvaluationCase>();
            // The ?? covers JSON whose top-level value is the literal null; the bare catch takes
            // every exception from File.ReadAllText and from deserialization.
            try { return JsonConvert.DeserializeObject<List<AgentEvaluationCase>>(File.ReadAllText(path)) ?? new List<AgentEvaluationCase>(); }
            catch { return new List<AgentEvaluationCase>(); }
        }

        /// <summary>
        /// Turns each seed into four cases that differ only in a Spanish lead-in phrase and an id
        /// suffix. For example, seed Id "c1" with Prompt "crea un cubo" gives c1_v1 "crea un cubo",
        /// c1_v2 "Por favor, crea un cubo", c1_v3 "Necesito que crea un cubo" and c1_v4 "En una
        /// pieza nueva, crea un cubo". Three seeds give twelve cases, kept in seed order.
        /// </summary>
        public static IList<AgentEvaluationCase> ExpandCases(IList<AgentEvaluationCase> seeds)
        {
            var expanded = new List<AgentEvaluationCase>();
            // The empty first entry keeps the seed's own prompt as the _v1 case. The index of each
            // entry becomes the suffix number, so inserting a phrase anywhere but the end
            // renumbers the later variants.
            var variants = new[] { "", "Por favor, ", "Necesito que ", "En una pieza nueva, " };
            // A null seeds list is treated as empty and gives an empty result.
            foreach (var seed in seeds ?? new List<AgentEvaluationCase>())
            {
                for (int i = 0; i < variants.Length; i++)
                {
                    // The suffix is 1-based (i + 1). DocumentType, ExpectedCapabilities and
                    // Mutating are assigned from the seed, so only Id and Prompt change between
                    // variants.
                    expanded.Add(new AgentEvaluationCase
                    {
                        Id = seed.Id + "_v" + (i + 1),
                        Prompt = variants[i] + seed.Prompt,
                        DocumentType = seed.DocumentType,
                        ExpectedCapabilities = seed.ExpectedCapabilities,
                        Mutating = seed.Mutating
                    });
                }
            }
            return expanded;
        }

        /// <summary>
        /// Tool set for the separation scenario: part creation, base flange and offset plane are
        /// flagged mutating, while document info and rebuild are flagged non-mutating.
        /// </summary>
        private static AgentTool[] BuildSheetMetalSeparationTestTools()
        {
            var tools = new[]
            {
                new AgentTool { Name = "get_active_doc_info", Mutating = false },
                new AgentTool { Name = "create_new_part", Mutating = true },
                new AgentTool { Name = "sheet_metal_base_flange", Mutating = true },
                new AgentTool { Name = "create_offset_reference_plane", Mutating = true },
                new AgentTool { Name = "rebuild_model", Mutating = false }
            };
            // Metadata is attached only after each initializer has set Name and Mutating, so
            // FromTool receives the finished values. Every tool-set builder in this class repeats
            // this post-pass.
            foreach (var t in tools) t.Metadata = CadToolMetadata.FromTool(t);
            return tools;
        }

        /// <summary>
        /// Nine tools for the persistence scenario: creating parts and assemblies, save_as,
        /// flanges, component insertion and mates. activate_document_by_name and rebuild_model are
        /// the two flagged non-mutating.
        /// </summary>
        private static AgentTool[] BuildDocumentPersistenceTestTools()
        {
            var tools = new[]
            {
                new AgentTool { Name = "create_new_assembly", Mutating = true },
                new AgentTool { Name = "create_new_part", Mutating = true },
                new AgentTool { Name = "save_as", Mutating = true },
                new AgentTool { Name = "sheet_metal_base_flange", Mutating = true },
                new AgentTool { Name = "add_sheet_metal_edge_flange", Mutating = true },
                new AgentTool { Name = "activate_document_by_name", Mutating = false },
                new AgentTool { Name = "insert_assembly_component", Mutating = true },
                new AgentTool { Name = "create_assembly_mate", Mutating = true },
                new AgentTool { Name = "rebuild_model", Mutating = false }
            };
            foreach (var t in tools) t.Metadata = CadToolMetadata.FromTool(t);
            return tools;
        }

        /// <summary>
        /// Twelve tools for the mixed scenario. Three of them carry ArgsSchemaHint strings that
        /// show the expected argument shape with sample values, and their plane choices are spelled
        /// "Front|Top|Right". Lengths are in metres, as 0.18 pairs with 180 mm in the plan requests
        /// below.
        /// </summary>
        private static AgentTool[] BuildMixedSheetMetalComponentTestTools()
        {
            var tools = new[]
            {
                new AgentTool { Name = "get_active_doc_info", Mutating = false },
                new AgentTool { Name = "create_new_part", Mutating = true },
                new AgentTool { Name = "sheet_metal_base_flange", Mutating = true, ArgsSchemaHint = "{\"plane\":\"Front|Top|Right\",\"width\":0.1,\"height\":0.08,\"thickness\":0.001}" },
                new AgentTool { Name = "create_new_sketch", Mutating = true, ArgsSchemaHint = "{\"planeName\":\"Front|Top|Right\",\"name\":\"Profile\"}" },
                new AgentTool { Name = "create_sketch_rectangle", Mutating = true },
                new AgentTool { Name = "exit_sketch", Mutating = true },
                new AgentTool { Name = "create_extrusion", Mutating = true, ArgsSchemaHint = "{\"distance\":0.001,\"merge\":false}" },
                new AgentTool { Name = "inspect_part_faces", Mutating = false },
                new AgentTool { Name = "select_part_face", Mutating = false },
                new AgentTool { Name = "convert_to_sheet_metal", Mutating = true },
                new AgentTool { Name = "create_offset_reference_plane", Mutating = true },
                new AgentTool { Name = "rebuild_model", Mutating = false }
            };
            foreach (var tool in tools) tool.Metadata = CadToolMetadata.FromTool(tool);
            return tools;
        }

        /// <summary>
        /// Builds a strictly linear chain: document, base, open_lid, lid_profile, close_lid,
        /// solid_lid. Each step depends only on the one before it. The lid is made by a plain
        /// extrusion, and only convertLid adds a step that turns it into sheet metal. With false,
        /// the plan still carries the criterion that each component be real sheet metal.
        /// </summary>
        private static CadTaskPlan BuildMixedSheetMetalComponentPlan(bool convertLid)
        {
            // The base is 180 x 120 mm and 1.5 mm thick on Top. The lid rectangle, 0.182 x 0.122,
            // is 2 mm larger than the base in each direction, and its extrusion distance of 0.0015
            // equals the base thickness. merge false asks for the lid to stay its own body. The
            // lid sketch sits on the same Top plane as the base, with no offset.
            var steps = new List<CadPlanStep>
            {
                new CadPlanStep { Id = "document", PreferredTool = "create_new_part" },
                new CadPlanStep
                {
                    Id = "base",
                    PreferredTool = "sheet_metal_base_flange",
                    Arguments = Newtonsoft.Json.Linq.JObject.Parse("{\"plane\":\"Top\",\"width\":0.18,\"height\":0.12,\"thickness\":0.0015}"),
                    DependsOn = new List<string> { "document" }
                },
                new CadPlanStep
                {
                    Id = "open_lid",
                    PreferredTool = "create_new_sketch",
                    Arguments = Newtonsoft.Json.Linq.JObject.Parse("{\"planeName\":\"Top\",\"name\":\"LidProfile\"}"),
                    DependsOn = new List<string> { "base" }
                },
                new CadPlanStep
                {
                    Id = "lid_profile",
                    PreferredTool = "create_sketch_rectangle",
                    Arguments = Newtonsoft.Json.Linq.JObject.Parse("{\"width\":0.182,\"height\":0.122}"),
                    DependsOn = new List<string> { "open_lid" }
                },
                new CadPlanStep { Id = "close_lid", PreferredTool = "exit_sketch", DependsOn = new List<string> { "lid_profile" } },
                new CadPlanStep
                {
                    Id = "solid_lid",
                    PreferredTool = "create_extrusion",
                    Arguments = Newtonsoft.Json.Linq.JObject.Parse("{\"distance\":0.0015,\"merge\":false}"),
                    DependsOn = new List<string> { "close_lid" }
                }
            };
            // convert_lid depends on solid_lid, so it can only run once the extruded lid exists.
            // Its thickness and bend radius both equal the 1.5 mm base thickness.
            if (convertLid)
            {
                steps.Add(new CadPlanStep
                {
                    Id = "convert_lid",
                    PreferredTool = "convert_to_sheet_metal",
                    Arguments = Newtonsoft.Json.Linq.JObject.Parse("{\"thickness\":0.0015,\"bend_radius\":0.0015}"),
                    DependsOn = new List<string> { "solid_lid" }
                });
            }
            // OperationMode Create with DocumentType part matches the create_new_part step that
            // opens the chain. The acceptance criteria ask for two separate bodies that are each
            // real sheet metal.
            return new CadTaskPlan
            {
                Request = "crea una placa base de chapa con tapa desmontable",
                Objective = "Crear una placa base y una tapa como componentes independientes de chapa.",
                Intent = "La tapa debe ser desmontable, separada y conservar propiedades de chapa.",
                DesignStrategy = "Construir cada componente y verificar su naturaleza de chapa.",
                ReferenceStrategy = "Usar referencias nombradas con separacion medible.",
                OperationMode = CadTaskOperationMode.Create,
                DocumentType = "part",
                AcceptanceCriteria = new List<string> { "La placa base y la tapa deben ser cuerpos separados.", "Cada componente debe ser chapa real." },
                Steps = steps
            };
        }

        /// <summary>
        /// With separated true, the plan adds a named LidPlane 60 mm from Top and builds the lid on
        /// it. With false, the lid goes on Top, the same plane as the base. In both cases the lid
        /// is a second base flange that is 2 mm larger than the base in each direction (0.122 x
        /// 0.182 against 0.12 x 0.18).
        /// </summary>
        private static CadTaskPlan BuildDetachableSheetMetalPlan(bool separated)
        {
            // width and height are formatted with InvariantCulture because they are spliced into
            // JSON text. Under a culture with a decimal comma, plain ToString would write "0,12",
            // which breaks the JSON given to JObject.Parse.
            const double width = 0.12;
            const double height = 0.18;
            var steps = new List<CadPlanStep>
            {
                new CadPlanStep { Id = "document", PreferredTool = "create_new_part" },
                new CadPlanStep
                {
                    Id = "base",
                    PreferredTool = "sheet_metal_base_flange",
                    Arguments = Newtonsoft.Json.Linq.JObject.Parse("{\"plane\":\"Top\",\"width\":" + width.ToString(CultureInfo.InvariantCulture) + ",\"height\":" + height.ToString(CultureInfo.InvariantCulture) + ",\"thickness\":0.0015}"),
                    DependsOn = new List<string> { "document" }
                }
            };
            // lid_plane offsets 0.06 m (60 mm) from Top and names the new plane LidPlane. The lid
            // step below refers to that exact name, so the two strings must match.
            if (separated)
            {
                steps.Add(new CadPlanStep
                {
                    Id = "lid_plane",
                    PreferredTool = "create_offset_reference_plane",
                    Arguments = Newtonsoft.Json.Linq.JObject.Parse("{\"reference\":\"Top\",\"offset\":0.06,\"name\":\"LidPlane\"}"),
                    DependsOn = new List<string> { "base" }
                });
            }
            // The lid's plane and its dependency are both chosen from separated: LidPlane with
            // lid_plane, or Top with base. Changing one without the other would point the lid at a
            // plane that no earlier step created.
            steps.Add(new CadPlanStep
            {
                Id = "lid",
                PreferredTool = "sheet_metal_base_flange",
                Arguments = Newtonsoft.Json.Linq.JObject.Parse(
                    separated
                        ? "{\"plane\":\"LidPlane\",\"width\":0.122,\"height\":0.182,\"thickness\":0.0015}"
                        : "{\"plane\":\"Top\",\"width\":0.122,\"height\":0.182,\"thickness\":0.0015}"),
                DependsOn = new List<string> { separated ? "lid_plane" : "base" }
            });
            return new CadTaskPlan
            {
                Request = "crea una envolvente de chapa con tapa desmontable",
                Objective = "Crear dos componentes de chapa con una tapa realmente desmontable.",
                DesignStrategy = "Construir la envolvente y materializar la tapa como otro cuerpo disjunto.",
                ReferenceStrategy = "Usar planos nombrados y offsets verificables para separar los cuerpos.",
                OperationMode = CadTaskOperationMode.Create,
                DocumentType = "part",
                AcceptanceCriteria = new List<string>
                {
                    "La envolvente debe usar features de chapa.",
                    "La tapa debe existir como componente separado y desmontable."
                },
                Steps = steps
            };
        }

        /// <summary>
        /// Six tools, enough for every tool that the three perimeter-flange plans below name. Edge
        /// inspection and the three selection tools are flagged non-mutating; the edge flange is
        /// mutating.
        /// </summary>
        private static AgentTool[] BuildPerimeterFlangeTestTools()
        {
            var tools = new[]
            {
                new AgentTool { Name = "get_active_doc_info", Mutating = false },
                new AgentTool { Name = "inspect_part_edges", Mutating = false },
                new AgentTool { Name = "select_part_edge", Mutating = false },
                new AgentTool { Name = "select_sheet_metal_rim_edges", Mutating = false },
                new AgentTool { Name = "add_sheet_metal_edge_flange", Mutating = true },
                new AgentTool { Name = "rebuild_model", Mutating = false }
            };
            foreach (var tool in tools) tool.Metadata = CadToolMetadata.FromTool(tool);
            return tools;
        }

        /// <summary>
        /// Three-step chain: inspect_edges, select_edges, flanges. Mode Modify with no document
        /// step means the plan works on an existing part. selectedEdgeCount goes straight into the
        /// count for the longest-edge strategy, so 4 asks for the four longest edges and 2 for only
        /// two. The flanges are 0.02 m (20 mm) long at 90 degrees.
        /// </summary>
        private static CadTaskPlan BuildPerimeterFlangePlan(int selectedEdgeCount)
        {
            // Unlike the plans below, this flange step passes its angle as angle_degrees; the
            // topology and split plans use bend_angle_degrees.
            return new CadTaskPlan
            {
                Request = "agrega pestanas perimetrales a la chapa existente",
                Objective = "Crear pestanas en todo el perimetro requerido.",
                DesignStrategy = "Inspeccionar el contorno, seleccionar todas sus aristas y crear pestanas nativas.",
                ReferenceStrategy = "Usar criterios geometricos explicitos sobre aristas reales de la chapa.",
                OperationMode = CadTaskOperationMode.Modify,
                DocumentType = "part",
                AcceptanceCriteria = new List<string> { "Todo el perimetro debe quedar cubierto por pestanas de borde." },
                Steps = new List<CadPlanStep>
                {
                    new CadPlanStep { Id = "inspect_edges", PreferredTool = "inspect_part_edges" },
                    new CadPlanStep
                    {
                        Id = "select_edges",
                        PreferredTool = "select_part_edge",
                        Arguments = Newtonsoft.Json.Linq.JObject.Parse("{\"strategy\":\"longest\",\"count\":" + selectedEdgeCount.ToString(CultureInfo.InvariantCulture) + "}"),
                        DependsOn = new List<string> { "inspect_edges" }
                    },
                    new CadPlanStep
                    {
                        Id = "flanges",
                        PreferredTool = "add_sheet_metal_edge_flange",
                        Arguments = Newtonsoft.Json.Linq.JObject.Parse("{\"flange_length\":0.02,\"angle_degrees\":90}"),
                        DependsOn = new List<string> { "select_edges" }
                    }
                }
            };
        }

        /// <summary>
        /// Two steps: one picks the whole open rim, and one flange consumes that selection, so the
        /// perimeter is flanged in a single operation rather than side by side.
        /// </summary>
        private static CadTaskPlan BuildTopologyPerimeterFlangePlan()
        {
            return new CadTaskPlan
            {
                Request = "agrega pestanas perimetrales a la chapa existente",
                Objective = "Crear una pestana continua sobre el borde abierto completo.",
                DesignStrategy = "Resolver topologicamente el rim coplanar y plegarlo en una sola operacion.",
                ReferenceStrategy = "Descubrir el borde abierto sin depender de ejes globales.",
                OperationMode = CadTaskOperationMode.Modify,
                DocumentType = "part",
                AcceptanceCriteria = new List<string> { "Todo el perimetro abierto debe quedar cubierto." },
                Steps = new List<CadPlanStep>
                {
                    new CadPlanStep
                    {
                        // select_rim has no DependsOn and is the entry step. It asks for the outer
                        // boundary of body 0, with the reference resolved automatically rather
                        // than from a global axis.
                        Id = "select_rim",
                        PreferredTool = "select_sheet_metal_rim_edges",
                        Arguments = Newtonsoft.Json.Linq.JObject.Parse("{\"reference\":\"auto\",\"body_index\":0,\"boundary\":\"outer\"}")
                    },
                    new CadPlanStep
                    {
                        Id = "flange",
                        Description = "Crear una pestana perimetral continua.",
                        ExpectedOutcome = "Todo el perimetro abierto recibe una sola operacion de pestana.",
                        PreferredTool = "add_sheet_metal_edge_flange",
                        Arguments = Newtonsoft.Json.Linq.JObject.Parse("{\"flange_length\":0.02,\"bend_angle_degrees\":90}"),
                        DependsOn = new List<string> { "select_rim" }
                    }
                }
            };
        }

        /// <summary>
        /// Builds twelve steps in one chain: inspect_1, then for each side a select step and a
        /// flange step, with a fresh inspect between sides but none after the last side (inspect_1,
        /// select_1, flange_1, inspect_2, ..., select_4, flange_4). The result has four separate
        /// flange operations, one per side, in contrast with the single-operation wording of its
        /// request and acceptance criterion.
        /// </summary>
        private static CadTaskPlan BuildSplitPerimeterFlangePlan()
        {
            var steps = new List<CadPlanStep>
            {
                new CadPlanStep { Id = "inspect_1", PreferredTool = "inspect_part_edges" }
            };
            // last holds the id of the most recent step. Each new step depends on exactly that id,
            // which keeps the plan a single chain.
            string last = "inspect_1";
            // The sides are visited in the order x min, x max, y min, y max; each entry picks the
            // edge at one extreme of a global axis.
            var extremes = new[]
            {
                "{\"strategy\":\"extreme\",\"axis\":\"x\",\"side\":\"min\"}",
                "{\"strategy\":\"extreme\",\"axis\":\"x\",\"side\":\"max\"}",
                "{\"strategy\":\"extreme\",\"axis\":\"y\",\"side\":\"min\"}",
                "{\"strategy\":\"extreme\",\"axis\":\"y\",\"side\":\"max\"}"
            };
            for (int i = 0; i < extremes.Length; i++)
            {
                var selectId = "select_" + (i + 1).ToString(CultureInfo.InvariantCulture);
                var flangeId = "flange_" + (i + 1).ToString(CultureInfo.InvariantCulture);
                steps.Add(new CadPlanStep { Id = selectId, PreferredTool = "select_part_edge", Arguments = Newtonsoft.Json.Linq.JObject.Parse(extremes[i]), DependsOn = new List<string> { last } });
                steps.Add(new CadPlanStep { Id = flangeId, PreferredTool = "add_sheet_metal_edge_flange", Arguments = Newtonsoft.Json.Linq.JObject.Parse("{\"flange_length\":0.02,\"bend_angle_degrees\":90}"), DependsOn = new List<string> { selectId } });
                last = flangeId;
                // A new inspection follows every flange except the fourth, so each later selection
                // comes after a fresh look at the edges left by the previous flange.
                if (i < extremes.Length - 1)
                {
                    // i + 2 continues the numbering from inspect_1, giving inspect_2 to inspect_4.
                    var inspectId = "inspect_" + (i + 2).ToString(CultureInfo.InvariantCulture);
                    steps.Add(new CadPlanStep { Id = inspectId, PreferredTool = "inspect_part_edges", DependsOn = new List<string> { last } });
                    last = inspectId;
                }
            }
            return new CadTaskPlan
            {
                Request = "agrega una unica pestana perimetral continua a la chapa existente",
                Objective = "Crear una pestana en todo el perimetro.",
                DesignStrategy = "Seleccionar lados independientes y plegarlos por separado.",
                ReferenceStrategy = "Usar extremos geometricos de las aristas.",
                OperationMode = CadTaskOperationMode.Modify,
                DocumentType = "part",
                AcceptanceCriteria = new List<string> { "Todo el perimetro debe pertenecer a una misma operacion de pestana." },
                Steps = steps
            };
        }

        /// <summary>
        /// The caller passes in the derived diameters; the constraints only record them with their
        /// formula text. For example, z = 20 and m = 0.002 give d = 0.04, da = 0.044 and df =
        /// 0.035. patternCount is passed separately and is not derived from toothCount. Neither
        /// step has a DependsOn entry.
        /// </summary>
        private static CadTaskPlan BuildSpurGearEngineeringPlan(int toothCount, double moduleMeters, int patternCount, double pitchDiameter, double outerDiameter, double rootDiameter)
        {
            var plan = new CadTaskPlan();
            // The module is given in metres and shown in millimetres with at most three decimals:
            // 0.002 becomes "2" and 0.0025 becomes "2.5".
            plan.Request = "engranaje recto de " + toothCount.ToString(CultureInfo.InvariantCulture) + " dientes, modulo " + (moduleMeters * 1000).ToString("0.###", CultureInfo.InvariantCulture) + " mm";
            plan.Constraints = new List<CadPlanConstraint>
            {
                new CadPlanConstraint { Name = "pitch_diameter", SiValue = pitchDiameter, TextValue = "d=m*z", Source = "standard" },
                new CadPlanConstraint { Name = "outer_diameter", SiValue = outerDiameter, TextValue = "da=m*(z+2)", Source = "standard" },
                new CadPlanConstraint { Name = "root_diameter", SiValue = rootDiameter, TextValue = "df=m*(z-2.5)", Source = "standard" }
            };
            plan.Steps = new List<CadPlanStep>
            {
                new CadPlanStep
                {
                    // The profile gets radii, not diameters, so the outer and root diameters are
                    // halved here.
                    Id = "profile",
                    Description = "Crear ambos flancos de involuta del diente.",
                    ExpectedOutcome = "Perfil de diente de involuta cerrado.",
                    PreferredTool = "create_sketch_polyline",
                    Arguments = BuildGearProfileEvidence(outerDiameter / 2.0, rootDiameter / 2.0)
                },
                new CadPlanStep
                {
                    Id = "teeth",
                    PreferredTool = "create_circular_feature_pattern",
                    Arguments = Newtonsoft.Json.Linq.JObject.Parse("{\"count\":" + patternCount.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",\"total_angle_degrees\":360}")
                }
            };
            return plan;
        }

        /// <summary>
        /// Three tools for the bolt-circle plan: the base flange and the hole pattern are mutating,
        /// and rebuild is not.
        /// </summary>
        private static AgentTool[] BuildRectangularPatternContainmentTools()
        {
            var tools = new[]
            {
                new AgentTool { Name = "sheet_metal_base_flange", Mutating = true },
                new AgentTool { Name = "cut_circular_hole_pattern", Mutating = true },
                new AgentTool { Name = "rebuild_model", Mutating = false }
            };
            foreach (var t in tools) t.Metadata = CadToolMetadata.FromTool(t);
            return tools;
        }

        /// <summary>
        /// The hole step's description asks for a circular pattern centred in the plate, and its
        /// two parameters decide whether the holes stay inside the 180 x 120 mm plate. For example,
        /// a bolt circle of 0.1 m places the hole centres 50 mm from the pattern centre, and each 5
        /// mm hole reaches 2.5 mm beyond that.
        /// </summary>
        private static CadTaskPlan BuildRectangularPatternContainmentPlan(double boltCircleDiameter, double angularOffsetDegrees)
        {
            return new CadTaskPlan
            {
                Request = "crea una placa de chapa de 180 x 120 mm, espesor 1.5 mm, con cuatro agujeros de 5 mm",
                Objective = "Crear una placa rectangular con cuatro agujeros contenidos en el material.",
                DesignStrategy = "Crear la base de chapa y resolver un patron circular centrado dentro de su envolvente.",
                ReferenceStrategy = "Usar el plano de la base y su centro geometrico como referencias estables.",
                OperationMode = CadTaskOperationMode.Modify,
                DocumentType = "part",
                AcceptanceCriteria = new List<string>
                {
                    "La placa debe medir 180 x 120 mm y tener cuatro agujeros de 5 mm completamente contenidos."
                },
                Steps = new List<CadPlanStep>
                {
                    new CadPlanStep
                    {
                        // The base is 0.18 x 0.12 x 0.0015 on Front. The holes step builds its
                        // JObject from properties rather than parsing a string, so the double
                        // parameters need no culture formatting.
                        Id = "base",
                        Description = "Crear la base rectangular de chapa con las dimensiones solicitadas.",
                        PreferredTool = "sheet_metal_base_flange",
                        Arguments = Newtonsoft.Json.Linq.JObject.Parse("{\"plane\":\"Front\",\"width\":0.18,\"height\":0.12,\"thickness\":0.0015}")
                    },
                    new CadPlanStep
                    {
                        Id = "holes",
                        Description = "Cortar los cuatro agujeros mediante un patron circular centrado.",
                        PreferredTool = "cut_circular_hole_pattern",
                        Arguments = new Newtonsoft.Json.Linq.JObject
                        {
                            ["count"] = 4,
                            ["bolt_circle_diameter"] = boltCircleDiameter,
                            ["hole_diameter"] = 0.005,
                            ["angular_offset_degrees"] = angularOffsetDegrees,
                            ["plane"] = "Top Plane"
                        },
                        DependsOn = new List<string> { "base" }
                    }
                }
            };
        }

        /// <summary>
        /// Twelve tools covering the seed-and-pattern route: sketch, circle, cut, face inspection
        /// and selection, feature selection, axis and circular feature pattern.
        /// </summary>
        private static AgentTool[] BuildCircularFeaturePatternContainmentTools()
        {
            var tools = new[]
            {
                new AgentTool { Name = "sheet_metal_base_flange", Mutating = true },
                new AgentTool { Name = "create_new_sketch", Mutating = true },
                new AgentTool { Name = "create_sketch_circle", Mutating = true },
                new AgentTool { Name = "exit_sketch", Mutating = true },
                new AgentTool { Name = "create_cut_extrusion", Mutating = true },
                new AgentTool { Name = "inspect_part_faces", Mutating = false },
                new AgentTool { Name = "select_part_face", Mutating = false },
                new AgentTool { Name = "select_by_path", Mutating = false },
                new AgentTool { Name = "select_last_feature", Mutating = false },
                new AgentTool { Name = "insert_axis", Mutating = true },
                new AgentTool { Name = "create_circular_feature_pattern", Mutating = true },
                new AgentTool { Name = "rebuild_model", Mutating = false }
            };
            foreach (var tool in tools) tool.Metadata = CadToolMetadata.FromTool(tool);
            return tools;
        }

        /// <summary>
        /// Builds a single seed hole, an axis named PatternAxis and a circular pattern of that seed
        /// with four instances over 360 degrees, then a rebuild. With useAmbiguousCylindricalAxis,
        /// two face steps come before the axis and the axis depends on them instead of directly on
        /// the cut.
        /// </summary>
        private static CadTaskPlan BuildCircularFeaturePatternContainmentPlan(double centerX, double centerY, bool useAmbiguousCylindricalAxis)
        {
            // The base is 180 x 120 mm, 1.5 mm thick on Top. The seed circle has radius 0.0025, a
            // 5 mm hole, centred at (centerX, centerY). Its defining point lies 0.0025 along +X
            // from the centre, so it lies on the circle. The cut depth is 0.004, but through_all
            // is also set.
            var steps = new List<CadPlanStep>
            {
                new CadPlanStep
                {
                    Id = "base",
                    Description = "Crear el soporte rectangular de chapa.",
                    PreferredTool = "sheet_metal_base_flange",
                    Arguments = Newtonsoft.Json.Linq.JObject.Parse("{\"plane\":\"Top\",\"width\":0.18,\"height\":0.12,\"thickness\":0.0015}")
                },
                new CadPlanStep
                {
                    Id = "seed_sketch",
                    Description = "Abrir el croquis de la semilla.",
                    PreferredTool = "create_new_sketch",
                    Arguments = Newtonsoft.Json.Linq.JObject.Parse("{\"planeName\":\"Top\"}"),
                    DependsOn = new List<string> { "base" }
                },
                new CadPlanStep
                {
                    Id = "seed_circle",
                    Description = "Crear el circulo de cinco milimetros para el agujero semilla.",
                    PreferredTool = "create_sketch_circle",
                    Arguments = new Newtonsoft.Json.Linq.JObject
                    {
                        ["centerX"] = centerX,
                        ["centerY"] = centerY,
                        ["centerZ"] = 0,
                        ["radius"] = 0.0025,
                        ["pointX"] = centerX + 0.0025,
                        ["pointY"] = centerY,
                        ["pointZ"] = 0
                    },
                    DependsOn = new List<string> { "seed_sketch" }
                },
                new CadPlanStep { Id = "seed_close", Description = "Cerrar el croquis de la semilla.", PreferredTool = "exit_sketch", DependsOn = new List<string> { "seed_circle" } },
                new CadPlanStep
                {
                    Id = "seed_cut",
                    Description = "Crear un unico agujero semilla pasante.",
                    PreferredTool = "create_cut_extrusion",
                    Arguments = Newtonsoft.Json.Linq.JObject.Parse("{\"depth\":0.004,\"through_all\":true}"),
                    DependsOn = new List<string> { "seed_close" }
                }
            };
            // The optional branch inspects faces after the cut, then selects the largest
            // cylindrical face without appending to the selection.
            if (useAmbiguousCylindricalAxis)
            {
                steps.Add(new CadPlanStep { Id = "axis_faces", Description = "Inspeccionar caras despues de crear el agujero semilla.", PreferredTool = "inspect_part_faces", DependsOn = new List<string> { "seed_cut" } });
                steps.Add(new CadPlanStep { Id = "axis_face", Description = "Seleccionar de forma ambigua la cara cilindrica mayor.", PreferredTool = "select_part_face", Arguments = Newtonsoft.Json.Linq.JObject.Parse("{\"kind\":\"cylindrical\",\"strategy\":\"largest\",\"append\":false}"), DependsOn = new List<string> { "axis_faces" } });
            }
            // The axis is always named PatternAxis, and the pattern step's axis_name must match
            // that string. Its dependency is axis_face when the optional branch is present and
            // seed_cut otherwise.
            steps.Add(new CadPlanStep
            {
                Id = "axis",
                Description = "Crear el eje central nombrado del patron.",
                PreferredTool = "insert_axis",
                Arguments = Newtonsoft.Json.Linq.JObject.Parse("{\"name\":\"PatternAxis\",\"autoSize\":true}"),
                DependsOn = new List<string> { useAmbiguousCylindricalAxis ? "axis_face" : "seed_cut" }
            });
            // The axis step runs before this one, so the seed cut is no longer the newest feature
            // at this point, and the skip value of 1 is set against that order. Moving the axis
            // after this step would change which feature sits one back from the newest.
            steps.Add(new CadPlanStep
            {
                Id = "select_seed",
                Description = "Seleccionar la feature de corte semilla.",
                PreferredTool = "select_last_feature",
                Arguments = Newtonsoft.Json.Linq.JObject.Parse("{\"skip\":1,\"append\":false,\"mark\":0}"),
                DependsOn = new List<string> { "seed_cut", "axis" }
            });
            // The pattern depends on both select_seed and axis, so it needs the seed selected and
            // the named axis present. equal_spacing with 360 degrees and a count of 4 places the
            // copies 90 degrees apart.
            steps.Add(new CadPlanStep
            {
                Id = "pattern",
                Description = "Crear cuatro agujeros mediante una matriz circular completa.",
                PreferredTool = "create_circular_feature_pattern",
                Arguments = Newtonsoft.Json.Linq.JObject.Parse("{\"count\":4,\"total_angle_degrees\":360,\"axis_name\":\"PatternAxis\",\"equal_spacing\":true}"),
                DependsOn = new List<string> { "select_seed", "axis" }
            });
            // The verify step is the end of the chain and depends only on pattern.
            steps.Add(new CadPlanStep { Id = "verify", Description = "Reconstruir y verificar el resultado.", PreferredTool = "rebuild_model", DependsOn = new List<string> { "pattern" } });
            // The acceptance criterion asks for exactly four 5 mm holes inside the bracket, which
            // is the seed plus three pattern copies if the pattern count includes the seed.
            return new CadTaskPlan
            {
                Request = "crea una placa de chapa de 180 x 120 mm con cuatro agujeros de montaje de 5 mm",
                Objective = "Crear un soporte rectangular con cuatro agujeros completamente contenidos.",
                DesignStrategy = "Crear un agujero semilla real y repetir su feature alrededor del centro del soporte.",
                ReferenceStrategy = "Definir un eje estable normal al plano de la base.",
                OperationMode = CadTaskOperationMode.Modify,
                DocumentType = "part",
                AcceptanceCriteria = new List<string> { "Deben existir exactamente cuatro agujeros de 5 mm dentro del soporte." },
                Steps = steps
            };
        }

        /// <summary>
        /// Five tools for the explicit-circle route: sketch open and close, circle, cut and
        /// rebuild, with only rebuild flagged non-mutating.
        /// </summary>
        private static AgentTool[] BuildExplicitCircleHoleTools()
        {
            var tools = new[]
            {
                new AgentTool { Name = "create_new_sketch", Mutating = true },
                new AgentTool { Name = "create_sketch_circle", Mutating = true },
                new AgentTool { Name = "exit_sketch", Mutating = true },
                new AgentTool { Name = "create_cut_extrusion", Mutating = true },
                new AgentTool { Name = "rebuild_model", Mutating = false }
            };
            foreach (var t in tools) t.Metadata = CadToolMetadata.FromTool(t);
            return tools;
        }

        /// <summary>
        /// Each group adds seven steps: gN_open, four circles, gN_close and gN_cut. A final verify
        /// step is added after all groups, so groups = 1 gives eight steps and groups = 2 gives
        /// fifteen. Each group draws four circles, so groups = 2 yields eight circle steps against
        /// a request for four holes.
        /// </summary>
        private static CadTaskPlan BuildExplicitCircleHolePlan(int groups)
        {
            var steps = new List<CadPlanStep>();
            // lastGroupStep links groups: each group's open step depends on the previous group's
            // cut. Group 0 has no predecessor because the string is still empty.
            string lastGroupStep = "";
            for (int g = 0; g < groups; g++)
            {
                var prefix = "g" + g.ToString(System.Globalization.CultureInfo.InvariantCulture);
                var openId = prefix + "_open";
                var open = new CadPlanStep
                {
                    Id = openId,
                    PreferredTool = "create_new_sketch",
                    Arguments = Newtonsoft.Json.Linq.JObject.Parse("{\"planeName\":\"Top\"}")
                };
                // With groups of 0 or less the loop never runs, so steps ends up holding only
                // verify, whose dependency is the empty string.
                if (!string.IsNullOrWhiteSpace(lastGroupStep)) open.DependsOn.Add(lastGroupStep);
                steps.Add(open);
                string last = open.Id;
                // The four circles chain one after another. c < 2 picks X = -0.04 and c % 2 picks
                // the Y sign, giving (-0.04,-0.025), (-0.04,0.025), (0.04,-0.025) and
                // (0.04,0.025). That places 5 mm holes at the corners of an 80 x 50 mm rectangle
                // around the origin.
                for (int c = 0; c < 4; c++)
                {
                    var circleId = prefix + "_circle_" + c.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    steps.Add(new CadPlanStep
                    {
                        Id = circleId,
                        PreferredTool = "create_sketch_circle",
                        Arguments = new Newtonsoft.Json.Linq.JObject
                        {
                            ["centerX"] = (c < 2 ? -0.04 : 0.04),
                            ["centerY"] = (c % 2 == 0 ? -0.025 : 0.025),
                            ["radius"] = 0.0025
                        },
                        DependsOn = new List<string> { last }
                    });
                    last = circleId;
                }
                var closeId = prefix + "_close";
                steps.Add(new CadPlanStep { Id = closeId, PreferredTool = "exit_sketch", DependsOn = new List<string> { last } });
                // The cut id is stored before the step is added, so the next group and the final
                // verify can depend on it.
                lastGroupStep = prefix + "_cut";
                steps.Add(new CadPlanStep
                {
                    Id = lastGroupStep,
                    PreferredTool = "create_cut_extrusion",
                    Arguments = Newtonsoft.Json.Linq.JObject.Parse("{\"through_all\":true}"),
                    DependsOn = new List<string> { closeId }
                });
            }
            // The verify step also carries Phase "verify", which none of the other steps in this
            // file set.
            steps.Add(new CadPlanStep { Id = "verify", Phase = "verify", PreferredTool = "rebuild_model", DependsOn = new List<string> { lastGroupStep } });
            return new CadTaskPlan
            {
                Request = "crea cuatro agujeros de montaje de 5 mm",
                Objective = "Crear exactamente cuatro agujeros de montaje.",
                DesignStrategy = "Crear perfiles circulares acotados y consumirlos en cortes.",
                ReferenceStrategy = "Usar caras planas estables.",
                OperationMode = CadTaskOperationMode.Modify,
                DocumentType = "part",
                AcceptanceCriteria = new List<string> { "Deben existir exactamente cuatro agujeros de 5 mm." },
                Steps = steps
            };
        }

        /// <summary>
        /// Returns a closed 12-point polyline for one tooth. Six points run from the root radius to
        /// the outer radius at angles from 0.02 to 0.08 rad, and then the same radii run back at
        /// the negated angles. Both radius and angle change linearly with t, in steps of 0.2.
        /// </summary>
        private static Newtonsoft.Json.Linq.JObject BuildGearProfileEvidence(double outerRadius, double rootRadius)
        {
            var points = new Newtonsoft.Json.Linq.JArray();
            const int segments = 5;
            // For i = 0 to 5, t runs 0, 0.2, ..., 1. For example, with root 0.0175 and outer
            // 0.022, i = 0 gives r = 0.0175 at 0.02 rad and i = 5 gives r = 0.022 at 0.08 rad.
            for (int i = 0; i <= segments; i++)
            {
                double t = (double)i / segments;
                double r = rootRadius + (outerRadius - rootRadius) * t;
                double theta = 0.02 + t * 0.06;
                points.Add(new Newtonsoft.Json.Linq.JArray(r * Math.Cos(theta), r * Math.Sin(theta), 0));
            }
            // El flanco derecho espejado regresa hacia la raiz; el perfil queda cerrado.
            for (int i = segments; i >= 0; i--)
            {
                // The second loop counts down, so the polyline goes out along the positive-angle
                // flank and comes back along the negative-angle flank. The tip points at ±0.08 rad
                // are adjacent, and the two root points at ±0.02 rad are the first and last
                // points.
                double t = (double)i / segments;
                double r = rootRadius + (outerRadius - rootRadius) * t;
                double theta = -(0.02 + t * 0.06);
                points.Add(new Newtonsoft.Json.Linq.JArray(r * Math.Cos(theta), r * Math.Sin(theta), 0));
            }
            // closed true asks for the last point, at the root on the negative side, to be joined
            // back to the first.
            return new Newtonsoft.Json.Linq.JObject { ["points"] = points, ["closed"] = true };
        }
    }
}
