/*
 * Runs a batch of named regression checks against an AgentEvaluationReport. Each check is a
 * delegate that builds fixtures for one component and returns true when that component behaves as
 * expected. The components covered are the SolidWorks API bridge, the safety and execution
 * policies, the planner, the agent engine and the verification service. Check runs every delegate,
 * counts a true result as passed, and records a false result or a thrown exception as a failure
 * entry, so one failing check never stops the rest. The private helpers build the shared fixtures:
 * a bridge with no application object, a two-step catalog-then-invoke plan, a baseline part state,
 * and JSON clones that each check can change on its own.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarsaLor {
    /// <summary>
    /// Keeps no state of its own, so each call to Append adds all 25 checks to the given report
    /// again and raises Total by 25.
    /// </summary>
    internal static class AgentApiGatewayRegressionTests {
        /// <summary>
        /// The order of the Check calls fixes the order in which failures appear in
        /// report.Failures. Each check builds its own fixtures, so no check depends on another
        /// check's outcome.
        /// </summary>
        internal static void Append(AgentEvaluationReport report) {
            Check(report, "api_context_identity_is_stable_across_repeated_com_identity_reads", delegate {
                // Two distinct plain objects are enough here, because the check only compares the
                // identity strings produced for them.
                object first = new object(); var second = new object();
                string a = SolidWorksApiBridge.StableComIdentity(first); string again = SolidWorksApiBridge.StableComIdentity(first); string b = SolidWorksApiBridge.StableComIdentity(second);
                // Passes only when the identity is non-blank, two reads of the same object give
                // equal strings under ordinal comparison, and a different object gets a different
                // string.
                return !string.IsNullOrWhiteSpace(a) && string.Equals(a, again, StringComparison.Ordinal) && !string.Equals(a, b, StringComparison.Ordinal);
            });
            Check(report, "api_catalog_publishes_real_inout_parameter_as_ref", delegate {
                // Asks for methods of ISurface named MakeIsoCurve2, with at most 10 results.
                // ToObject accepts either a JObject result or any object that JObject.FromObject
                // can serialise.
                var b = NewBridge(); var catalog = ToObject(b.Catalog(JObject.Parse("{\"type\":\"ISurface\",\"query\":\"MakeIsoCurve2\",\"kind\":\"methods\",\"limit\":10}")));
                // Picks the member whose name matches exactly under ordinal comparison. If the
                // data or members node is missing, the null-conditional chain yields null, which
                // fails the check instead of throwing.
                var data = catalog["data"] as JObject; var member = (data?["members"] as JArray)?.OfType<JObject>().FirstOrDefault(item => string.Equals(item.Value<string>("name"), "MakeIsoCurve2", StringComparison.Ordinal));
                // Expects the published signature to show the in/out parameter as "ref double
                // UvValue" and a non-blank catalog_token. An absent signature becomes an empty
                // string, so Contains fails rather than throwing.
                return catalog.Value<bool?>("ok") == true && member != null && (member.Value<string>("signature") ?? "").Contains("ref double UvValue") && !string.IsNullOrWhiteSpace(data.Value<string>("catalog_token"));
            });
            Check(report, "api_named_arguments_bind_real_inout_parameter", delegate {
                // Takes the first reflected MakeIsoCurve2 method from the real interop interface;
                // First throws, and so fails the check, if no such method exists.
                var b = NewBridge(); var method = typeof(SolidWorks.Interop.sldworks.ISurface).GetMethods().First(item => string.Equals(item.Name, "MakeIsoCurve2", StringComparison.Ordinal));
                // Binds named arguments only, with an empty positional array. The keys "uOrV" and
                // "UVVALUE" differ in case from the parameter names UorV and UvValue used
                // elsewhere in this file, so binding is expected to ignore case.
                bool built = b.TryBuildArguments(method.GetParameters(), new JArray(), JObject.Parse("{\"uOrV\":true,\"UVVALUE\":0.375}"), out object[] values, out string error);
                // Expects exactly two values in parameter order: a boxed true bool, and a boxed
                // double within 1e-12 of 0.375. The JSON number must therefore be converted to the
                // parameter's double type.
                return built && string.IsNullOrWhiteSpace(error) && values.Length == 2 && values[0] is bool && (bool)values[0] && values[1] is double && Math.Abs((double)values[1] - 0.375) < 0.000000000001;
            });
            Check(report, "api_named_arguments_reject_unknown_and_preserve_out_optional_contracts", delegate {
                // The fixture method has a required int, an out int and an optional string whose
                // default is "fallback". It is found through non-public static reflection.
                var b = NewBridge(); var method = typeof(ApiBindingFixture).GetMethod("OptionalOut", BindingFlags.NonPublic | BindingFlags.Static);
                // Only "required" is supplied, yet binding must still succeed and fill a slot for
                // every parameter, including the omitted out and optional ones.
                bool omitted = b.TryBuildArguments(method.GetParameters(), new JArray(), JObject.Parse("{\"required\":7}"), out object[] values, out _);
                // Supplying "produced", the out parameter, as a named input must make binding fail
                // with an error containing "desconocido". Out parameters are therefore not
                // accepted as named inputs.
                bool unknown = !b.TryBuildArguments(method.GetParameters(), new JArray(), JObject.Parse("{\"required\":7,\"produced\":99}"), out _, out string unknownError);
                // Expects values [7, 0, "fallback"]: the out slot gets the int default 0 and the
                // optional slot gets its declared default. Signature must also render the out
                // modifier, as in "out int produced".
                return omitted && values.Length == 3 && (int)values[0] == 7 && (int)values[1] == 0 && string.Equals(values[2] as string, "fallback", StringComparison.Ordinal) && unknown && (unknownError ?? "").Contains("desconocido") && SolidWorksApiBridge.Signature(method).Contains("out int produced");
            });
            Check(report, "api_overload_binding_fails_closed_until_signature_is_exact", delegate {
                // Collects both Ambiguous overloads, one taking int and one taking long, so a
                // single integer argument fits either.
                var b = NewBridge(); var methods = typeof(ApiBindingFixture).GetMethods(BindingFlags.NonPublic | BindingFlags.Static).Where(item => string.Equals(item.Name, "Ambiguous", StringComparison.Ordinal)).ToArray();
                // With the positional argument 1 and an empty signature, two candidates remain, so
                // selection must refuse rather than pick one.
                bool ambiguous = !b.TrySelectUniqueMethod(methods, new JArray(1), null, "", out _, out _, out string ambiguousError);
                // Uses the Signature text of the int overload itself as the exact selector.
                var exact = methods.First(item => item.GetParameters()[0].ParameterType == typeof(int)); string signature = SolidWorksApiBridge.Signature(exact);
                // With that signature, selection must return exactly that MethodInfo. The (int)
                // cast in the return throws, and so fails the check, if the argument came back
                // boxed as long.
                bool resolved = b.TrySelectUniqueMethod(methods, new JArray(1), null, signature, out MethodInfo selected, out object[] values, out _);
                return ambiguous && resolved && selected == exact && values.Length == 1 && (int)values[0] == 1;
            });
            Check(report, "api_dangerous_member_policy_blocks_real_interop_members", delegate {
                // Every listed member name must be classed as dangerous. All calls IsDangerous
                // once per name and stops at the first false.
                string[] forbidden = {"DeleteSelection2", "SaveAs3", "ClearUndoList", "EditUndo2", "EditRedo2", "FileReload", "ReloadOrReplace", "Close", "Quit", "OpenDoc6", "LoadFile4", "LoadAddIn", "UnloadAddIn", "ReplaceReferencedDocument", "ReplaceComponents", "SetUserPreferenceIntegerValue", "SetComponentSuppression", "DraftXpertRemove", "EditDelete", "EditClearAll", "EditCut", "BreakAllExternalReferences", "DissolveLibraryFeature", "IDeleteDisplayStateSpecificRenderMaterial", "EditDeleteFace", "InsertDeleteBody2", "IDeleteEntityName", "DissolveSubAssembly", "ComponentReload", "ReplaceViewModel", "InsertObjectFromFile"};
                // The two names that follow must not be flagged. This shows the dangerous-member
                // rule does not reject ordinary lookups such as FeatureByName or
                // GetClosestPointOn.
                return forbidden.All(SolidWorksApiBridge.IsDangerous)
                    && !SolidWorksApiBridge.IsDangerous("FeatureByName")
                    && !SolidWorksApiBridge.IsDangerous("GetClosestPointOn");
            });
            Check(report, "api_readonly_method_policy_does_not_confuse_com_i_prefixes", delegate {
                // The "Is" and "Get" read prefixes must count as read-only. Names that start with
                // a leading interface-style "I" followed by a verb such as Set, Select, Sketch or
                // Split must not.
                return SolidWorksApiBridge.IsReadOnlyMethod("IsLoaded")
                    && SolidWorksApiBridge.IsReadOnlyMethod("GetClosestPointOn")
                    && !SolidWorksApiBridge.IsReadOnlyMethod("ISetValue3")
                    && !SolidWorksApiBridge.IsReadOnlyMethod("ISelectByRay")
                    && !SolidWorksApiBridge.IsReadOnlyMethod("ISketchSplineByEqnParams")
                    && !SolidWorksApiBridge.IsReadOnlyMethod("ISplitFaceOnParam");
            });
            Check(report, "api_catalog_issues_no_tokens_for_dangerous_or_indexed_members", delegate {
                var b = NewBridge();
                // Queries a dangerous method by name. The catalog must still answer ok, but list
                // no members and issue no catalog_token.
                var danger = ToObject(b.Catalog(JObject.Parse("{\"type\":\"IModelDoc2\",\"query\":\"ClearUndoList\",\"kind\":\"methods\",\"limit\":10}")));
                var dangerData = danger["data"] as JObject;
                // The null checks keep a missing data node from throwing; a null members array
                // then fails the check.
                var dangerMembers = dangerData == null ? null : dangerData["members"] as JArray;
                // SummaryInfo, queried as a property, must likewise come back as an empty list
                // with no token, which the check name ties to indexed members.
                var indexed = ToObject(b.Catalog(JObject.Parse("{\"type\":\"IModelDoc2\",\"query\":\"SummaryInfo\",\"kind\":\"properties\",\"limit\":10}")));
                var indexedData = indexed["data"] as JObject;
                var indexedMembers = indexedData == null ? null : indexedData["members"] as JArray;
                // IsNullOrWhiteSpace accepts an absent token as well as an empty or blank one.
                return danger.Value<bool?>("ok") == true
                    && dangerMembers != null && dangerMembers.Count == 0
                    && string.IsNullOrWhiteSpace(dangerData.Value<string>("catalog_token"))
                    && indexed.Value<bool?>("ok") == true
                    && indexedMembers != null && indexedMembers.Count == 0
                    && string.IsNullOrWhiteSpace(indexedData.Value<string>("catalog_token"));
            });
            Check(report, "api_bridge_rejects_invalid_get_set_and_restricted_targets_before_com", delegate {
                // NewBridge has no application object, so each expected message below must come
                // from request or policy validation, not from a missing document. Every call
                // carries the catalog_token "c1".
                var b = NewBridge();
                // A get request with a positional argument must be refused with text saying the
                // mode takes no arguments.
                string getArgs = ErrorOf(b.Invoke(JObject.Parse("{\"target\":\"model\",\"member\":\"Title\",\"mode\":\"get\",\"args\":[1],\"expected_effect\":\"none\",\"catalog_token\":\"c1\"}")));
                // A set with two named keys, "value" and an extra "typo", must be refused with
                // text requiring exactly one value.
                string ambiguousSet = ErrorOf(b.Invoke(JObject.Parse("{\"target\":\"model\",\"member\":\"Title\",\"mode\":\"set\",\"named_args\":{\"value\":\"A\",\"typo\":1},\"expected_effect\":\"document\",\"catalog_token\":\"c1\"}")));
                // On target "sw", GetProcessID called as a method must be refused with the
                // read-only restriction message.
                string process = ErrorOf(b.Invoke(JObject.Parse("{\"target\":\"sw\",\"member\":\"GetProcessID\",\"mode\":\"method\",\"expected_effect\":\"none\",\"catalog_token\":\"c1\"}")));
                // The same request with spaces around the target must get the same refusal, so
                // surrounding whitespace does not change which rule applies.
                string exactProcessTarget = ErrorOf(b.Invoke(JObject.Parse("{\"target\":\" sw \",\"member\":\"GetProcessID\",\"mode\":\"method\",\"expected_effect\":\"none\",\"catalog_token\":\"c1\"}")));
                // SetReadOnlyState on the model must be refused with text referring to a query
                // list.
                string set = ErrorOf(b.Invoke(JObject.Parse("{\"target\":\"model\",\"member\":\"SetReadOnlyState\",\"mode\":\"method\",\"expected_effect\":\"none\",\"catalog_token\":\"c1\"}")));
                // DeleteSelection2 must be refused even with allow_dangerous set to true; the
                // expected text says the block is permanent.
                string dangerous = ErrorOf(b.Invoke(JObject.Parse("{\"target\":\"model\",\"member\":\"DeleteSelection2\",\"mode\":\"method\",\"args\":[0],\"expected_effect\":\"feature\",\"catalog_token\":\"c1\",\"allow_dangerous\":true}")));
                // ErrorOf returns an empty string when there is no "error" field, so a call that
                // unexpectedly succeeds fails every Contains test.
                return getArgs.Contains("no admite argumentos") && ambiguousSet.Contains("exactamente") && process.Contains("solo permite lecturas") && exactProcessTarget.Contains("solo permite lecturas") && set.Contains("lista de consultas") && dangerous.Contains("bloqueada de forma permanente");
            });
            Check(report, "api_safety_rejects_nested_positional_and_url_file_locations", delegate {
                // Validate is called with true as its third argument in every case. ApiTool
                // supplies the mutating invoke tool together with its derived metadata.
                var tool = ApiTool(); var policy = new CadSafetyPolicy();
                // After C# and JSON unescaping, the named argument holds C:\Temp\payload.dll. Its
                // refusal shows the policy scans values nested inside named_args.
                bool nestedWindows = !policy.Validate(tool, JObject.Parse("{\"named_args\":{\"FileName\":\"C:\\\\Temp\\\\payload.dll\"}}"), true).Allowed;
                // A UNC path (\\server\share\...) in a positional argument must be refused.
                bool uncPositional = !policy.Validate(tool, JObject.Parse("{\"args\":[\"\\\\\\\\server\\\\share\\\\pieza.sldprt\"]}"), true).Allowed;
                bool url = !policy.Validate(tool, JObject.Parse("{\"args\":[\"https://example.invalid/pieza.step\"]}"), true).Allowed;
                // "C:payload" is a drive-relative path with no separator, and it must still be
                // refused.
                bool relativeDrive = !policy.Validate(tool, JObject.Parse("{\"args\":[\"C:payload\"]}"), true).Allowed;
                // Plain names and numbers must pass, so the policy does not refuse every string
                // argument.
                bool legitimate = policy.Validate(tool, JObject.Parse("{\"named_args\":{\"Name\":\"Boss-Extrude1\",\"Count\":4}}"), true).Allowed;
                return nestedWindows && uncPositional && url && relativeDrive && legitimate;
            });
            Check(report, "api_runtime_arguments_and_token_are_bound_to_direct_plan_step", delegate {
                // The journal holds one successful catalog record for the step "catalog". Its
                // arguments equal the planned catalog arguments, and its result carries the token
                // "c42_bound".
                var plan = ApiPlan(true); var journal = new CadExecutionJournal(); journal.Add(new CadExecutionRecord { ToolName = "sw_api_catalog", PlanStepId = "catalog", Success = true, ArgumentsJson = JsonConvert.SerializeObject(plan.Steps[0].Arguments), ResultJson = "{\"ok\":true,\"data\":{\"catalog_token\":\"c42_bound\"}}" });
                // The unchanged planned invoke arguments must bind against that record.
                bool boundExact = AIAgentEngine.TryBindPlannedApiArguments("sw_api_invoke", new JObject(plan.Steps[1].Arguments), plan, journal, out JObject bound, out string error);
                // Changing member away from the planned FeatureByName must make binding fail.
                var tampered = new JObject(plan.Steps[1].Arguments); tampered["member"] = "OtherMember";
                bool memberMismatch = !AIAgentEngine.TryBindPlannedApiArguments("sw_api_invoke", tampered, plan, journal, out _, out _);
                // A catalog_token different from the journalled "c42_bound" must also make binding
                // fail.
                var staleToken = new JObject(plan.Steps[1].Arguments); staleToken["catalog_token"] = "c_stale";
                bool tokenMismatch = !AIAgentEngine.TryBindPlannedApiArguments("sw_api_invoke", staleToken, plan, journal, out _, out _);
                var legacyModelPolicy = new JObject(plan.Steps[1].Arguments);
                // The planned invoke arguments carry no catalog_token. They must still bind, and
                // the normalised output must have "c42_bound" filled in from the journal.
                bool omittedModelBound = AIAgentEngine.TryBindPlannedApiArguments("sw_api_invoke", legacyModelPolicy, plan, journal, out JObject normalizedModelPolicy, out _);
                return boundExact && memberMismatch && tokenMismatch && omittedModelBound && normalizedModelPolicy.Value<string>("catalog_token") == "c42_bound";
            });
            Check(report, "api_failed_invocation_reopens_its_direct_catalog_dependency", delegate {
                // Marks the catalog step as completed by the catalog tool before the invoke step
                // fails; ApiPlan(true) sets only the status.
                var plan = ApiPlan(true); plan.Steps[0].CompletedByTool = "sw_api_catalog";
                // Records one failure of the invoke step, after which its AttemptCount is expected
                // to be 1.
                plan.RegisterStepFailure("api_invoke", "sw_api_invoke", "Fallo COM controlado.");
                // The reset must return the catalog step to Pending with CompletedByTool cleared.
                // NextPendingRequiredStep must then be that same step instance, compared by
                // reference.
                plan.ResetApiCatalogDependencyForRetry("sw_api_invoke");
                return plan.Steps[0].Status == CadPlanStepStatus.Pending && plan.Steps[0].CompletedByTool == null && plan.Steps[1].AttemptCount == 1 && ReferenceEquals(plan.NextPendingRequiredStep, plan.Steps[0]);
            });
            Check(report, "api_runtime_catalog_arguments_are_immutable", delegate {
                // Copies the planned catalog arguments and changes only the query, so any refusal
                // comes from that one difference.
                var plan = ApiPlan(false); var changed = new JObject(plan.Steps[0].Arguments); changed["query"] = "OtherMember";
                var journal = new CadExecutionJournal();
                // The journal is empty here. The expected error text "no coinciden" ties the
                // refusal to the changed arguments.
                bool built = AIAgentEngine.TryBindPlannedApiArguments("sw_api_catalog", changed, plan, journal, out _, out string error);
                return !built && (error ?? "").Contains("no coinciden");
            });
            Check(report, "api_planner_requires_mode_kind_single_catalog_and_observable_set_effect", delegate {
                // The tool map ignores case and marks only the invoke tool as mutating.
                var plan = ApiPlan(false); var tools = new System.Collections.Generic.Dictionary<string, AgentTool>(StringComparer.OrdinalIgnoreCase) { { "sw_api_catalog", new AgentTool { Name = "sw_api_catalog" } }, { "sw_api_invoke", new AgentTool { Name = "sw_api_invoke", Mutating = true } } };
                // The unchanged two-step plan (methods catalog, method invocation with effect
                // none) must be accepted.
                bool valid = CadPlanningService.TryValidateGenericApiFallback(plan.Steps, tools, out _);
                // Setting the catalog kind to properties while the invoke step stays in method
                // mode must be refused.
                var methodsMismatch = ApiPlan(false); methodsMismatch.Steps[0].Arguments["kind"] = "properties";
                bool kindMismatch = !CadPlanningService.TryValidateGenericApiFallback(methodsMismatch.Steps, tools, out _);
                // A set with expected_effect none is refused even though the catalog kind is
                // switched to properties to match. Its named_args are replaced by one positional
                // value, so only the missing observable effect remains wrong.
                var setWithoutObservableEffect = ApiPlan(false); setWithoutObservableEffect.Steps[0].Arguments["kind"] = "properties"; setWithoutObservableEffect.Steps[1].Arguments["mode"] = "set"; setWithoutObservableEffect.Steps[1].Arguments["expected_effect"] = "none"; setWithoutObservableEffect.Steps[1].Arguments.Remove("named_args"); setWithoutObservableEffect.Steps[1].Arguments["args"] = new JArray("value");
                bool setRejected = !CadPlanningService.TryValidateGenericApiFallback(setWithoutObservableEffect.Steps, tools, out _);
                // A method call on a "handle:h1" target with two named arguments must be accepted.
                // The catalog carries no limit here, so limit is optional.
                var methodWithNamedArguments = ApiPlan(false); methodWithNamedArguments.Steps[0].Arguments = JObject.Parse("{\"type\":\"ISurface\",\"query\":\"MakeIsoCurve2\",\"kind\":\"methods\"}"); methodWithNamedArguments.Steps[1].Arguments = JObject.Parse("{\"target\":\"handle:h1\",\"member\":\"MakeIsoCurve2\",\"mode\":\"method\",\"named_args\":{\"UorV\":true,\"UvValue\":0.375},\"expected_effect\":\"none\"}");
                bool namedMethodAccepted = CadPlanningService.TryValidateGenericApiFallback(methodWithNamedArguments.Steps, tools, out _);
                // Setting allow_dangerous already fails at the planning stage.
                var dangerous = ApiPlan(false); dangerous.Steps[1].Arguments["allow_dangerous"] = true;
                bool dangerousRejected = !CadPlanningService.TryValidateGenericApiFallback(dangerous.Steps, tools, out _);
                // A plan with the catalog step but no invocation must be refused.
                var singleStep = ApiPlan(false); singleStep.Steps.RemoveAt(1);
                bool missingInvocationRejected = !CadPlanningService.TryValidateGenericApiFallback(singleStep.Steps, tools, out _);
                var duplicateInvocationPlan = ApiPlan(false);
                // Adds a second invoke step that depends on the same catalog step. The plan must
                // be refused, so one catalog step may not feed two invocations.
                duplicateInvocationPlan.Steps.Add(new CadPlanStep { Id = "invoke_again", PreferredTool = "sw_api_invoke", Capability = "api_invoke", Arguments = new JObject(duplicateInvocationPlan.Steps[1].Arguments), DependsOn = new System.Collections.Generic.List<string> { "catalog" } });
                bool duplicateInvocationRejected = !CadPlanningService.TryValidateGenericApiFallback(duplicateInvocationPlan.Steps, tools, out _);
                return valid && kindMismatch && setRejected && namedMethodAccepted && dangerousRejected && missingInvocationRejected && duplicateInvocationRejected;
            });
            Check(report, "api_planner_normalizes_legacy_schema_aliases_before_strict_validation", delegate {
                var plan = ApiPlan(false);
                // Inspect mode is set before normalising, because this check then runs the strict
                // executable-plan validation.
                plan.OperationMode = CadTaskOperationMode.Inspect;
                // The catalog step uses the alias "name" instead of "query" and also carries keys
                // that belong to the invoke step.
                plan.Steps[0].Arguments = JObject.Parse("{\"type\":\"IModelDoc2\",\"name\":\"GetUpdateStamp\",\"kind\":\"methods\",\"mode\":\"method\",\"args\":[],\"expected_effect\":\"none\",\"target\":\"model\"}");
                // The invoke step uses catalog-style keys and a get mode with a document effect.
                plan.Steps[1].Arguments = JObject.Parse("{\"type\":\"IModelDoc2\",\"name\":\"GetUpdateStamp\",\"mode\":\"get\",\"args\":[],\"expected_effect\":\"document\"}");
                AgentTool[] tools = { new AgentTool { Name = "get_active_doc_info", Mutating = false }, new AgentTool { Name = "sw_api_catalog", Mutating = false }, ApiTool() };
                CadSessionState before = BaselineState();
                // Normalisation runs against the tool list and the baseline state, and changes the
                // plan's step arguments in place.
                CadPlanningService.NormalizePlanAgainstCatalog(plan, tools, before);
                CadPlanStep catalog = plan.Steps.Single(step => step.Id == "catalog"); CadPlanStep invoke = plan.Steps.Single(step => step.Id == "invoke");
                // The catalog step must end up with query "GetUpdateStamp" and none of the invoke
                // keys. The invoke step must gain target "model", member from the old "name", mode
                // "method" and effect "none", with type, name and kind removed. Only then must the
                // plan pass strict validation.
                return catalog.Arguments.Value<string>("query") == "GetUpdateStamp" && catalog.Arguments["name"] == null && catalog.Arguments["mode"] == null && catalog.Arguments["args"] == null && catalog.Arguments["expected_effect"] == null && catalog.Arguments["target"] == null
                    && invoke.Arguments.Value<string>("target") == "model" && invoke.Arguments.Value<string>("member") == "GetUpdateStamp" && invoke.Arguments.Value<string>("mode") == "method" && invoke.Arguments.Value<string>("expected_effect") == "none" && invoke.Arguments["type"] == null && invoke.Arguments["name"] == null && invoke.Arguments["kind"] == null
                    && CadPlanningService.TryValidateExecutableFeaturePlan(plan, tools, before, out _);
            });
            Check(report, "api_provider_schema_matches_the_hardened_runtime_contract", delegate {
                var catalogTool = new AgentTool { Name = "sw_api_catalog" }; var invokeTool = new AgentTool { Name = "sw_api_invoke" };
                // The schemas are built from bare tools that carry only a name. This check
                // therefore expects the schema to be chosen by tool name alone.
                var catalogSchema = OllamaProvider.BuildToolParameters(catalogTool); var invokeSchema = OllamaProvider.BuildToolParameters(invokeTool);
                // Each lookup uses "as" or "?.", so a missing node becomes null and fails the
                // check instead of throwing.
                var catalogProperties = catalogSchema["properties"] as JObject; var invokeProperties = invokeSchema["properties"] as JObject; var kind = catalogProperties?["kind"]?["enum"] as JArray; var catalogRequired = catalogSchema["required"] as JArray; var invokeRequired = invokeSchema["required"] as JArray;
                var bridge = NewBridge();
                // Kind "all" must be refused by the bridge itself, not only by the schema.
                var disabledGeneric = ToObject(bridge.Catalog(JObject.Parse("{\"type\":\"IModelDoc2\",\"query\":\"FeatureByName\",\"kind\":\"all\"}"))).Value<bool>("ok") == false;
                // A query without "type" must be refused, which matches "type" being listed as
                // required in the catalog schema.
                var missingKind = ToObject(bridge.Catalog(JObject.Parse("{\"query\":\"FeatureByName\",\"kind\":\"methods\"}"))).Value<bool>("ok") == false;
                // Both schemas must forbid additional properties, and kind's enum must be exactly
                // methods then properties, in that order. The invoke schema must expose
                // "signature" but not "catalog_token", which the binding check above fills in from
                // the journal.
                return catalogSchema.Value<bool?>("additionalProperties") == false && invokeSchema.Value<bool?>("additionalProperties") == false
                    && kind != null && kind.Values<string>().SequenceEqual(new[] { "methods", "properties" })
                    && catalogRequired != null && new[] { "query", "type", "kind" }.All(name => catalogRequired.Values<string>().Contains(name, StringComparer.Ordinal))
                    && invokeRequired != null && new[] { "target", "member", "mode", "expected_effect" }.All(name => invokeRequired.Values<string>().Contains(name, StringComparer.Ordinal))
                    && invokeProperties != null && invokeProperties["signature"] != null && invokeProperties["catalog_token"] == null
                    && disabledGeneric && missingKind;
            });
            Check(report, "api_readonly_chain_is_a_real_inspection_without_transaction", delegate {
                var plan = ApiPlan(false);
                plan.OperationMode = CadTaskOperationMode.Inspect;
                // The invoke tool is Mutating, yet in this chain it must behave as a read-only
                // inspection because its expected_effect is none.
                var catalogTool = new AgentTool { Name = "sw_api_catalog", Mutating = false }; var invokeTool = ApiTool(); var tools = new AgentTool[] { catalogTool, invokeTool };
                // The unchanged plan in Inspect mode must pass strict validation, with no error
                // text.
                var before = BaselineState(); bool executable = CadPlanningService.TryValidateExecutableFeaturePlan(plan, tools, before, out string planError);
                // Marks the catalog step done so the execution policy evaluates the invoke step
                // next.
                plan.Steps[0].Status = CadPlanStepStatus.Completed; plan.Steps[0].CompletedByTool = "sw_api_catalog";
                var policy = new CadExecutionPolicy();
                bool executionAllowed = policy.Validate(invokeTool, plan, before).Allowed;
                // With expected_effect none, the engine must treat the invoke as not effectively
                // mutating despite the tool's Mutating flag.
                bool notMutating = !AIAgentEngine.IsEffectivelyMutating(invokeTool, plan.Steps[1].Arguments);
                // Changing the effect to document must make the policy refuse it in Inspect mode,
                // and make the engine count the call as mutating.
                plan.Steps[1].Arguments["expected_effect"] = "document";
                bool nonReadonlyPolicyRejected = !policy.Validate(invokeTool, plan, before).Allowed;
                bool nonReadonlyMutating = AIAgentEngine.IsEffectivelyMutating(invokeTool, plan.Steps[1].Arguments);
                // Restores effect none so the completed-inspection validation below sees the
                // planned arguments.
                plan.Steps[1].Arguments["expected_effect"] = "none";
                plan.Steps[1].Status = CadPlanStepStatus.Completed; plan.Steps[1].CompletedByTool = "sw_api_invoke";
                var journal = new CadExecutionJournal();
                // Both records use Guid.Empty as TransactionId and the same state before and
                // after, matching an inspection run without a transaction.
                journal.Add(new CadExecutionRecord { ToolName = "sw_api_catalog", PlanStepId = "catalog", ArgumentsJson = JsonConvert.SerializeObject(plan.Steps[0].Arguments), ResultJson = "{\"ok\":true,\"data\":{\"catalog_token\":\"c42_bound\"}}", Success = true, TransactionId = Guid.Empty, Before = before, After = before });
                // The journalled invoke arguments add the bound token, as binding would.
                var boundInvoke = new JObject(plan.Steps[1].Arguments) { ["catalog_token"] = "c42_bound" };
                journal.Add(new CadExecutionRecord { ToolName = "sw_api_invoke", PlanStepId = "invoke", ArgumentsJson = JsonConvert.SerializeObject(boundInvoke), ResultJson = JsonConvert.SerializeObject(ApiResult(boundInvoke)), Success = true, TransactionId = Guid.Empty, Before = before, After = before });
                // The completed-inspection validation must accept the plan and return one
                // normalised entry for each of the two steps.
                bool valid = AIAgentEngine.TryValidateCompletedReadOnlyInspection(plan, journal, tools, false, before, out var normalized, out string error);
                return executable && executionAllowed && notMutating && nonReadonlyPolicyRejected && nonReadonlyMutating && valid && normalized.Count == 2 && string.IsNullOrWhiteSpace(planError) && string.IsNullOrWhiteSpace(error);
            });
            Check(report, "api_verification_is_mandatory_and_rebuild_depends_on_declared_effect", delegate {
                var tool = ApiTool(); var metadata = tool.Metadata;
                // Verification is required even when the declared effect is none.
                bool mandatory = AIAgentEngine.RequiresMutationVerification(tool, metadata, ApiArguments("none"), false);
                bool noRebuild = !AIAgentEngine.ShouldRebuildAfterTool(tool, metadata, ApiArguments("none"));
                // Effects none, selection, sketch and document must not trigger a rebuild.
                bool selectionNoRebuild = !AIAgentEngine.ShouldRebuildAfterTool(tool, metadata, ApiArguments("selection")) && !AIAgentEngine.ShouldRebuildAfterTool(tool, metadata, ApiArguments("sketch")) && !AIAgentEngine.ShouldRebuildAfterTool(tool, metadata, ApiArguments("document"));
                // Only the feature and body effects must trigger a rebuild.
                bool featureRebuild = AIAgentEngine.ShouldRebuildAfterTool(tool, metadata, ApiArguments("feature")) && AIAgentEngine.ShouldRebuildAfterTool(tool, metadata, ApiArguments("body"));
                return mandatory && noRebuild && selectionNoRebuild && featureRebuild;
            });
            Check(report, "api_expected_effect_none_requires_exact_readonly_state_and_revision", delegate {
                var before = BaselineState();
                // Clone gives an independent copy, so each variant differs from the baseline in
                // exactly one field.
                var changedTimestamp = Clone(before); changedTimestamp.CapturedAtUtc = changedTimestamp.CapturedAtUtc.AddSeconds(1);
                var changedDirty = Clone(before); changedDirty.IsDirty = true;
                var selected = Clone(before); selected.SelectedObjectCount = 1; selected.SelectedObjectKinds.Add("face");
                var revision = Clone(before); revision.DocumentRevision.UpdateStamp++;
                // A capture-time change alone must still pass for effect none. A dirty flag, a new
                // selection or a bumped UpdateStamp (10 to 11) must each fail.
                return Verify("none", before, changedTimestamp).Success && !Verify("none", before, changedDirty).Success && !Verify("none", before, selected).Success && !Verify("none", before, revision).Success;
            });
            Check(report, "api_evidence_correlates_target_member_mode_token_and_signature", delegate {
                // Adds a custom signature, which ApiResult copies into the evidence so the valid
                // case matches.
                var arguments = ApiArguments("none"); arguments["signature"] = "object FeatureByName(string name)";
                var before = BaselineState(); var verifier = new CadVerificationService();
                // Builds evidence that echoes the arguments. Each copy below changes one field,
                // and the states passed to each verification are identical, so only that field
                // decides the outcome.
                var valid = ApiResult(arguments);
                var wrongMember = (JObject)valid.DeepClone(); wrongMember["data"]["member"] = "OtherMember";
                var wrongToken = (JObject)valid.DeepClone(); wrongToken["data"]["catalog_token"] = "c_other";
                var wrongSignature = (JObject)valid.DeepClone(); wrongSignature["data"]["signature"] = "object OtherMember()";
                // The valid evidence must pass; a mismatched member, token or signature must each
                // fail.
                return verifier.VerifyMutation(ApiTool(), before, Clone(before), valid, arguments).Success
                    && !verifier.VerifyMutation(ApiTool(), before, Clone(before), wrongMember, arguments).Success
                    && !verifier.VerifyMutation(ApiTool(), before, Clone(before), wrongToken, arguments).Success
                    && !verifier.VerifyMutation(ApiTool(), before, Clone(before), wrongSignature, arguments).Success;
            });
            Check(report, "api_document_effect_rejects_selection_and_accepts_document_identity_change", delegate {
                var before = BaselineState();
                // A selection-only change must not satisfy the document effect.
                var selectionOnly = Clone(before); selectionOnly.SelectedObjectCount = 1; selectionOnly.SelectedObjectKinds.Add("face");
                // The title changes both in the state and in its revision token, so the two stay
                // consistent.
                var documentOnly = Clone(before); documentOnly.DocumentTitle = "Pieza2"; documentOnly.DocumentRevision.DocumentTitle = "Pieza2";
                // Adds geometry and feature changes on top of the document change. With volume
                // 0.001 × 1.1 = 0.0011 and 7 faces, the document effect must be refused.
                var documentPlusGeometry = Clone(documentOnly); documentPlusGeometry.Volume = before.Volume * 1.1; documentPlusGeometry.FaceCount = before.FaceCount + 1;
                documentPlusGeometry.Features.Add(new CadFeatureState { Name = "Boss2", Type = "Boss" }); documentPlusGeometry.FeatureCount = documentPlusGeometry.Features.Count;
                return !Verify("document", before, selectionOnly).Success && Verify("document", before, documentOnly).Success && !Verify("document", before, documentPlusGeometry).Success;
            });
            Check(report, "api_sketch_effect_requires_sketch_specific_delta", delegate {
                // Adding a generic Boss feature alone must not count as a sketch change.
                var before = BaselineState(); var generic = FeatureFromState(before, "Boss2", "Boss");
                // Sets the active-sketch fields and adds a ProfileFeature entry, keeping
                // FeatureCount in step with the list.
                var sketch = Clone(before); sketch.HasActiveSketch = true; sketch.ActiveSketchName = "Sketch2"; sketch.ActiveSketchSegmentCount = 1; sketch.ActiveSketchPointCount = 2; sketch.ActiveSketchConstraintStatus = 0; sketch.Features.Add(new CadFeatureState { Name = "Sketch2", Type = "ProfileFeature" }); sketch.FeatureCount = sketch.Features.Count;
                // The same sketch plus geometry (volume 0.0009, 8 faces) must be refused, so the
                // sketch effect excludes body changes.
                var sketchPlusGeometry = Clone(sketch); sketchPlusGeometry.Volume = before.Volume * 0.9; sketchPlusGeometry.FaceCount = before.FaceCount + 2;
                return !Verify("sketch", before, generic).Success && Verify("sketch", before, sketch).Success && !Verify("sketch", before, sketchPlusGeometry).Success;
            });
            Check(report, "api_selection_effect_rejects_broader_feature_change", delegate {
                var before = BaselineState(); var selectedOnly = Clone(before); selectedOnly.SelectedObjectCount = 1; selectedOnly.SelectedObjectKinds.Add("face");
                // A new selection alone must satisfy the selection effect, but the same selection
                // plus an added feature must not.
                return Verify("selection", before, selectedOnly).Success && !Verify("selection", before, FeatureFromState(selectedOnly, "Boss2", "Boss")).Success;
            });
            Check(report, "api_feature_effect_rejects_selection_and_accepts_feature_delta", delegate {
                // Selection alone must not satisfy the feature effect, while one added Fillet
                // feature must.
                var before = BaselineState(); var selection = Clone(before); selection.SelectedObjectCount = 1; selection.SelectedObjectKinds.Add("face"); var boss = FeatureFromState(before, "Fillet1", "Fillet");
                return !Verify("feature", before, selection).Success && Verify("feature", before, boss).Success;
            });
            Check(report, "api_body_effect_requires_measurable_geometry_delta", delegate {
                // The Cut variant has volume 0.001 × 0.9 = 0.0009 and 6 + 2 = 8 faces. It must
                // pass for the body effect, while a selection alone must fail.
                var before = BaselineState(); var selected = Clone(before); selected.SelectedObjectCount = 1; selected.SelectedObjectKinds.Add("face"); var cut = FeatureFromState(before, "Cut1", "Cut"); cut.Volume = before.Volume * 0.9; cut.FaceCount = before.FaceCount + 2;
                return !Verify("body", before, selected).Success && Verify("body", before, cut).Success;
            });
        }
        /// <summary>
        /// The factory returns null, so the bridge has no application object to act on.
        /// </summary>
        private static SolidWorksApiBridge NewBridge() { return new SolidWorksApiBridge(() => null); }
        /// <summary>
        /// Metadata is derived only after Name and Mutating are set, so it reflects a mutating
        /// invoke tool.
        /// </summary>
        private static AgentTool ApiTool() { var tool = new AgentTool { Name = "sw_api_invoke", Mutating = true }; tool.Metadata = CadToolMetadata.FromTool(tool); return tool; }
        /// <summary>
        /// The shared token "c42_bound" matches the journal fixtures above, so evidence built from
        /// these arguments correlates with them.
        /// </summary>
        private static JObject ApiArguments(string effect) { return new JObject { ["target"] = "model", ["member"] = "FeatureByName", ["mode"] = "method", ["named_args"] = new JObject { ["name"] = "Boss-Extrude1" }, ["expected_effect"] = effect, ["catalog_token"] = "c42_bound" }; }
        /// <summary>
        /// Echoes target, member, mode, token and effect from the arguments and fixes the resolved
        /// target type. The signature defaults to the FeatureByName text unless the arguments carry
        /// their own.
        /// </summary>
        private static JObject ApiResult(JObject arguments) { string signature = arguments.Value<string>("signature") ?? "object FeatureByName(string name)"; return new JObject { ["ok"] = true, ["data"] = new JObject { ["requested_target"] = arguments.Value<string>("target"), ["target"] = "SolidWorks.Interop.sldworks.IModelDoc2", ["member"] = arguments.Value<string>("member"), ["mode"] = arguments.Value<string>("mode"), ["signature"] = signature, ["catalog_token"] = arguments.Value<string>("catalog_token"), ["catalog_evidence_validated"] = true, ["expected_effect"] = arguments.Value<string>("expected_effect"), ["invocation_completed"] = true } }; }
        /// <summary>
        /// Builds a fresh verifier and tool on every call, so the result depends only on the effect
        /// and the two states.
        /// </summary>
        private static CadVerificationResult Verify(string effect, CadSessionState before, CadSessionState after) { var a = ApiArguments(effect); return new CadVerificationService().VerifyMutation(ApiTool(), before, after, ApiResult(a), a); }
        /// <summary>
        /// catalogCompleted sets only the catalog step's status, not CompletedByTool, which callers
        /// assign when they need it. The invoke step carries no catalog_token, and the plan
        /// defaults to Modify mode.
        /// </summary>
        private static CadTaskPlan ApiPlan(bool catalogCompleted) { CadPlanStep catalog = new CadPlanStep { Id = "catalog", PreferredTool = "sw_api_catalog", Capability = "api_discovery", Arguments = JObject.Parse("{\"type\":\"IModelDoc2\",\"query\":\"FeatureByName\",\"kind\":\"methods\",\"limit\":10}"), Status = catalogCompleted ? CadPlanStepStatus.Completed : CadPlanStepStatus.Pending }; CadPlanStep invoke = new CadPlanStep { Id = "invoke", PreferredTool = "sw_api_invoke", Capability = "api_invoke", Arguments = JObject.Parse("{\"target\":\"model\",\"member\":\"FeatureByName\",\"mode\":\"method\",\"named_args\":{\"name\":\"Boss-Extrude1\"},\"expected_effect\":\"none\"}"), DependsOn = new System.Collections.Generic.List<string> { "catalog" } }; return new CadTaskPlan { Request = "Consulta API validada", Objective = "Consultar una feature por nombre.", OperationMode = CadTaskOperationMode.Modify, Steps = new System.Collections.Generic.List<CadPlanStep> { catalog, invoke } }; }
        /// <summary>
        /// Describes a cube of side 0.1: volume 0.1³ = 0.001 and surface area 6 × 0.1² = 0.06, with
        /// 6 faces, 12 edges and one Boss feature. The revision token holds UpdateStamp 10 and the
        /// same title and path as the state.
        /// </summary>
        private static CadSessionState BaselineState() { return new CadSessionState { HasActiveDocument = true, DocumentTitle = "Pieza1", DocumentPath = @"C:\Certificacion\Pieza1.SLDPRT", DocumentType = "part", RebuildSucceeded = true, BodyCount = 1, FaceCount = 6, EdgeCount = 12, Volume = 0.001, SurfaceArea = 0.06, FeatureCount = 1, SizeX = 0.1, SizeY = 0.1, SizeZ = 0.1, Features = new System.Collections.Generic.List<CadFeatureState> { new CadFeatureState { Name = "Boss1", Type = "Boss" } }, DocumentRevision = new CadDocumentRevisionToken { Available = true, UpdateStamp = 10, DocumentTitle = "Pieza1", DocumentPath = @"C:\Certificacion\Pieza1.SLDPRT", DocumentType = 1, ConfigurationName = "Default" } }; }
        /// <summary>
        /// Recomputes FeatureCount from the list after adding, so the two agree; from the baseline
        /// the count becomes 2.
        /// </summary>
        private static CadSessionState FeatureFromState(CadSessionState source, string name, string type) { var result = Clone(source); result.Features.Add(new CadFeatureState { Name = name, Type = type }); result.FeatureCount = result.Features.Count; return result; }
        /// <summary>
        /// The JSON round trip makes a deep copy, so nested lists and the revision token are not
        /// shared with the source.
        /// </summary>
        private static CadSessionState Clone(CadSessionState state) { return JsonConvert.DeserializeObject<CadSessionState>(JsonConvert.SerializeObject(state)); }
        /// <summary>
        /// Returns a JObject result as it is and serialises any other result, so callers can read
        /// fields the same way.
        /// </summary>
        private static JObject ToObject(object value) { return value as JObject ?? JObject.FromObject(value); }
        /// <summary>
        /// A missing or null "error" field becomes an empty string, so callers can call Contains on
        /// it without a null check.
        /// </summary>
        private static string ErrorOf(object value) { return ToObject(value).Value<string>("error") ?? ""; }
        /// <summary>
        /// Counts the check before running it, so Total includes checks that throw. An exception is
        /// recorded as the check name followed by its message.
        /// </summary>
        private static void Check(AgentEvaluationReport report, string name, Func<bool> assertion) { report.Total++; try { if (assertion()) report.Passed++; else report.Failures.Add(name); } catch (Exception error) { report.Failures.Add(name + ": " + error.Message); } }
        /// <summary>
        /// OptionalOut copies its input into the out parameter and its label defaults to
        /// "fallback". The two Ambiguous overloads take int and long, so both fit one integer
        /// argument.
        /// </summary>
        private static class ApiBindingFixture { private static void OptionalOut(int required, out int produced, string label = "fallback") { produced = required; } private static void Ambiguous(int value) { } private static void Ambiguous(long value) { } }
    }
}
