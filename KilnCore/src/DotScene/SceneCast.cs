namespace Kiln.Core.DotScene;

/// <summary>The two figures a scene draws: the player and the launcher's author.</summary>
public class SceneCast
{
    public PlayerLook Player { get; set; } = PlayerLook.Steve;
    public PlayerLook Author { get; set; } = PlayerLook.Alex;
}
