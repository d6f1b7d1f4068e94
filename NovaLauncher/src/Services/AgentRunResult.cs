using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;

namespace NovaLauncher.Services
{
    /// <summary>Result of an agent run for one user request.</summary>
    public sealed class AgentRunResult
    {
        public bool Ok { get; init; }
        /// <summary>
        /// Defaults to empty, never null.
        /// </summary>
        public string Reply { get; init; } = "";
        public string Error { get; init; } = "";
        /// <summary>
        /// Get-only with an initializer, so Steps is never null; callers append steps rather than
        /// replace the list.
        /// </summary>
        public List<string> Steps { get; } = new();
    }
}
