/*
 * Builds a graphics benchmark page by hand in BuildRenderTree: a toolbar with renderer and
 * curve-count selects, a Start/Stop toggle, an Exit button, FPS and info placeholders, and a
 * full-size canvas. After the first render it imports a JavaScript module, and every start, stop
 * and destroy call goes through that module reference. The C# side passes element ids so the
 * script can draw on the canvas and write FPS and renderer text straight into the DOM. _isRunning
 * decides which button shows and whether the selects are disabled. Exit stops a running benchmark
 * before navigating home, and disposal destroys the benchmark before releasing the module.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Venus;
using Deku.Services;
using Microsoft.JSInterop;

namespace Dekutron.Pages;

[Route("/graphics-benchmark")]
public class GraphicsBenchmarkPage : VenusComponentBase, IAsyncDisposable
{
	/// <summary>
	/// Emitted as raw markup at the start of every render; the class names match the elements built
	/// below.
	/// </summary>
	private const string BenchmarkStyles = """
	<style>
		.benchmark-page {
			display: flex;
			flex-direction: column;
			width: 100%;
			height: 100vh;
			background-color: #000;
			overflow: hidden;
		}

		.controls-row {
			display: flex;
			flex-direction: row;
			align-items: center;
			gap: 16px;
			padding: 12px 16px;
			background-color: #1a1a1a;
			border-bottom: 1px solid #333;
			flex-shrink: 0;
		}

		.control-group {
			display: flex;
			flex-direction: row;
			align-items: center;
			gap: 8px;
		}

		.control-label {
			color: #ccc;
			font-size: 14px;
		}

		.control-select {
			padding: 6px 12px;
			font-size: 14px;
			background-color: #333;
			color: #fff;
			border: 1px solid #555;
			border-radius: 4px;
			cursor: pointer;
		}

		@media (hover: hover) {
			.control-select:hover {
				border-color: #777;
			}
		}

		.control-button {
			padding: 6px 16px;
			font-size: 14px;
			background-color: #2563eb;
			color: #fff;
			border: none;
			border-radius: 4px;
			cursor: pointer;
			transition: background-color 0.2s;
		}

		@media (hover: hover) {
			.control-button:hover {
				background-color: #1d4ed8;
			}
		}

		.control-button:disabled {
			background-color: #555;
			cursor: not-allowed;
		}

		.control-button.stop {
			background-color: #dc2626;
		}

		@media (hover: hover) {
			.control-button.stop:hover {
				background-color: #b91c1c;
			}
		}

		.control-button.exit {
			background-color: #6b7280;
		}

		@media (hover: hover) {
			.control-button.exit:hover {
				background-color: #4b5563;
			}
		}

		.fps-display {
			color: #22c55e;
			font-size: 18px;
			font-weight: bold;
			font-family: monospace;
			min-width: 120px;
		}

		.info-display {
			color: #888;
			font-size: 14px;
			font-family: monospace;
			margin-left: auto;
		}

		.canvas-container {
			flex: 1;
			position: relative;
			overflow: hidden;
		}

		.benchmark-canvas {
			position: absolute;
			top: 0;
			left: 0;
			width: 100%;
			height: 100%;
		}
	</style>
	""";

	/// <summary>
	/// Only Value is passed to the script; Label is display text with digit grouping.
	/// </summary>
	private static readonly (int Value, string Label)[] CurveCountOptions =
	{
		(100, "100"),
		(500, "500"),
		(1000, "1,000"),
		(5000, "5,000"),
		(10000, "10,000"),
		(50000, "50,000"),
		(100000, "100,000"),
		(500000, "500,000"),
	};

	/// <summary>
	/// Must match an option value in the renderer select, because it is sent unchanged to the
	/// script's initialize call.
	/// </summary>
	private string _selectedRenderer = "canvas2d";
	private int _selectedCurveCount = 1000;

	private bool _isRunning;
	/// <summary>
	/// Null until the import after first render completes, so Start and Stop do nothing before
	/// then.
	/// </summary>
	private IJSObjectReference? _benchmarkModule;

	[Inject] private IWindowTabManagerAccessor WindowTabManagerAccessor { get; set; } = null!;
	[Inject] private IJSRuntime JSRuntime { get; set; } = null!;

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.AddMarkupContent(0, BenchmarkStyles);

		builder.OpenElement(1, "div");
		builder.AddAttribute(2, "class", "benchmark-page");

		builder.OpenElement(3, "div");
		builder.AddAttribute(4, "class", "controls-row");

		// Renderer selection
		builder.OpenElement(5, "div");
		builder.AddAttribute(6, "class", "control-group");
		builder.AddMarkupContent(7, "<span class=\"control-label\">Renderer:</span>");
		builder.OpenElement(8, "select");
		builder.AddAttribute(9, "class", "control-select");
		// Disabled while running, so renderer and curve count stay fixed for the length of a run.
		builder.AddAttribute(10, "disabled", _isRunning);
		builder.AddAttribute(11, "value", BindConverter.FormatValue(_selectedRenderer));
		builder.AddAttribute(12, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _selectedRenderer = value, _selectedRenderer));
		// Marks value as the attribute that onchange updates, so the renderer keeps the bound
		// value and the browser's selection in step.
		builder.SetUpdatesAttributeName("value");
		builder.OpenElement(13, "option");
		builder.AddAttribute(14, "value", "canvas2d");
		builder.AddContent(15, "Canvas 2D");
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();

		// Curve count selection
		builder.OpenElement(16, "div");
		builder.AddAttribute(17, "class", "control-group");
		builder.AddMarkupContent(18, "<span class=\"control-label\">Curves:</span>");
		builder.OpenElement(19, "select");
		builder.AddAttribute(20, "class", "control-select");
		builder.AddAttribute(21, "disabled", _isRunning);
		builder.AddAttribute(22, "value", BindConverter.FormatValue(_selectedCurveCount));
		// The binder parses the chosen option's string back to int, for example "5000" to 5000.
		builder.AddAttribute(23, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => _selectedCurveCount = value, _selectedCurveCount));
		builder.SetUpdatesAttributeName("value");
		foreach (var option in CurveCountOptions)
		{
			builder.OpenElement(24, "option");
			// Invariant formatting keeps values such as 10000 free of group separators, so the
			// binder can parse them back.
			builder.AddAttribute(25, "value", option.Value.ToString(CultureInfo.InvariantCulture));
			builder.AddContent(26, option.Label);
			builder.CloseElement();
		}
		builder.CloseElement();
		builder.CloseElement();

		// Stop and Start use separate sequence numbers, so switching state replaces the button
		// instead of patching it.
		if (_isRunning)
		{
			builder.OpenElement(27, "button");
			builder.AddAttribute(28, "class", "control-button stop");
			builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StopBenchmark));
			builder.AddContent(30, "Stop");
			builder.CloseElement();
		}
		else
		{
			builder.OpenElement(31, "button");
			builder.AddAttribute(32, "class", "control-button");
			builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartBenchmark));
			builder.AddContent(34, "Start");
			builder.CloseElement();
		}

		builder.OpenElement(35, "button");
		builder.AddAttribute(36, "class", "control-button exit");
		builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExitBenchmarkAsync));
		builder.AddContent(38, "Exit");
		builder.CloseElement();

		// This markup string never changes, so a re-render leaves the text the script has written
		// into these divs in place.
		builder.AddMarkupContent(39, "<div id=\"fps-display\" class=\"fps-display\">FPS: 0</div><div id=\"renderer-info\" class=\"info-display\"></div>");
		builder.CloseElement();

		builder.AddMarkupContent(40, "<div class=\"canvas-container\"><canvas id=\"benchmark-canvas\" class=\"benchmark-canvas\"></canvas></div>");
		builder.CloseElement();
	}

	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		if (firstRender)
		{
			// JS interop is only available after rendering, and by this point the canvas element
			// exists.
			_benchmarkModule = await JSRuntime.InvokeAsync<IJSObjectReference>(
				"import", "./_content/VulcanShared/js/dist/graphicsBenchmark.js");
		}
	}

	private async Task StartBenchmark()
	{
		if (_benchmarkModule == null)
			return;

		// The page re-renders before initialize is awaited, so the selects are disabled and Stop
		// is shown during setup.
		_isRunning = true;
		StateHasChanged();

		var success = await _benchmarkModule.InvokeAsync<bool>(
			"graphicsBenchmark.initialize",
			"benchmark-canvas", _selectedRenderer, _selectedCurveCount,
			"fps-display", "renderer-info");

		// If initialize reports failure, the flag is reset and the Start button comes back.
		if (success)
			await _benchmarkModule.InvokeVoidAsync("graphicsBenchmark.start");
		else
		{
			_isRunning = false;
			StateHasChanged();
		}
	}

	private async Task StopBenchmark()
	{
		if (_benchmarkModule == null)
			return;

		await _benchmarkModule.InvokeVoidAsync("graphicsBenchmark.stop");
		_isRunning = false;
		StateHasChanged();
	}

	private async Task ExitBenchmarkAsync()
	{
		// The animation is stopped first so nothing keeps running while the page navigates away.
		if (_isRunning)
			await StopBenchmark();

		// Navigate back to the normal UI — Blazor will dispose this component
		// and remove the canvas from the DOM on its next render
		var tabManager = WindowTabManagerAccessor.WindowTabManager;
		// Without a tab manager, Exit only stops the benchmark.
		if (tabManager != null)
			await tabManager.NavigateAndUpdateTabsAsync("/", forceUseCurrentTab: true, showWaitCursor: true);
	}

	public async ValueTask DisposeAsync()
	{
		if (_benchmarkModule != null)
		{
			// The script is told to destroy the benchmark first, because the module reference
			// cannot be used after DisposeAsync.
			await _benchmarkModule.InvokeVoidAsync("graphicsBenchmark.destroy");
			await _benchmarkModule.DisposeAsync();
		}
	}
}
