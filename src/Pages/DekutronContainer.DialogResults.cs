/*
 * Handles two dialog and event outcomes for the container. An update trigger sets the
 * pending-update flag and re-renders through the component's dispatcher. Creating a type or tag
 * trims the entered name, then applies it to the menu-focused thought or to every selected
 * thought, depending on which list opened the dialog. It then sends a menu state snapshot and
 * always hides the dialog.
 */
using Microsoft.AspNetCore.Components;
using Venus;
using Deku.Services;
using System.Text.Json;
using Venus.CommandManager;
using TheBrain.Sys.Logging;
using TheBrain.Client;

namespace Dekutron.Pages;

public partial class DekutronContainer : VenusComponentBase, IDekuContainer, IAsyncDisposable, ICommandStatusComponent
{
	// Sets the flag then forces a re-render.
	private async void UpdateTriggeredHandler()
	{
		// Nothing awaits this async void handler, so any exception has to be caught and logged
		// here.
		try
		{
			_showPendingUpdatePage = true;
			// InvokeAsync runs StateHasChanged on the component's dispatcher, so the handler also
			// works when it is called from outside that context.
			await InvokeAsync(StateHasChanged);
		}
		catch (Exception ex)
		{
			logger.Error(LogMessage.Create($"Exception occurred in UpdateTriggeredHandler: {ex}"));
		}
	}

	private async Task PerformMenuCreateTypeTagAsync(string name)
	{
		try
		{
			// A null or whitespace-only name becomes empty, so the length check skips all work,
			// but the finally block still hides the dialog.
			name = name?.Trim() ?? string.Empty;
			BrainContext? context = InteractionManager?.BrainContext;
			if (name.Length != 0 && context != null)
			{
				bool autoCapitalize = ClientInfo.UserSettings?.AutoCapitalizeThoughtNameOnCreation ?? false;
				// The list id chosen when the dialog opened decides the target; an unmatched id
				// changes nothing, but the snapshot is still sent.
				switch (_createTypeTagDialogListId)
				{
					case "ThoughtTypes":
						{
							Guid? thoughtId = GetMenuFocusedThoughtId();
							if (thoughtId != null)
							{
								await context.SetTypeAsync(thoughtId.Value, name, autoCapitalize);
							}
							break;
						}
					case "Tags":
						{
							Guid? thoughtId = GetMenuFocusedThoughtId();
							if (thoughtId != null)
							{
								await context.SetTagAsync(thoughtId.Value, name, autoCapitalize);
							}
							break;
						}
					case "SelectionTypes":
						{
							List<Guid>? thoughtIds = InteractionManager?.SelectedThoughts?.Select(t => t.Id).ToList();
							// An empty or missing selection skips the call.
							if (thoughtIds != null && thoughtIds.Count > 0)
							{
								await context.SetSelectionTypeAsync(thoughtIds, name, autoCapitalize);
							}
							break;
						}
					case "SelectionTags":
						{
							List<Guid>? thoughtIds = InteractionManager?.SelectedThoughts?.Select(t => t.Id).ToList();
							if (thoughtIds != null && thoughtIds.Count > 0)
							{
								await context.SetSelectionTagAsync(thoughtIds, name, autoCapitalize);
							}
							break;
						}
				}
				await SendMenuStateSnapshotAsync();
			}
		}
		catch (Exception ex)
		{
			logger.Error(LogMessage.Create($"Error creating type/tag from native menu: {ex.Message}"));
		}
		finally
		{
			// This runs on success, skip and error alike.
			_createTypeTagDialog?.Hide();
		}
	}
}
