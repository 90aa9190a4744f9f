/*
 * Fills a list control's children with menu items chosen by a list id. BuildDynamicList awaits
 * BuildDynamicListMenuItems and stores the result on the list. The builder either returns the
 * client-side window list or, when a brain context exists, reads pins, thought type, link type or
 * tag trees and turns each entry into a menu item. Each item is flagged as focused, current or
 * attached for the active focus or selection. Trees are flattened with an indent depth so nesting
 * survives in a flat menu, and errors inside the switch are logged rather than thrown.
 */
using Deku.Services;
using Dekutron.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Http;
using Microsoft.JSInterop;
using System.Runtime.InteropServices;
using TheBrain.Sys.Logging;
using Venus;
using Venus.CommandManager;
using VulcanShared.Services;

namespace Dekutron.Pages;

public partial class DekutronContainer : VenusComponentBase, IDekuContainer, IAsyncDisposable, ICommandStatusComponent
{
    /// <summary>
    /// Overwrites the list's prebuilt children; for ids other than WindowList the builder returns
    /// an empty list rather than null when it has nothing to show.
    /// </summary>
    public async Task BuildDynamicList(DekutronList list,
        string listId)
    {
        var menuItems = await BuildDynamicListMenuItems(listId);
        list.PrebuiltChildren = menuItems;
    }

