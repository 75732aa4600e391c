namespace GarsaLor
{
    /// <summary>One evaluation prompt and what it expects, loaded from JSON.</summary>
    internal sealed class AgentEvaluationCase
    {
        public string Id { get; set; }
        public string Prompt { get; set; }
        public string DocumentType { get; set; }
        public string[] ExpectedCapabilities { get; set; }
        public bool Mutating { get; set; }
    }
}
