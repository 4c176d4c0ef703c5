/*
 * Paints an open scene in two passes. PaintStatic draws a sky, a skyline of towers stacked from
 * blocks coloured from the Concrete palette with noise-chosen heights and widths, four tiles
 * patterned in diamond rings, three-band strata, and a two-block perch at 72% of the width.
 * PaintDynamic adds clouds, three parrots circling on their own paths, and cast.Player standing on
 * the perch with ShoulderParrot. Parrot builds a new mirrored sprite on every call from the
 * arguments and fixed colours, and the shoulder sprite uses the same letter scheme and mirroring.
 */
namespace Kiln.Core.DotScene;

public sealed class WorldOfColor : IDotScene
{
    /// <summary>
    /// There are eleven colours. The skyline and the tiles wrap their indexes with %, while the
    /// perch reads indexes 8 and 9 directly.
    /// </summary>
    private static readonly uint[] Concrete =
    {
        0xCF3A2A, 0xE06A12, 0xF1AF15, 0x5E9A1E, 0x157788, 0x2C2E8F,
        0x64209C, 0xA9309F, 0xD5658E, 0x24A0C4, 0xCFD5D6,
    };

    public string Id => "1.12";
    public uint Background => 0x86AAF2; // middle sky tone
    private int Ground(DotBuffer b) => (int)(b.Rows * 0.64);

    // A parrot with the given body and wing colours, mirrored so it faces the other way
    public static Sprite Parrot(uint body, uint wing, uint wing2, bool flap)
    {
        // Two 12×14 frames that differ only in the middle rows, where the flap frame moves the Y
        // and Z wing pixels outward.
        var rows = flap
            ? new[]
            {
                "...wR.......",
                "....Rw......",
                "..RRRRR.....",
                ".RRRRwK.....",
                ".RRRRKKB....",
                "..RRRRKb.Y..",
                "..RRRRR.YYZ.",
                "...RRRYYZZ..",
                "...RRRR.....",
                "....RRR.....",
                "....RZZ.....",
                "....g.g.....",
                ".....RZ.....",
                "......Z.....",
            }
            : new[]
            {
                "...wR.......",
                "....Rw......",
                "..RRRRR.....",
                ".RRRRwK.....",
                ".RRRRKKB....",
                "..RRRRKb....",
                "..RRRYYR....",
                "...RYYZZ....",
                "...RYZZR....",
                "....RZZR....",
                "....RRR.....",
                "....g.g.....",
                ".....RZ.....",
                "......Z.....",
            };
        // Reversing each row mirrors the sprite horizontally.
        static string Flip(string r) => new string(r.Reverse().ToArray());
        return new Sprite(rows.Select(Flip).ToArray(),
            new Dictionary<char, uint> { ['R'] = body, ['w'] = 0xF4F4F4, ['K'] = 0x1E1E1D, ['B'] = 0x3A3D42, ['b'] = 0x5A5E66, ['Y'] = wing, ['Z'] = wing2, ['g'] = 0x6E6A66 });
    }

    /// <summary>
    /// A fixed-colour 6×8 sprite, mirrored the same way Parrot mirrors its frames.
    /// </summary>
    public static readonly Sprite ShoulderParrot = new(
        new[] { "..wR..", "..RRw.", "RRRRK.", "RRRKKB", "RYYRb.", ".RZZR.", "..RR..", "..g.g." }
            .Select(r => new string(r.Reverse().ToArray())).ToArray(),
        new Dictionary<char, uint> { ['R'] = 0xE53B2C, ['w'] = 0xF4F4F4, ['K'] = 0x1E1E1D, ['B'] = 0x3A3D42, ['b'] = 0x5A5E66, ['Y'] = 0xF1C232, ['Z'] = 0x2E5BD9, ['g'] = 0x6E6A66 });

