using System.Collections.Generic;
using System.Linq;

namespace Kiln.Core;

/// <summary>Smooth-progress snapshot over a set of jobs.</summary>
/// <param name="Count">Active jobs.</param>
/// <param name="Fraction">Mean fraction over the active jobs; settled jobs (succeeded / failed / cancelled) are excluded,
/// so a failure never drags the bar.</param>
public readonly record struct JobProgress(int Count, double Fraction)
{
    public static JobProgress From(IEnumerable<Job> jobs)
    {
        var active = jobs.Where(j => j.State == Job.JobState.Running).ToArray();
        // Only running jobs count; a non-finite fraction counts as 0 and others are clamped to
        // 0..1, so the mean stays in 0..1.
        return new JobProgress(active.Length, active.Length == 0 ? 0 : active.Average(j => double.IsFinite(j.Fraction) ? Math.Clamp(j.Fraction, 0, 1) : 0));
    }
}
