namespace Kiln.Core;

/// <summary>What a started game reports back; both are called off the UI thread.</summary>
public sealed class LaunchCallbacks
{
    public required Action<GameProcess> OnExit { get; init; }
    public Action<GameProcess>? OnWindow { get; init; }
}