    public void PaintStatic(DotBuffer b)
    {
        var ground = Ground(b);
        Paint.Sky(b, ground, new uint[] { 0x5B87E0, 0x6F98EC, 0x86AAF2, 0xA5C1F6, 0xC2D6FA });

        // Towers of concrete blocks along the horizon
        var x = 2;
        // Each pass places one tower, and the loop stops once the next tower's left edge passes
        // the right side of the buffer.
        for (var i = 0; x < b.Cols; i++)
        {
            // Floors are 1 plus truncated noise·4, and columns are 1 plus truncated noise·2.
            var floors = 1 + (int)(DotMath.Noise(i, 0, 3) * 4);
            var columns = 1 + (int)(DotMath.Noise(i, 1, 3) * 2);
            for (var col = 0; col < columns; col++)
                for (var floor = 0; floor < floors; floor++)
                {
                    // Colours cycle through the palette with the tower, floor and column indexes,
                    // so stacked blocks differ.
                    var c = Concrete[((i * 3 + floor + col)) % Concrete.Length];
                    // Shade rises by 0.05 per floor from 0.78.
                    Paint.Block(b, x + col * 16, ground - 16 * (floor + 1), DotMath.Shade(c, 0.78 + 0.05 * floor), 16, i);
                }
            // Advance by the tower's width plus a gap of 6 plus noise·18.
            x += columns * 16 + 6 + (int)(DotMath.Noise(i, 2, 3) * 18);
        }

        // Patterned tiles with diamond rings
        for (var i = 0; i < 4; i++)
        {
            // Subtracting 16 keeps each tile inside the width. Tiles alternate between one and two
            // block heights above the floor.
            var gx = (int)(DotMath.Noise(i, 7, 3) * (b.Cols - 16));
            var gy = ground - 16 * (1 + i % 2);
            for (var dy = 0; dy < 16; dy++)
                for (var dx = 0; dx < 16; dx++)
                {
                    var d = Math.Abs(dx - 8) + Math.Abs(dy - 8);
                    // Manhattan distance from the centre gives diamond rings, each two pixels
                    // wide, cycling through three colours. The centre, at d = 0, takes the first.
                    b.Set(gx + dx, gy + dy, d % 6 < 2 ? 0xF7F2E8 : d % 6 < 4 ? Concrete[i * 2 % Concrete.Length] : 0x2C2E8F);
                }
        }

        Paint.Strata(b, ground, new uint[] { 0x5DA03F, 0x6DB34A, 0x4F8F35 }, 3,
            new uint[] { 0x8A5A33, 0x6F4627, 0x9B6B3F }, 30, new uint[] { 0x7F7F7F, 0x6E6E6E, 0x8C8C8C }, salt: 11);

        // Two blocks for the player to stand on
        var perch = (int)(b.Cols * 0.72);
        // Two blocks side by side, coloured Concrete[8] and Concrete[9] with salts 70 and 71.
        for (var i = 0; i < 2; i++)
            Paint.Block(b, perch + i * 16, ground - 16, Concrete[8 + i], 16, 70 + i);
    }

    public void PaintDynamic(DotBuffer b, double t, SceneCast cast)
    {
        var ground = Ground(b);

        // Clouds drifting across the sky
        Paint.Clouds(b, t, ground / 2, 4, 0xF7F9FF, 0xD5E1FB, 41);

        // Three parrots circling overhead, turned to face the way they fly
        (uint body, uint wing, uint wing2)[] flocks =
        {
            (0xE53B2C, 0xF1C232, 0x2E5BD9),
            (0x3DB24A, 0xF1C232, 0x2E5BD9),
            (0x2E9BD9, 0xF1C232, 0x1E3E9A),
        };
        for (var i = 0; i < flocks.Length; i++)
        {
            var (body, wing, wing2) = flocks[i];
            // Each parrot's lane angle advances at 0.7, 0.85 or 1.0 per second from its own
            // starting offset.
            var lane = t * (0.7 + i * 0.15) + i * 2.1;
            var px = b.Cols * (0.16 + i * 0.09) + Math.Cos(lane) * 14;
            // x swings ±14 columns and y ±7 rows. The 1.3 frequency ratio keeps the path from
            // closing into a simple circle.
            var py = ground * (0.38 + i * 0.1) + Math.Sin(lane * 1.3) * 7;
            // The frame flips whenever this sine changes sign, offset by i so the wings are not in
            // step.
            var flap = Math.Sin(t * 14 + i) > 0;
            // Mirrored while Cos(lane) is positive, that is, while the parrot is on the right half
            // of its loop.
            b.Blit(Parrot(body, wing, wing2, flap), (int)px, (int)py, flipX: Math.Cos(lane) > 0);
        }

        // The player stands on the blocks with a parrot on his shoulder
        var parrotProps = new PlayerProps { Shoulder = ShoulderParrot };
        // This must match the perch at 72% of the width in PaintStatic. The player stands 8
        // columns in from the perch's left edge, at ground - 17, the row just above the 16-row
        // blocks.
        Player.Draw(b, cast.Player, parrotProps, Player.Idle(t, parrotProps, 3),
            (int)(b.Cols * 0.72) + 8, ground - 17, t);
    }
}
