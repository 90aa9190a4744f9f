/*
 * Renders one component, chosen by name from the query string, inside a bare container, or shows
 * an error line when the name does not resolve. OnInitialized runs before the first render. It
 * initializes the circuit context once with the window id, resolves the type through the registry,
 * decodes the URL-encoded JSON parameters into plain CLR values, and adds WindowId when the
 * component declares it as a parameter. BuildRenderTree then hands the type and dictionary to
 * DynamicComponent. When decoding fails, the parameters are left null, so the component still
 * renders with its defaults.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System.Text.Json;
using Dekutron.Services;
using TheBrain.Sys.Logging;

namespace Dekutron.Pages;

/// <summary>
/// Slim Blazor page for lightweight Electron windows.
/// Renders only the target component with minimal CSS — no app shell, tabs, or hamburger menu.
/// Query params: component (name), windowId, params (URL-encoded JSON dictionary).
/// </summary>
[Route("/lightweight")]
public class LightweightPage : ComponentBase
{
	private const string LightweightStyles = """
	<style>
	    .lightweight-container {
	        width: 100%;
	        height: 100%;
	        overflow: hidden;
	    }
	    .lightweight-error {
	        padding: 16px;
	        color: #ff6b6b;
	        font-family: sans-serif;
	    }
	</style>
	""";

	private static readonly ILogger logger = LogManager.GetLogger("Dekutron.Pages.LightweightPage");

	[Inject] private ElectronCircuitContext CircuitContext { get; set; } = null!;

	[SupplyParameterFromQuery(Name = "component")] public string? Component { get; set; }
	[SupplyParameterFromQuery(Name = "params")] public string? Params { get; set; }
	/// <summary>
	/// Stays 0 when the query has no windowId.
	/// </summary>
	[SupplyParameterFromQuery(Name = "windowId")] public int WindowId { get; set; }

	private Type? _componentType;
	private Dictionary<string, object?>? _parameters;
	private string? _errorMessage;

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.AddMarkupContent(0, LightweightStyles);

		builder.OpenElement(1, "div");
		builder.AddAttribute(2, "class", "lightweight-container");
		if (_componentType != null)
		{
			builder.OpenComponent<DynamicComponent>(3);
			builder.AddComponentParameter(4, "Type", _componentType);
			// The dictionary may be null, which DynamicComponent treats as no parameters.
			builder.AddComponentParameter(5, "Parameters", _parameters);
			builder.CloseComponent();
		}
		else if (!string.IsNullOrEmpty(_errorMessage))
		{
			builder.OpenElement(6, "div");
			builder.AddAttribute(7, "class", "lightweight-error");
			builder.AddContent(8, _errorMessage);
			builder.CloseElement();
		}
		builder.CloseElement();
	}

	protected override void OnInitialized()
	{
		// Initialize circuit context exactly once
		if (!CircuitContext.IsInitialized)
		{
			CircuitContext.Initialize(ElectronCircuitType.Lightweight, WindowId);
		}

		_componentType = LightweightComponentRegistry.GetComponentType(Component);
		if (_componentType == null)
		{
			// The message repeats the raw query value, so an absent name appears as ''.
			_errorMessage = $"Component '{Component}' not found";
			logger.Error(LogMessage.Create(_errorMessage));
			return;
		}

		_parameters = DecodeParameters(Params);
		// A component that takes a WindowId parameter is told its window, which the opener puts only in the URL.
		if (_componentType.GetProperty("WindowId")?.IsDefined(typeof(ParameterAttribute), true) == true)
			(_parameters ??= new())["WindowId"] = WindowId;

		logger.Info(LogMessage.Create($"Lightweight page rendering component '{Component}' for window {WindowId}"));
	}

	private static Dictionary<string, object?>? DecodeParameters(string? encodedParams)
	{
		if (string.IsNullOrEmpty(encodedParams))
		{
			return null;
		}

		try
		{
			// The text is unescaped again before parsing; the JSON must be an object at the top
			// level, or Deserialize throws and the catch returns null.
			var json = Uri.UnescapeDataString(encodedParams);
			var rawDict = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json);
			// A literal JSON null deserializes to a null dictionary.
			if (rawDict == null)
			{
				return null;
			}

			var result = new Dictionary<string, object?>();
			foreach (var kvp in rawDict)
			{
				// Convert JsonElement back to primitive CLR types
				result[kvp.Key] = ConvertJsonElement(kvp.Value);
			}
			return result;
		}
		catch (Exception ex)
		{
			logger.Error(LogMessage.Create($"Failed to decode lightweight params: {ex.Message}"));
			return null;
		}
	}

	private static object? ConvertJsonElement(JsonElement element)
	{
		// Numbers take the narrowest fit: 5 becomes int, 3000000000 becomes long, and 1.5 becomes
		// double. Arrays become object?[] and objects become nested dictionaries, converted
		// recursively. Any other kind falls back to its string form.
		return element.ValueKind switch
		{
			JsonValueKind.String => element.GetString() ?? string.Empty,
			JsonValueKind.Number => element.TryGetInt32(out var i) ? (object)i
				: element.TryGetInt64(out var l) ? (object)l
				: element.GetDouble(),
			JsonValueKind.True => true,
			JsonValueKind.False => false,
			JsonValueKind.Null => null,
			JsonValueKind.Array => element.EnumerateArray().Select(ConvertJsonElement).ToArray(),
			JsonValueKind.Object => element.EnumerateObject()
				.ToDictionary(p => p.Name, p => ConvertJsonElement(p.Value)),
			_ => element.ToString()
		};
	}
}
