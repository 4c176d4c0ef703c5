/*
 * Turns a finished background job into localized hint and notification text.
 */
namespace Kiln.App;

using Kiln.Core;

/// <summary>Finished/failed background-job feedback.</summary>
internal sealed record JobFeedback(string Hint, HintKind Kind, string Title, string Body)
{
    /// <summary>
    /// Silent jobs and any state other than Success or Failed give null; when Error is null, a
    /// failed job gets an empty body.
    /// </summary>
    internal static JobFeedback? From(Job job) => job switch
    {
        { Silent: true } => null,
        { State: Job.JobState.Success } => new(Localization.T($"{job.Title} 已完成", $"{job.Title} finished"),
            HintKind.Success, Localization.T("已完成", "Finished"), job.Title),
        { State: Job.JobState.Failed } => new(Localization.T($"{job.Title} 失败：{job.Error}", $"{job.Title} failed: {job.Error}"),
            HintKind.Error, Localization.T($"{job.Title} 失败", $"{job.Title} failed"), job.Error ?? ""),
        _ => null,
    };
}
