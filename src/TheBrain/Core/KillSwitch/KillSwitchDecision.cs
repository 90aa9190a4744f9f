namespace TheBrain.Core.KillSwitch
{
    /// <summary>
    /// A rule that blocks the application versions from <see cref="MinVersion"/> to
    /// <see cref="MaxVersion"/> (both inclusive; a missing bound is open) on the named OS (none: every OS).
    /// </summary>
    public class KillSwitchRule
    {
        public string? MinVersion { get; set; }
        public string? MaxVersion { get; set; }
        public string? Os { get; set; }
        public string? Message { get; set; }

        public bool Matches(Version version, OsType osType) =>
            (string.IsNullOrEmpty(Os) || string.Equals(Os, osType.ToString(), StringComparison.OrdinalIgnoreCase))
            && (string.IsNullOrEmpty(MinVersion) || version >= Version.Parse(MinVersion))
            && (string.IsNullOrEmpty(MaxVersion) || version <= Version.Parse(MaxVersion));
    }

    /// <summary>Whether this version may run; the first rule that blocks it when it may not.</summary>
    public class KillSwitchDecision
    {
        public bool IsBlocked => MatchedRule != null;
        public KillSwitchRule? MatchedRule { get; init; }

        public static KillSwitchDecision Evaluate(IEnumerable<KillSwitchRule> rules, Version version, OsType osType) =>
            new() { MatchedRule = rules.FirstOrDefault(r => r.Matches(version, osType)) };
    }
}
