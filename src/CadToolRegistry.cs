/*
 * Holds the agent tools available for a session, keyed by name without regard to case. Register
 * checks each tool's required parts and fills in missing metadata and contract using the
 * compatibility profile. It then refuses a tool whose contract is incomplete or needs a newer
 * SOLIDWORKS year than the known one. Build runs Register over a whole sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarsaLor
{
    /// <summary>Closed registry; duplicate names are rejected.</summary>
    internal sealed class CadToolRegistry
    {
        private readonly SolidWorksCompatibilityProfile _compatibility;
        private readonly Dictionary<string, AgentTool> _tools = new Dictionary<string, AgentTool>(StringComparer.OrdinalIgnoreCase);
        public CadToolRegistry(SolidWorksCompatibilityProfile compatibility)
        {
            // A null profile is replaced by the result of Detect(null) before any tool can be
            // registered.
            _compatibility = compatibility ?? SolidWorksCompatibilityProfile.Detect(null);
        }
        /// <summary>
        /// Sorted by name on each read, so enumeration order does not depend on registration order.
        /// </summary>
        public IEnumerable<AgentTool> Tools { get { return _tools.Values.OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase); } }
        public int Count { get { return _tools.Count; } }
        /// <summary>
        /// Checks run in a fixed order and throw InvalidOperationException at the first failure;
        /// metadata and contract are assigned onto the tool before the contract checks, so a
        /// rejected tool keeps them.
        /// </summary>
        public void Register(AgentTool tool)
        {
            if (tool == null) throw new InvalidOperationException("No se puede registrar una herramienta nula.");
            if (string.IsNullOrWhiteSpace(tool.Name)) throw new InvalidOperationException("La herramienta no tiene nombre.");
            if (string.IsNullOrWhiteSpace(tool.Description)) throw new InvalidOperationException("La herramienta '" + tool.Name + "' no tiene descripcion.");
            if (string.IsNullOrWhiteSpace(tool.ArgsSchemaHint)) throw new InvalidOperationException("La herramienta '" + tool.Name + "' no tiene esquema de argumentos.");
            if (tool.ExecuteAsync == null) throw new InvalidOperationException("La herramienta '" + tool.Name + "' no tiene ejecutor.");
            if (_tools.ContainsKey(tool.Name)) throw new InvalidOperationException("La herramienta '" + tool.Name + "' esta duplicada.");
            tool.Metadata = tool.Metadata ?? CadToolMetadata.FromTool(tool);
            tool.Contract = tool.Contract ?? CadToolContractFactory.Create(tool, _compatibility);
            if (!tool.Contract.IsComplete)
                throw new InvalidOperationException("La herramienta '" + tool.Name + "' no declara precondiciones, postcondiciones, rollback e idempotencia.");
            // Skipped when the version is unknown; with a known year of 2020, a contract minimum
            // of 2022 is rejected while 2020 is accepted.
            if (_compatibility.IsVersionKnown && tool.Contract.MinimumSolidWorksYear > _compatibility.SolidWorksYear)
                throw new InvalidOperationException("La herramienta '" + tool.Name + "' requiere SOLIDWORKS " + tool.Contract.MinimumSolidWorksYear + " o posterior.");
            _tools.Add(tool.Name, tool);
        }
        public AgentTool Find(string name)
        {
            AgentTool tool;
            // Blank or unregistered names return null instead of throwing.
            return !string.IsNullOrWhiteSpace(name) && _tools.TryGetValue(name, out tool) ? tool : null;
        }
        public static CadToolRegistry Build(IEnumerable<AgentTool> tools, SolidWorksCompatibilityProfile compatibility)
        {
            CadToolRegistry registry = new CadToolRegistry(compatibility);
            // A null sequence registers nothing; the first invalid or duplicate tool throws, and
            // no registry is returned.
            foreach (AgentTool tool in tools ?? Enumerable.Empty<AgentTool>()) registry.Register(tool);
            return registry;
        }
    }
}
