using Microsoft.AspNetCore.Mvc;

namespace Orion.Shared.Controllers;

/// <summary>Base of the Local API controllers; OrionApiRoutePrefixConvention puts their routes under /api.</summary>
[ApiController]
public abstract class OrionControllerBase : ControllerBase
{
}
