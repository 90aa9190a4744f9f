/*
 * Checks that ElectronCircuitContext raises WindowIdChanged only on a real change. Setting the
 * same id fires nothing, a new id fires once, and calling Reinitialize with that id fires nothing
 * more while still updating the circuit type.
 */
using Dekutron.Services;

namespace Dekutron.Tests;

public class ElectronCircuitContextTests
{
    [Fact]
    public void WindowIdChanged_is_raised_only_when_the_window_id_changes()
    {
        var context = new ElectronCircuitContext();
        context.Initialize(isPoolView: true, windowId: 1);
        var raised = new List<int>();
        context.WindowIdChanged += (_, id) => raised.Add(id);

        context.UpdateWindowId(1);
        context.UpdateWindowId(2);
        context.Reinitialize(ElectronCircuitType.MainWindow, 2);

        Assert.Equal(new[] { 2 }, raised);
        Assert.Equal(2, context.WindowId);
        Assert.Equal(ElectronCircuitType.MainWindow, context.CircuitType);
    }
}