    private async Task<List<DynamicMenuItem>> BuildDynamicListMenuItems(
        string listId)
    {
        // Shared result for every case; it stays empty when the id matches no case, a case exits
        // early, or an exception is thrown before any item is added.
        var menuItems = new List<DynamicMenuItem>();

        // WindowList is a client-side list — no BrainContext needed
        if (listId == "WindowList")
            return BuildWindowList();

        // Without a brain context only the window list can be built, so every other id yields an
        // empty list here.
        var brainContext = InteractionManager?.BrainContext;
        if (brainContext == null)
            return menuItems;

        var settings = InteractionManager?.InteractionContext?.BrainSettings;
        var iconDir = GetMenuIconDir();
        // Nullable focus id; PinnedThoughts uses it only for marking, while ThoughtTypes and Tags
        // add nothing at all when it has no value.
        var focusedThoughtId = GetMenuFocusedThoughtId();

        try
        {
            switch (listId)
            {
                case "PinnedThoughts":
                {
                    var pins = await brainContext.GetPinsAsync();
                    foreach (var pin in pins)
                    {
                        // With no focused thought every pin is rendered unmarked.
                        var isFocused = focusedThoughtId.HasValue &&
                                        pin.Id == focusedThoughtId.Value;
                        menuItems.Add(await RenderThoughtMenuItemAsync(
                            brainContext, pin, isFocused, iconDir, settings));
                    }

                    break;
                }

                // Unrecognised ids leave the list empty; where default sits among the cases has no
                // effect on matching.
                default:
                    break;

                case "ThoughtTypes":
                {
                    if (!focusedThoughtId.HasValue)
                        break;

                    // If the focused thought is not found, currentTypeId is null, so every type is
                    // still listed but none is marked current.
                    var thought = brainContext.BrainGraph
                        .GetThoughts([focusedThoughtId.Value], true)
                        .FirstOrDefault();

                    var currentTypeId = thought?.TypeId;
                    var thoughtTypeTree = await brainContext.GetThoughtTypeTreeAsync();
                    // Turns the type hierarchy into (type, indent) pairs so each menu item can
                    // carry its depth.
                    var flatTypes = FlattenTree(thoughtTypeTree.RootNode,
                        t => t.CleanedUpName);
                    foreach (var (type, indent) in flatTypes)
                    {
                        var isCurrent = currentTypeId.HasValue &&
                                        type.Id == currentTypeId.Value;
                        menuItems.Add(await RenderThoughtMenuItemAsync(
                            brainContext, type, isCurrent, iconDir, settings,
                            indent));
                    }

                    break;
                }

                case "LinkTypes":
                {
                    // Only the first selected link is used, so with several links selected only
                    // that link's type is marked.
                    var selectedLink = InteractionManager?.InteractionContext
                        ?.GetSelectedLinks()
                        ?.FirstOrDefault();
                    if (selectedLink == null)
                        break;

                    var linkTypeTree = await brainContext.GetLinkTypeTreeAsync();
                    var flatLinkTypes = FlattenTree(linkTypeTree.RootNode,
                        l => l.CleanedUpName);
                    foreach (var (linkType, indent) in flatLinkTypes)
                    {
                        var isCurrent = linkType.Id == selectedLink.TypeId;
                        menuItems.Add(RenderLinkTypeMenuItem(linkType,
                            isCurrent, iconDir, settings, indent));
                    }

                    break;
                }

                case "SelectionTypes":
                {
                    var selected = InteractionManager?.SelectedThoughts;
                    if (selected == null || selected.Count == 0)
                        break;

                    // Check if all selected thoughts share the same type
                    var sameTypeId = selected[0].TypeId;
                    // Starts at index 1 because index 0 seeded the value; for types A, A, B the
                    // mismatch at index 2 clears it to null and the loop stops.
                    for (var i = 1; i < selected.Count; i++)
                    {
                        if (selected[i].TypeId != sameTypeId)
                        {
                            sameTypeId = null;
                            break;
                        }
                    }

                    var thoughtTypeTree = await brainContext.GetThoughtTypeTreeAsync();
                    var flatTypes = FlattenTree(thoughtTypeTree.RootNode,
                        t => t.CleanedUpName);
                    foreach (var (type, indent) in flatTypes)
                    {
                        // A null or empty type id means there is no shared type, so no entry is
                        // marked current.
                        var isCurrent = sameTypeId.HasValue &&
                                        sameTypeId.Value != Guid.Empty &&
                                        type.Id == sameTypeId.Value;
                        menuItems.Add(await RenderThoughtMenuItemAsync(
                            brainContext, type, isCurrent, iconDir, settings,
                            indent));
                    }

                    break;
                }

                case "Tags":
                {
                    if (!focusedThoughtId.HasValue)
                        break;

                    // Get attached tags
                    HashSet<Guid> attachedTagIds;
                    // A failed graph fetch is treated as no attached tags, so the full tag list
                    // still renders with nothing marked.
                    try
                    {
                        var focusedGraphResponse = await brainContext
                            .GetThoughtGraphAsync(focusedThoughtId.Value);
                        attachedTagIds = focusedGraphResponse.Data.Tags
                            .Select(t => t.Id)
                            .ToHashSet();
                    }
                    catch
                    {
                        attachedTagIds = new HashSet<Guid>();
                    }

                    var thoughtTagTree = await brainContext.GetThoughtTagTreeAsync();
                    var flatTags = FlattenTree(thoughtTagTree.RootNode,
                        t => t.CleanedUpName);
                    foreach (var (tag, indent) in flatTags)
                    {
                        var isAttached = attachedTagIds.Contains(tag.Id);
                        menuItems.Add(await RenderThoughtMenuItemAsync(
                            brainContext, tag, isAttached, iconDir, settings,
                            indent));
                    }

                    break;
                }

                case "SelectionTags":
                {
                    var selected = InteractionManager?.SelectedThoughts;
                    if (selected == null || selected.Count == 0)
                        break;

                    // Build intersection of tags across all selected thoughts
                    var commonTagIds = new HashSet<Guid>();
                    var first = true;
                    // The first thought seeds the set and each later one narrows it; tags {a, b}
                    // then {b, c} leave {b}.
                    foreach (var thought in selected)
                    {
                        // Unlike the Tags case, a failed fetch here is not caught locally, so it
                        // reaches the outer handler and the tag list is skipped.
                        var graphResponse = await brainContext
                            .GetThoughtGraphAsync(thought.Id);
                        var tagIds = graphResponse.Data.Tags
                            .Select(tag => tag.Id)
                            .ToHashSet();

                        if (first)
                        {
                            commonTagIds.UnionWith(tagIds);
                            first = false;
                        }
                        else
                        {
                            commonTagIds.IntersectWith(tagIds);
                        }

                        // Once the intersection is empty it cannot grow again, so the remaining
                        // thoughts are not fetched.
                        if (commonTagIds.Count == 0)
                            break;
                    }

                    var thoughtTagTree = await brainContext.GetThoughtTagTreeAsync();
                    var flatTags = FlattenTree(thoughtTagTree.RootNode,
                        t => t.CleanedUpName);
                    foreach (var (tag, indent) in flatTags)
                    {
                        menuItems.Add(await RenderThoughtMenuItemAsync(
                            brainContext, tag,
                            commonTagIds.Contains(tag.Id),
                            iconDir, settings, indent));
                    }

                    break;
                }
            }
        }
        catch (Exception ex)
        {
            // Only the exception message is logged, and execution continues to return whatever
            // items were added before the failure.
            logger.Error(
                LogMessage.Create(
                    $"Error building dynamic list '{listId}': {ex.Message}"));
        }

        return menuItems;
    }

}
