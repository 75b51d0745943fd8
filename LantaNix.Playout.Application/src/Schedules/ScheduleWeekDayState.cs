namespace LantaNix.Playout.Application.Schedules;

/// <summary>What the week overview shows for one broadcast day.</summary>
public enum ScheduleWeekDayState
{
    /// <summary>No rundown, or a rundown with neither a draft nor a published version.</summary>
    Empty,

    /// <summary>Only an unpublished draft exists; its blocking issues are counted.</summary>
    Draft,

    /// <summary>A published version is on file and is the one shown.</summary>
    Published
}
