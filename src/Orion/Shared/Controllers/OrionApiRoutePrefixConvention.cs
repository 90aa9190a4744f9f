using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationModels;

namespace Orion.Shared.Controllers;

/// <summary>
/// Puts the routes of the Local API controllers (those deriving from OrionControllerBase) under
/// "api"; other controllers (file downloads) keep their routes.
/// </summary>
public class OrionApiRoutePrefixConvention : IApplicationModelConvention
{
    private static readonly AttributeRouteModel Prefix = new(new RouteAttribute("api"));

    public void Apply(ApplicationModel application)
    {
        foreach (var controller in application.Controllers)
        {
            if (!typeof(OrionControllerBase).IsAssignableFrom(controller.ControllerType))
            {
                continue;
            }
            foreach (var selector in controller.Selectors)
            {
                selector.AttributeRouteModel = selector.AttributeRouteModel == null
                    ? new AttributeRouteModel(new RouteAttribute("api/[controller]"))
                    : AttributeRouteModel.CombineAttributeRouteModel(Prefix, selector.AttributeRouteModel);
            }
        }
    }
}
