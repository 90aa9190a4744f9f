namespace Dekutron.Pages;

public partial class DekutronContainer
{
    // Sets the focused thought's type, or clears it when it already has that type.
    private async Task ToggleFocusedThoughtTypeAsync(Guid typeId)
    {
        var context = InteractionManager?.BrainContext;
        var thoughtId = GetMenuFocusedThoughtId();
        if (context == null || thoughtId == null)
            return;

        // The type is read from the graph rather than the menu selection. If the thought is not
        // found, the current type is null and the type is set.
        var currentTypeId = context.BrainGraph
            .GetThoughts(new List<Guid> { thoughtId.Value }, true, false, true, null)
            .FirstOrDefault()?.TypeId;

        if (currentTypeId == typeId)
            await context.ClearThoughtTypeAsync(thoughtId.Value);
        else
            await context.SetTypeAsync(thoughtId.Value, typeId);

        // The snapshot is sent only after the change is awaited, so the menu state reflects it.
        // The early returns above send none.
        await SendMenuStateSnapshotAsync();
    }

    // Adds the tag to the focused thought, or removes it when already tagged.
    private async Task ToggleFocusedThoughtTagAsync(Guid tagId)
    {
        var context = InteractionManager?.BrainContext;
        var thoughtId = GetMenuFocusedThoughtId();
        if (context == null || thoughtId == null)
            return;

        var graph = await context.GetThoughtGraphAsync(thoughtId.Value, false, null);

        // The full graph is fetched just to read the current tags and decide whether to add or
        // remove.
        if (graph.Data.Tags.Any(t => t.Id == tagId))
            await context.RemoveTagAsync(thoughtId.Value, tagId);
        else
            await context.SetTagAsync(thoughtId.Value, tagId);

        await SendMenuStateSnapshotAsync();
    }

    // Sets the type of all selected thoughts, or clears it when all of them already have it.
    private async Task ToggleSelectionTypeAsync(Guid selectionTypeId)
    {
        var context = InteractionManager?.BrainContext;
        var selected = InteractionManager?.SelectedThoughts;
        if (context == null || selected == null || selected.Count <= 0)
            return;

        var ids = selected.Select(t => t.Id).ToList();

        // Clearing happens only when every selected thought already has the type. A mixed
        // selection gets the type set on all of them.
        if (selected.All(t => t.TypeId == selectionTypeId))
            await context.ClearSelectionTypeAsync(ids);
        else
            await context.SetSelectionTypeAsync(ids, selectionTypeId);

        await SendMenuStateSnapshotAsync();
    }

    // Tags all selected thoughts, or removes the tag when every one of them already has it.
    private async Task ToggleSelectionTagAsync(Guid selectionTagId)
    {
        var context = InteractionManager?.BrainContext;
        var ids = InteractionManager?.SelectedThoughts?.Select(t => t.Id).ToList();
        if (context == null || ids == null || ids.Count <= 0)
            return;

        // One graph fetch is made per selected id until the first untagged thought is found. From
        // that point the tag is set on all of them, so removal happens only when every one is
        // tagged.
        bool allTagged = true;
        foreach (var id in ids)
        {
            var graph = await context.GetThoughtGraphAsync(id, false, null);
            if (graph.Data.Tags.All(t => t.Id != selectionTagId))
            {
                allTagged = false;
                break;
            }
        }

        if (allTagged)
            await context.RemoveSelectionTagAsync(ids, selectionTagId);
        else
            await context.SetSelectionTagAsync(ids, selectionTagId);

        await SendMenuStateSnapshotAsync();
    }

    // Applies the link type to the first selected link.
    private async Task ApplySelectedLinkTypeAsync(Guid linkTypeId)
    {
        var context = InteractionManager?.BrainContext;
        // Only the first selected link changes; the other selected links keep their type.
        var link = InteractionManager?.InteractionContext?.GetSelectedLinks()?.FirstOrDefault();
        if (context == null || link == null)
            return;

        await context.SetLinkTypeAsync(link.Id, linkTypeId);

        await SendMenuStateSnapshotAsync();
    }

}
