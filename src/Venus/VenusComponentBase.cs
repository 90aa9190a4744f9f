using Microsoft.AspNetCore.Components;

namespace Venus;

/// <summary>Base of the app's pages and containers: <see cref="Initialize"/> runs once, before the first render.</summary>
public abstract class VenusComponentBase : ComponentBase
{
    protected override void OnInitialized()
    {
        Initialize();
    }

    protected virtual void Initialize()
    {
    }
}
