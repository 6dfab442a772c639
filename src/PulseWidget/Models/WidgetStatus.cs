/*
 * Mutable holder for one day's clock-in state, filled by JSON deserialization through its settable
 * properties; any field the data omits keeps its default, such as the "off" status and an empty
 * action list.
 */
using System;
using System.Collections.Generic;

namespace PulseWidget.Models;

/// <summary>Estado del día tal como lo da el servidor (/api/widget/status o window.dashboardConfig).</summary>
public sealed class WidgetStatus
{
    public UserInfo? User { get; set; }

    /// <summary>"off" | "working" | "paused".</summary>
    public string CurrentStatus { get; set; } = "off";

    public string CurrentStatusLabel { get; set; } = "";

    public DateTimeOffset? EntryTime { get; set; }

    public long WorkedSeconds { get; set; }

    public long CurrentSessionSeconds { get; set; }

    public long PauseSeconds { get; set; }

    public long RemainingSeconds { get; set; }

    public DateTimeOffset? EstimatedExitAt { get; set; }

    public List<string> AvailableActions { get; set; } = new();

    public bool GeoEnabled { get; set; }

    public string? Timezone { get; set; }

    public string? LastEventType { get; set; }

    public DateTimeOffset? LastEventAt { get; set; }

    /// <summary>
    /// Exact, case-sensitive match, so "paused", "off" or any other value gives false.
    /// </summary>
    public bool IsWorking => CurrentStatus == "working";
}
