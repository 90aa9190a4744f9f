namespace Deku.Services;

/// <summary>
/// Stand-in for the billing service that grants the "Pro" entitlement: no purchase can be checked here, so it
/// answers "not Pro" unless a test sets it.
/// </summary>
public class DekuAllowProProvider
{
    public bool AllowPro { get; set; }
}
