/*
 * Plain data holder for a tool's name, description, flags and an async delegate that takes a
 * JObject and cancellation token.
 */
using System;

namespace GarsaLor
{
    internal sealed class AgentTool
    {
        public string Name;
        public string Description;
        public string ArgsSchemaHint;
        public bool Mutating;
        public Func<Newtonsoft.Json.Linq.JObject, System.Threading.CancellationToken,
            System.Threading.Tasks.Task<object>> ExecuteAsync;
        public CadToolMetadata Metadata;
        public CadToolContract Contract;
    }
}
