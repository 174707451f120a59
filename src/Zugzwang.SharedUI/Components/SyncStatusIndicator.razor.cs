/*
 * Renders a status pill for a periodic task source: a div whose class comes from the source's
 * state, holding a dot span and a text span, followed by an inline style block. The text is
 * rebuilt on each render from the source's state, last run time and next run time, with the labels
 * and compact mode supplied as parameters. A timer started in OnInitialized requests a repaint
 * every second so the countdown advances, and Dispose stops it.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Zugzwang.Infrastructure.Sync;

namespace Zugzwang.SharedUI.Components;

/// <summary>
/// Reusable live status pill for a <see cref="IPeriodicTaskStatus"/> source:
/// a colored dot (idle / running / ok / failed / disabled), a line of text
/// (running state · last run time · next run countdown), and a 1-second repaint
/// ticker so the countdown ticks without any polling from the source itself.
/// </summary>
public class SyncStatusIndicator : ComponentBase, IDisposable
{
    /// <summary>
    /// Emitted on every render; the sync-{suffix} class from DotClass picks the dot color, and only
    /// the running state animates the pulse.
    /// </summary>
    private const string Styles = """
        <style>
            .sync-status {
                display: inline-flex;
                align-items: center;
                gap: 7px;
                font-size: 11.5px;
                color: #6b7480;
                font-family: var(--font-mono, 'IBM Plex Mono', monospace);
            }
            .sync-dot {
                width: 8px;
                height: 8px;
                border-radius: 50%;
                flex-shrink: 0;
                background: #9aa3ad;
            }
            .sync-ok .sync-dot      { background: #2a6647; }
            .sync-fail .sync-dot    { background: #a23b2c; }
            .sync-off .sync-dot     { background: #c4c9d0; }
            .sync-idle .sync-dot    { background: #34618a; }
            .sync-running .sync-dot {
                background: #34618a;
                animation: sync-pulse 1.2s ease-in-out infinite;
            }
            .sync-off .sync-text { color: #9aa3ad; }
            .sync-fail .sync-text { color: #a23b2c; }
            @keyframes sync-pulse {
                0%, 100% { box-shadow: 0 0 0 0 rgba(52, 97, 138, 0.5); }
                70%      { box-shadow: 0 0 0 5px rgba(52, 97, 138, 0); }
            }
        </style>
        """;

    /// <summary>
    /// Null until OnInitialized runs, which is why Dispose uses a null-conditional call.
    /// </summary>
    private System.Threading.Timer? _ticker;

    [Parameter, EditorRequired]
    public IPeriodicTaskStatus Source { get; set; } = null!;

    /// <summary>When true, render the tightened label set used on a
    /// full-screen error card: no timestamps, and a failed run reads as a
    /// hard error rather than a schedule hint.</summary>
    [Parameter]
    public bool Compact { get; set; }

    [Parameter] public string RunningLabel { get; set; } = "Publication en cours...";
    [Parameter] public string LastLabel { get; set; } = "Derniere publication";
    [Parameter] public string DisabledLabel { get; set; } = "Publication automatique desactivee";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals from 0 to 7, so the diff matches the same elements
        // on every render.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", $"sync-status sync-{DotClass}");

        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "sync-dot");
        builder.CloseElement();

        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "sync-text");
        builder.AddContent(6, StatusText());
        builder.CloseElement();

        builder.CloseElement();

        builder.AddMarkupContent(7, Styles);
    }

    /// <summary>
    /// The callback runs on a thread-pool thread, so InvokeAsync moves StateHasChanged onto the
    /// component's dispatcher; the first tick comes after one second.
    /// </summary>
    protected override void OnInitialized() =>
        _ticker = new System.Threading.Timer(
            _ => InvokeAsync(StateHasChanged),
            null,
            TimeSpan.FromSeconds(1),
            TimeSpan.FromSeconds(1));

    /// <summary>
    /// Any state other than these four falls through to idle.
    /// </summary>
    private string DotClass => Source.State switch
    {
        PeriodicTaskState.Disabled => "off",
        PeriodicTaskState.Running => "running",
        PeriodicTaskState.Success => "ok",
        PeriodicTaskState.Failed => "fail",
        _ => "idle"
    };

    private string StatusText()
    {
        // Disabled and Running return before the countdown or compact logic, so both modes show
        // the same label for them.
        if (Source.State == PeriodicTaskState.Disabled)
            return DisabledLabel;
        if (Source.State == PeriodicTaskState.Running)
            return RunningLabel;

        var next = Countdown();

        if (Compact)
        {
            // A failed sync reads as a hard error, not a schedule hint.
            if (Source.State == PeriodicTaskState.Failed)
                return "Echec de la derniere publication";
            // Countdown returns null when the source has no next run time.
            return next is null ? "Publication automatique activee" : $"Prochaine publication {next}";
        }

        var parts = new List<string>();
        // Example: Failed, last run 14:05 local, next run in 90 s gives "Echec - Derniere
        // publication : 14:05  -  prochaine dans 1 min 30 s".
        if (Source.LastRunUtc is { } last)
        {
            var prefix = Source.State == PeriodicTaskState.Failed ? "Echec - " : "";
            parts.Add($"{prefix}{LastLabel} : {last.ToLocalTime():HH:mm}");
        }
        if (next is not null)
            parts.Add($"prochaine {next}");

        // With neither a last run nor a next run there is nothing to show yet.
        return parts.Count > 0 ? string.Join("  -  ", parts) : "En attente du premier cycle";
    }

    private string? Countdown()
    {
        if (Source.NextRunUtc is not { } utc)
            return null;

        // A due time that is now or already past reads as imminent.
        var delta = utc - DateTime.UtcNow;
        if (delta <= TimeSpan.Zero)
            return "imminente";
        // Hours come from truncated TotalHours, so days fold in: 26 h 5 min left gives "dans 26 h
        // 05 min".
        if (delta.TotalHours >= 1)
            return $"dans {(int)delta.TotalHours} h {delta.Minutes:00} min";
        // Example: 2 min 7 s left gives "dans 2 min 07 s"; 45 s left falls through to "dans 45 s".
        if (delta.TotalMinutes >= 1)
            return $"dans {delta.Minutes} min {delta.Seconds:00} s";
        return $"dans {delta.Seconds} s";
    }

    /// <summary>
    /// Stops further ticks once the component is removed.
    /// </summary>
    public void Dispose() => _ticker?.Dispose();
}
