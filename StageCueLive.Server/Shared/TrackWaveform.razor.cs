using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace StageCueLive.Server.Shared;

/// <summary>
/// The setlist's per-track waveform background - one <c>&lt;svg&gt;</c> path built from the
/// track's loudness peaks, mirrored around a horizontal centre line. It uses no ids,
/// <c>&lt;clipPath&gt;</c> or <c>&lt;defs&gt;</c>, so any number of rows can render it side by side;
/// the shape lives entirely in the path's own <c>d</c> data.
/// <para>
/// <c>OnParametersSet</c> only rebuilds the path data when the peaks array reference differs from
/// the last one drawn, and <c>ShouldRender</c> skips re-rendering until that happens.
/// </para>
/// </summary>
public sealed class TrackWaveform : ComponentBase
{
    // One unit per peak - the viewBox just scales to whatever resolution the profile has rather
    // than hard-coding a pixel width.
    private int Points => Math.Max(1, Peaks.Length);

    /// <summary>
    /// Replacing the array with a new one redraws the waveform, but changing values inside the same
    /// array does not, because OnParametersSet compares references only.
    /// </summary>
    [Parameter] public float[] Peaks { get; set; } = [];

    private string _path = "";
    private float[]? _renderedPeaks;
    private bool _dirty = true;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "svg");
        builder.AddAttribute(1, "class", "track-waveform");
        // Height is fixed at 100 units with the centre line at 50. With preserveAspectRatio
        // "none", e.g. 400 peaks stretch to fill whatever width the row has.
        builder.AddAttribute(2, "viewBox", "0 0 " + Points + " 100");
        builder.AddAttribute(3, "preserveAspectRatio", "none");
        builder.AddAttribute(4, "aria-hidden", "true");

        if (_path.Length > 0)
        {
            builder.OpenElement(5, "path");
            builder.AddAttribute(6, "d", _path);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(7, "line");
            builder.AddAttribute(8, "x1", "0");
            builder.AddAttribute(9, "y1", "50");
            // Flat placeholder line across the full width when there are no peaks; Points is at
            // least 1, so the line never has zero length.
            builder.AddAttribute(10, "x2", Points);
            builder.AddAttribute(11, "y2", "50");
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // Returning early leaves _dirty false, so ShouldRender skips the parent-driven re-render.
        if (ReferenceEquals(Peaks, _renderedPeaks)) return;

        _renderedPeaks = Peaks;
        _path = BuildPath(Peaks);
        _dirty = true;
    }

    protected override bool ShouldRender()
    {
        // Renders once per change of the peaks array, then stays quiet until the array is replaced
        // again.
        if (!_dirty) return false;

        _dirty = false;
        return true;
    }

    /// <summary>Builds a closed area-fill path mirrored around the centre line: along the upper edge
    /// of every peak, then back along the lower edge. An empty profile yields no path, and the
    /// markup draws a flat centre line instead.</summary>
    private static string BuildPath(float[] peaks)
    {
        if (peaks.Length == 0) return "";

        var sb = new StringBuilder("M0,50");
        for (var i = 0; i < peaks.Length; i++)
            sb.Append(" L").Append(i).Append(',').Append(Y(50f - 48f * peaks[i]));
        for (var i = peaks.Length - 1; i >= 0; i--)
            sb.Append(" L").Append(i).Append(',').Append(Y(50f + 48f * peaks[i]));
        return sb.Append(" Z").ToString();
    }

    /// <summary>
    /// Uses the invariant culture so a comma-decimal locale can't break the path syntax; one
    /// decimal place keeps the d string short.
    /// </summary>
    private static string Y(float value) => value.ToString("0.#", CultureInfo.InvariantCulture);
}
