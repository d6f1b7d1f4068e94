/*
 * Evaluates the allow/disallow rule lists from version JSON against the current platform. The OS
 * counts as Windows, the architecture comes from the running process, and feature flags are
 * supplied by the caller.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using NovaLauncher.Models;

namespace NovaLauncher.Services
{
    public static class RuleEvaluator
    {
        public static bool OSMatch(string? osName)
        {
            if (osName.IsNullOrEmpty()) return true;
            // Only the exact lowercase string "windows" matches.
            return osName == "windows";
        }

        public static bool ArchMatch(string? arch)
        {
            if (arch.IsNullOrEmpty()) return true;
            // An unknown process architecture maps to an empty string, so any rule that names an
            // architecture fails on it.
            string cur = RuntimeInformation.ProcessArchitecture switch
            {
                Architecture.X64 => "x86_64",
                Architecture.X86 => "x86",
                Architecture.Arm64 => "arm64",
                Architecture.Arm => "arm32",
                _ => ""
            };
            return string.Equals(arch, cur, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The last matching rule decides the result, and no match means false. With [allow,
        /// disallow os=windows] on Windows, the result is false.
        /// </summary>
        public static bool Evaluate(List<ArgRule>? rules, Dictionary<string, bool>? features)
        {
            if (rules == null || rules.Count == 0) return true;
            bool allows = false, allowed = false;
            foreach (var rule in rules)
            {
                bool ok = OSMatch(rule.Os?.Name) && ArchMatch(rule.Os?.Arch);
                if (ok && rule.Features != null && rule.Features.Count > 0)
                {
                    foreach (var (key, val) in rule.Features)
                    {
                        // A feature missing from the dictionary counts as false.
                        bool f = features?.TryGetValue(key, out var v) == true && v;
                        if (f != val) { ok = false; break; }
                    }
                }
                if (ok)
                {
                    allows = true;
                    allowed = rule.Action == "allow";
                }
            }
            return allows && allowed;
        }
    }
}
