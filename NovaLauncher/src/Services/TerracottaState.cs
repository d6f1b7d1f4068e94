/*
 * Records for the daemon's state as parsed by TerracottaService.GetState, its list of peer
 * profiles, and the exception the service throws with user-facing messages. The defaults -1 and ""
 * match what GetState stores for missing fields.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Versioning;

namespace NovaLauncher.Services
{
    [SupportedOSPlatform("windows")]
    public record TerracottaProfile(string MachineId, string Name, string Vendor, string Kind);

    [SupportedOSPlatform("windows")]
    public record TerracottaState(
        string State = "",
        long Index = -1,
        string Room = "",
        string Url = "",
        string Difficulty = "",
        int ExceptionType = -1,
        List<TerracottaProfile>? Profiles = null)
    {
        /// <summary>
        /// IsOk needs an exact state name. IsBusy uses substring matching, so "host-ok" and
        /// "guest-ok" also count as busy.
        /// </summary>
        public bool IsOk => State == "host-ok" || State == "guest-ok";
        public bool IsBusy => State.Contains("host-") || State.Contains("guest-");
    }

    [SupportedOSPlatform("windows")]
    public class TerracottaException : Exception
    {
        public TerracottaException(string msg) : base(msg) { }
    }
}
