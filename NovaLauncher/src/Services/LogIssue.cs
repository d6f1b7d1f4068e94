/*
 * Immutable record holding a severity, title, evidence lines and suggestion; ModRelated defaults
 * to false.
 */
using System.Collections.Generic;

namespace NovaLauncher.Services;

public sealed record LogIssue(
    IssueSeverity Severity,
    string Title,
    IReadOnlyList<string> Evidence,
    string Suggestion,
    bool ModRelated = false)
{
}
