/*
 * Exercises the AI agent end to end against a SolidWorks application opened by
 * TestEnvironment.OpenApp, with or without a model file. Some tests drive an AIAgentEngine through
 * whole chat turns against the LLM server at LlmServer.Url, and others call single
 * SolidWorksAgentToolset tools directly. Engine and Toolset both give the toolset a Windows Forms
 * control with a created handle as its UI synchronizer. Every task is therefore pumped to
 * completion with Ui.PumpUntil before Wait or Result is read. Tool results are read as JObjects
 * with ok, error and data fields. Engine tests read History, CurrentPlan, LastRunSucceeded,
 * LastRunSummary and a log filled by the engine's callbacks.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using GarsaLor;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;
using Xunit;

namespace AlredexTools.Tests
{
    public class AgentTests
    {
        /// <summary>An engine as the task pane builds it: the toolset on the application, the provider (Ollama unless named) at the stand-in LLM server.</summary>
        static AIAgentEngine Engine(SldWorks app, List<string> log, bool confirm = false, string provider = "ollama")
        {
            // CreateControl forces the window handle into existence; without a handle, Invoke or
            // BeginInvoke on the control throws, so the toolset could not marshal work through it.
            var uiSync = new Control();
            uiSync.CreateControl();
            // The toolset reads the application through a getter, and the provider is looked up by
            // name on each call. confirm arrives as the last getter and is true only in the test
            // that also sets NeedsConfirmation.
            var engine = new AIAgentEngine(new SolidWorksAgentToolset(uiSync, () => app), () => AIProviderRegistry.Get(provider),
                () => "standin-chat", () => "", () => LlmServer.Url, () => 12, () => confirm);
            // The "tool: ", "result: " and "error: " prefixes are what the tests match with
            // StartsWith("tool:") and Contains("tool: create_new_part").
            engine.OnToolInvocation = (t, a) => log.Add("tool: " + t);
            engine.OnToolResult = (t, r) => log.Add("result: " + t + " " + r);
            engine.OnError = e => log.Add("error: " + e);
            return engine;
        }

        static void Run(AIAgentEngine engine, string text)
        {
            engine.AppendUserMessage(text);
            var task = engine.RunTurnAsync(CancellationToken.None);
            // The turn gets a pump limit of 60000, larger than the default that Execute relies on,
            // because a full turn can run several tools.
            Ui.PumpUntil(() => task.IsCompleted, 60000);
            // Once the task has completed, Wait rethrows any exception of the turn as an
            // AggregateException and so fails the test.
            task.Wait();
        }

        static JObject Execute(SolidWorksAgentToolset toolset, string tool, string args)
        {
            // Find looks the tool up by its wire name, and the arguments are parsed from the same
            // JSON text a model would send.
            var task = toolset.Find(tool).ExecuteAsync(JObject.Parse(args), CancellationToken.None);
            Ui.PumpUntil(() => task.IsCompleted);
            // FromObject turns the tool's result object into JSON, so callers can index "ok",
            // "error" and "data" and use SelectToken paths.
            return JObject.FromObject(task.Result);
        }

        static SolidWorksAgentToolset Toolset(SldWorks app)
        {
            var uiSync = new Control();
            uiSync.CreateControl();
            return new SolidWorksAgentToolset(uiSync, () => app);
        }

        [Fact]
        public void AConversationIsAnsweredThroughTheProviderAndLeavesTheModelAlone()
        {
            var app = TestEnvironment.OpenApp(out _, "eje.sldprt");
            var log = new List<string>();
            var engine = Engine(app, log);
            Run(engine, "hola, que tal estas hoy");
            Assert.Equal("hola, que tal estas hoy", engine.History.Last().Content);
            Assert.DoesNotContain(log, l => l.StartsWith("tool:"));
            // A false save flag means the part has no unsaved change, so the chat turn did not
            // touch the model.
            Assert.False(((ModelDoc2)app.ActiveDoc).GetSaveFlag());
        }

        [Fact]
        public void ACadTaskIsPlannedRunVerifiedAndReported()
        {
            var app = TestEnvironment.OpenApp(out _);
            var log = new List<string>();
            var engine = Engine(app, log);
            Run(engine, "crea una pieza nueva con create_new_part");

            Assert.True(engine.LastRunSucceeded, engine.LastRunSummary);
            // Single throws unless exactly one completed step names a tool, so a plan that ran
            // extra tools also fails here.
            Assert.Equal("create_new_part", engine.CurrentPlan.Steps.Single(s => s.Status == CadPlanStepStatus.Completed && s.PreferredTool != null).PreferredTool);
            var part = (ModelDoc2)app.ActiveDoc;
            // ModelDoc2.GetType returns the document type as an int, compared with swDocPART (1 in
            // the stub).
            Assert.Equal((int)SolidWorks.Interop.swconst.swDocumentTypes_e.swDocPART, part.GetType());
            Assert.Contains("tool: create_new_part", log);
            Assert.Contains(engine.History, m => m.Role == AIRole.Assistant && m.Content.Contains("verificada"));
        }

        [Fact]
        public void ARefusedConfirmationStopsTheMutatingTool()
        {
            var app = TestEnvironment.OpenApp(out _);
            var log = new List<string>();
            var engine = Engine(app, log, confirm: true);
            var asked = new List<string>();
            engine.NeedsConfirmation = (tool, args) => { asked.Add(tool); return Task.FromResult(false); };
            Run(engine, "crea una pieza nueva con create_new_part");

            // The callback is asked exactly once, for create_new_part. Refusing it leaves
            // ActiveDoc null, because OpenApp was given no file to open.
            Assert.Equal(new[] { "create_new_part" }, asked);
            Assert.Null(app.ActiveDoc);
            Assert.False(engine.LastRunSucceeded);
            Assert.Contains("Cancelada por el usuario.", engine.LastRunSummary);
        }

        [Fact]
        public void AnInspectOnlyTaskRefusesAMutatingTool()
        {
            var app = TestEnvironment.OpenApp(out _, "eje.sldprt");
            var toolset = Toolset(app);
            var plan = CadTaskPlan.CreateFallback("cuantas operaciones tiene la pieza");
            // Forcing Inspect mode makes the same plan refuse create_extrusion while still
            // allowing the read-only get_active_doc_info.
            plan.OperationMode = CadTaskOperationMode.Inspect;
            var state = CadSessionState.Capture(app, false);
            var policy = new CadExecutionPolicy();
            Assert.False(policy.Validate(toolset.Find("create_extrusion"), plan, state).Allowed);
            Assert.True(policy.Validate(toolset.Find("get_active_doc_info"), plan, state).Allowed);
        }

        [Fact]
        public void ToolsReadAndChangeTheModel()
        {
            var app = TestEnvironment.OpenApp(out string folder, "eje.sldprt");
            var toolset = Toolset(app);

            var tree = Execute(toolset, "get_textual_feature_tree", "{}");
            Assert.Equal(new[] { "Croquis1", "Saliente-Extruir1" }, tree["data"]["features"].Select(f => (string)f["name"]));
            var mass = Execute(toolset, "get_mass_properties", "{}");
            // The third argument is the number of decimal places compared, here 6.
            Assert.Equal(1.116836, (double)mass["data"]["mass"], 6);
            Assert.Equal("AISI 304", (string)Execute(toolset, "get_current_materials", "{}")["data"]["material"]);

            string copy = Path.Combine(folder, "eje-copia.sldprt");
            // Backslashes become forward slashes because a lone backslash inside a JSON string
            // literal is an escape and would break JObject.Parse. The document then reports the
            // copy's path, in its backslash form, as its own.
            Assert.True((bool)Execute(toolset, "save_as", "{\"path\":\"" + copy.Replace("\\", "/") + "\"}")["ok"]);
            Assert.True(File.Exists(copy));
            Assert.Equal(copy, ((ModelDoc2)app.ActiveDoc).GetPathName());
        }

        [Theory]
        [InlineData("eje.sldprt", "get_sketch_features", "{}", "data.sketches[0].name", "Croquis1")]
        [InlineData("eje.sldprt", "rename_document", "{\"new_name\":\"eje-b\"}", "data.newPath", "eje-b.sldprt")]
        [InlineData("eje.sldprt", "inspect_part_faces", "{}", "data.faces[0].kind", "cylindrical")]
        [InlineData("chapa.sldprt", "inspect_sheet_metal", "{}", "data.thickness_mm", "2")]
        [InlineData("soporte.slddrw", "inspect_drawing", "{}", "data.sheets[1]", "Hoja2")]
        public void EachToolsetAreaRunsOnTheStandIn(string model, string tool, string args, string path, string expected)
        {
            // A fresh application and toolset are opened for each row, so the rows do not share
            // document state.
            var result = Execute(Toolset(TestEnvironment.OpenApp(out _, model)), tool, args);
            Assert.True((bool)result["ok"], (string)result["error"]);
            // EndsWith lets a full path such as data.newPath match on its file name alone. Numeric
            // fields are compared as their string form, for example thickness_mm "2".
            Assert.EndsWith(expected, (string)result.SelectToken(path));
        }

        [Theory]
        [InlineData("ollama")]
        [InlineData("custom")]
        public void ANamedBuildRunsThroughTheEngineIntoANewPart(string provider)
        {
            var app = TestEnvironment.OpenApp(out _);
            var log = new List<string>();
            var engine = Engine(app, log, provider: provider);
            // The same request runs once through each provider name, so both providers must yield
            // the same three-step plan.
            Run(engine, "crea una pieza nueva con create_new_part, luego sketch_rectangle 0.1 0.05 y extrude_boss 0.02");

            Assert.True(engine.LastRunSucceeded, engine.LastRunSummary);
            Assert.Contains("verificada", engine.LastRunSummary);
            Assert.Equal(new[] { "create_new_part", "sketch_rectangle", "extrude_boss" }, engine.CurrentPlan.Steps.Select(s => s.PreferredTool));
            var toolset = Toolset(app);
            var tree = Execute(toolset, "get_textual_feature_tree", "{}");
            // The first four entries of the new part's tree come before the user features and are
            // skipped.
            Assert.Equal(new[] { "Sketch1", "Boss-Extrude1" }, tree["data"]["features"].Select(f => (string)f["name"]).Skip(4));
            Assert.Equal(1, CadSessionState.Capture(app, false).BodyCount);
            // 0.1 × 0.05 × 0.02 = 0.0001 cubic metres, and × 1000 gives an expected mass of 0.1,
            // compared to 9 decimal places.
            Assert.Equal(0.1 * 0.05 * 0.02 * 1000, (double)Execute(toolset, "get_mass_properties", "{}")["data"]["mass"], 9);
        }

        [Fact]
        public void AFailedStepIsRepairedOnceAndTheTaskEndsWithTheToolsError()
        {
            var app = TestEnvironment.OpenApp(out _);
            var log = new List<string>();
            var engine = Engine(app, log);
            Run(engine, "crea una pieza nueva con create_new_part, luego sketch_rectangle 0.1 0.05 y extrude_boss 0.02");
            var progress = new List<string>();
            // The handler is attached only after the first run, so progress holds only the second
            // run's stages.
            engine.OnProgressUpdated = (stage, done, total) => progress.Add(stage);
            Run(engine, "crea una pieza nueva con create_new_part, luego sketch_rectangle 0.1 0.05 y extrude_boss 0.02");

            // Single with a value requires exactly one "Plan reajustado" stage, that is, one
            // replanning.
            Assert.Single(progress, "Plan reajustado");
            Assert.Equal(new[] { "create_new_part", "save_as" }, engine.CurrentPlan.Steps.Select(s => s.PreferredTool));
            Assert.False(engine.LastRunSucceeded);
            // The repaired plan of create_new_part then save_as stops because Pieza1, built by the
            // first run, still has unsaved changes. Pieza1 stays the active document.
            Assert.StartsWith("El documento 'Pieza1' tiene cambios sin guardar", engine.LastRunSummary);
            Assert.Equal("Pieza1", ((ModelDoc2)app.ActiveDoc).GetTitle());
        }

        [Fact]
        public void ADocumentWhoseSaveFailsIsNotClosed()
        {
            var app = TestEnvironment.OpenApp(out string folder, "eje.sldprt");
            var doc = (ModelDoc2)app.ActiveDoc;
            // Adding a text property (type 30, option 1 in the stub enums) marks the document as
            // changed, so closing it must try to save first.
            doc.Extension.get_CustomPropertyManager("").Add3("Revision", 30, "B", 1);
            // The folder it was opened from is gone, as when a network drive drops.
            Directory.Delete(folder, true);
            var result = Execute(Toolset(app), "close_active_doc", "{}");

            Assert.False((bool)result["ok"]);
            Assert.Same(doc, app.ActiveDoc);
            // The failed close leaves the same document active and still marked as changed.
            Assert.True(doc.GetSaveFlag());
        }

        [Fact]
        public void AHolePatternWhoseHolesOverlapIsRefused()
        {
            var app = TestEnvironment.OpenApp(out _);
            var toolset = Toolset(app);
            Execute(toolset, "create_new_part", "{}");
            // Six holes of 60 mm on a 100 mm circle: the centres are 50 mm apart.
            var result = Execute(toolset, "cut_circular_hole_pattern", "{\"count\":6,\"bolt_circle_diameter\":0.1,\"hole_diameter\":0.06}");
            Assert.StartsWith("Los agujeros se solaparian", (string)result["error"]);
        }

        [Fact]
        public void PlainRequestsAreReadByTheAgentsRules()
        {
            // A question grants no authority to change the model.
            Assert.NotEqual(AgentRequestIntent.CadMutation, CadIntentClassifier.Classify("¿lo quiero con un agujero de 5 mm?"));
            // "macizo" is a word, not metres; the tooth narrows from the pitch circle to the tip.
            string context = CadEngineeringKnowledge.BuildPlanningContext("engranaje recto de 20 dientes modulo 2 macizo");
            // With module 2 mm and 20 teeth, d = 2 × 20 = 40 mm, written as 0.04 m.
            Assert.Contains("d=m*z=0.04 m", context);
            // The text after the involute_profile_points_si= marker, up to the next newline, is a
            // JSON array of [x, y] points.
            var points = JArray.Parse(context.Split(new[] { "involute_profile_points_si=" }, System.StringSplitOptions.None)[1].Split('\n')[0].Trim());
            // Points 1 to 9 run up one flank, from the base circle to the tip.
            var angles = points.Select(p => System.Math.Atan2((double)p[1], (double)p[0])).ToList();
            Assert.True(angles[9] < angles[1], string.Join(", ", angles));
        }

        [Fact]
        public void ThreadSpecificationsResolveFromTheStandardsOrAreRefused()
        {
            var toolset = Toolset(TestEnvironment.OpenApp(out _));
            var coarse = Execute(toolset, "resolve_thread_specification", "{\"designation\":\"M20\"}");
            // M20 resolves to its coarse pitch of 2.5 mm, and the normalized callout states that
            // pitch explicitly.
            Assert.Equal(2.5, (double)coarse["data"]["pitch_mm"], 6);
            Assert.Equal("M20x2.5", (string)coarse["data"]["normalized_callout"]);
            var unified = Execute(toolset, "resolve_thread_specification", "{\"designation\":\"1/4-20 UNC\",\"gender\":\"internal\"}");
            // 1/4-20 UNC has 20 threads per inch, so the pitch is 0.0254 / 20 = 0.00127 m,
            // compared to 9 decimal places.
            Assert.Equal(0.0254 / 20, (double)unified["data"]["pitch_m"], 9);
            Assert.Equal("Internal", (string)unified["data"]["gender"]);
            var unknown = Execute(toolset, "resolve_thread_specification", "{\"designation\":\"Q7 rara\"}");
            // An unrecognized designation gives ok false, with an error that quotes the
            // designation back.
            Assert.False((bool)unknown["ok"]);
            Assert.Contains("Q7 rara", (string)unknown["error"]);
        }

        [Fact]
        public void ApiGatewayRegressionChecksAllPass()
        {
            var report = new AgentEvaluationReport();
            AgentApiGatewayRegressionTests.Append(report);
            // More than ten checks must have run, so an empty report cannot pass, and any failures
            // are joined into the assertion message.
            Assert.True(report.Total > 10);
            Assert.True(report.Failures.Count == 0, string.Join("\n", report.Failures));
        }
    }
}
