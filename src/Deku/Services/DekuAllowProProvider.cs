namespace Deku.Services;

/// <summary>
/// Stand-in for the billing service that grants the "Pro" entitlement: no purchase can be checked here, and
/// nothing asks it yet.
/// </summary>
public class DekuAllowProProvider
{
}
