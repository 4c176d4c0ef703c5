/*
 * Contract for a scene: an Id, a background colour, and static and timed paint passes.
 */
namespace Kiln.Core.DotScene;

public interface IDotScene
{
    string Id { get; }
    uint Background { get; }
    void PaintStatic(DotBuffer b);
    void PaintDynamic(DotBuffer b, double t, SceneCast cast);
}
