using System;
using System.Linq;

namespace Kiln.Core.DotScene;

/// <summary>
/// The player figure: idle gestures, walking, sitting, sneaking and flying, drawn with
/// whatever armor and props it carries.
/// </summary>
public static class Player
{
    public const int CanvasX = 36; // where the body sits within the 84-wide canvas

    /// <summary>Draws the figure lying flat in flight, wings trailing behind.</summary>
    /// <param name="facingRight">Mirrors the figure horizontally when true.</param>
    public static void DrawFlying(DotBuffer b, PlayerLook look, int x, int y, double t, bool facingRight)
    {
        // The rotated sprite's width is the source's height. Output pixel (xx, yy) reads source
        // row xx, column Width-1-yy. Zero pixels become transparent and the alpha byte is dropped.
        Sprite RotCcw(Sprite sp) => new(
            sp.Height, sp.Width,
            (xx, yy) => { uint p = sp.Px[xx * sp.Width + (sp.Width - 1 - yy)]; return p == 0 ? null : p & 0xffffffu; });

        var s = new DotBuffer(64, 44);
        const int bx = 26, by = 18; // torso centre, canvas-local
        double bob = Math.Sin(t * 2.4) * 1.2;
        Trail(23, 18, 26, 8 + bob, -1, 0.8);

        double flap = Math.Sin(t * 5.5) * 0.22;
        Leg(4, 7, -flap, 0.8);
        Leg(0, 3, flap);

        Sprite torso = RotCcw(look.BodyFront);
        s.Blit(torso, bx - 6, by + 7, torso.Width, 7);
        Sprite arm = RotCcw(look.NearArm);
        s.Blit(arm, bx - 5, by + 9, arm.Width, 3);
        s.Blit(look.HeadFront, bx - 15, by + 6);
        s.Blit(look.HeadSide, bx - 7, by + 6);

        Trail(24, 25, 24, 5 - bob, 1, 1.0);

        for (int yy = 0; yy < s.Rows; yy++)
        for (int xx = 0; xx < s.Cols; xx++)
        {
            uint p = s.Px[yy * s.Cols + xx];
            if (p == 0) continue;
            // Mirroring about the torso centre keeps column 26 in place, so the figure flips
            // without shifting. Column 10 maps to 42.
            int dx = facingRight ? 52 - xx : xx; // 52 = 2*bx
            // Canvas row 22 lands on y, so y is the body line rather than the canvas top.
            b[x + dx - bx, y + yy - 22] = p;
        }

        // a tapering wing strip running back from (sx, sy), drifting by spread along dir
        void Trail(int sx, int sy, int length, double spread, double dir, double tone)
        {
            for (int i = 0; i < length; i++)
            {
                // This runs 0 at the wing root to 1 at the tip. With length 26, i = 13 gives u =
                // 0.52.
                double u = (double)i / (length - 1);
                double mid = sy + dir * spread * u;
                // The half-width grows from 0.6 to 5.0 at u = 0.7. Past u = 0.82 it narrows to 45%
                // at the tip, which gives 2.25.
                double half = 0.6 + 4.4 * Math.Min(1, u / 0.7);
                if (u > 0.82) half *= 1 - (u - 0.82) / 0.18 * 0.55;
                int top = (int)Math.Round(mid - half), bottom = (int)Math.Round(mid + half);
                // Math.Max keeps at least one row per column even when rounding collapses the
                // strip.
                for (int yy = top; yy <= Math.Max(top, bottom); yy++)
                {
                    // Only the outer edge, on the side the strip drifts towards, gets the dark
                    // outline colour.
                    uint c = (dir < 0 ? yy == top : yy == bottom) ? 0x4a5868u
                           : i % 4 == 0 && u > 0.15 ? 0x7a8a9eu
                           : yy < mid ? 0xb4c0ccu : 0x8a9aaeu;
                    if (u < 0.12) c = 0x5e6e80u;
                    // Alpha is forced to full so the mirror loop's zero test still treats these
                    // pixels as painted.
                    s[sx + i, yy] = (uint)0xff << 24 | DotMath.Shade(c, tone);
                }
            }
        }

        // one leg, laid flat and kicked by the given angle
        void Leg(int loCol, int hiCol, double kick, double tone = 1)
        {
            var leg = new Sprite(4, 12, (xx, yy) =>
            {
                uint v = look.Legs.Px[yy * look.Legs.Width + loCol + xx];
                return v == 0 ? null : DotMath.Shade(v & 0xffffffu, tone);
            });
            // A turn of -π/2 lays the leg horizontal. The kick then swings it about the hip pivot
            // (2, 0).
            s.BlitRotated(leg, 31, 22, (2, 0), -Math.PI / 2 + kick);
        }
    }

    /// Idle loop over 15 seconds: a slight arm sway, showing off the held item, lifting the
    /// removable helmet and glancing back.
    public static PlayerPose Idle(double t, PlayerProps props, double phase = 0)
    {
        var pose = new PlayerPose();
        // Mod keeps u in [0, 15) even when t + phase is negative. Figures with different phases
        // therefore never gesture in step.
        double u = Mod(t + phase, 15);
        pose.ArmAngle = 0.06 + Math.Sin(t * 1.1) * 0.07;
        if (props.Held is { } item && u >= 2 && u <= 5.6)
        {
            // k rises from 0 to 1 over 2–2.7 s and falls back over 4.9–5.6 s. It stays 1 in
            // between.
            double k = DotMath.Ramp(u, 2, 2.7) * (1 - DotMath.Ramp(u, 4.9, 5.6));
            pose.ArmAngle = (item.Swings ? 1.1 : 1.45) * k;
            pose.ItemUp = item.Swings ? 0 : k;
            pose.ItemTilt = item.Swings ? -0.5 * k : 0;
            pose.HeadDip = k > 0.6 ? 1 : 0;
        }
        // The helmet window (8–11.6 s) never overlaps the item window, so it overwrites ArmAngle
        // only with the sway value. Looking back happens only outside this branch.
        if (props.RemovableHelmet != null && u >= 8 && u <= 11.6)
        {
            pose.ArmAngle = 2.75 * DotMath.Ramp(u, 8, 8.5) * (1 - DotMath.Ramp(u, 11.1, 11.6));
            pose.HelmetLift = 9 * DotMath.Ramp(u, 8.5, 9.1) * (1 - DotMath.Ramp(u, 10.4, 11));
        }
        else if (props.Held == null && u >= 6.5 && u <= 7.7 || props.RemovableHelmet == null && u >= 10 && u <= 10.9)
            pose.LookBack = true;
        return pose;
    }

    /// <summary>
    /// C# % keeps the dividend's sign. This form wraps negatives instead: Mod(-1, 15) = 14.
    /// </summary>
    private static double Mod(double a, double b) => (a % b + b) % b;

    /// Everything the avatar carries. Optional props are drawn only when set.
    public static void Draw(DotBuffer b, PlayerLook look, PlayerProps props, PlayerPose pose,
                            int x, int feet, double t, bool facingRight = false, int? seatedFloor = null)
    {
        // Null props are treated as no props. The look is swapped for its armored version before
        // anything is drawn.
        props ??= new(); look = look.Wearing(props.Armor);
        var s = new DotBuffer(84, 64);
        const int hipY = 60; // crotch line — legs hang from here
        int by = hipY - pose.Lift;

        int legs = pose.Sitting ? 10 : 12;
        // This is a one-pixel bob, on for the part of each 3.4 s cycle where the sine exceeds
        // 0.35.
        int bob = Math.Sin(t * 2 * Math.PI / 3.4) > 0.35 ? 1 : 0;
        double tilt = pose.Sneaking ? 0.4 : 0;
        int bodyBottom = by - legs - bob;
        // Sneaking gives lean = round(4.4) = 4 px.
        int x0 = CanvasX, lean = (int)Math.Round(11 * tilt);

        // Elytra folded on the back, behind the torso, when not flying.
        int bodyTop = bodyBottom - 11 + (pose.Sneaking ? 2 : 0);
        if (props.Elytra && !pose.Flying)
        {
            int spread = 2 + (int)Math.Round(Math.Sin(t * 1.8) * 1.2);
            for (int yy = 0; yy < 20; yy++)
            {
                // The wing widens downward. Row 0 is 3 px wide and row 19 is 9 + spread·19/20 px.
                int span = 3 + yy / 3 + spread * yy / 20;
                for (int xx = 0; xx < span; xx++)
                {
                    uint c = xx == span - 1 ? 0x4a5868u
                           : yy % 4 == 0 ? 0xb4c0ccu
                           : xx % 3 == 0 ? 0x7a8898u : 0x8a98a8u;
                    s[x0 + 9 + xx - lean / 2, bodyTop - 1 + yy] = (uint)0xff << 24 | c;
                }
            }
        }
        double cxs = x0 - lean - 1.5, cy = bodyTop;
        double p = pose.Walk is { } w ? Math.Sin(w) * 0.42 : 0;
        bool gait = pose.Walk != null && !pose.Sitting;
        // far arm is hidden while the arms are crossed; otherwise it swings
        if (look.CrossedArms == null)
            s.BlitRotated(look.FarArm, cxs, cy, (1.5, 0), pose.ArmAngle + (gait ? p * 0.7 : 0));

        if (pose.Sitting)
        {
            // knees out, shins down and slightly apart
            int lt = bodyBottom + 1;
            for (int ii = 0; ii < 2; ii++)
            {
                int off = ii == 0 ? 4 : 0; // far leg: other columns, shaded darker
                double tone = ii == 0 ? 0.82 : 1;
                for (int yy = 0; yy < 4; yy++) // thigh: 8 px, out-angled
                    for (int xx = 0; xx < 8; xx++)
                    {
                        // The thigh reads the leg sprite transposed. Source row = min(5, xx·6/8)
                        // and source column = off + yy. Legs must therefore have at least 8
                        // columns, and rows 0–5 are the thigh.
                        uint c = look.Legs.Px[Math.Min(5, xx * 6 / 8) * look.Legs.Width + off + yy];
                        if (c != 0) s[x0 + 3 - xx - ii, lt + yy] =
                            (uint)0xff << 24 | DotMath.Shade(c & 0xffffffu, tone);
                    }
                for (int yy = 0; yy < 6; yy++) // shin: hangs down, inward a little
                    for (int xx = 0; xx < 4; xx++)
                    {
                        // Rows 6–11 are the shin, so Legs needs at least 12 rows.
                        uint c = look.Legs.Px[(6 + yy) * look.Legs.Width + off + xx];
                        if (c != 0) s[x0 - 5 + xx - ii, lt + 4 + yy] =
                            (uint)0xff << 24 | DotMath.Shade(c & 0xffffffu, tone);
                    }
            }
        }
        else if (gait)
        {
            // Walking: the legs sprite is split into front and back columns, each swinging
            // about the hip with opposite phase.
            var lc = look.Legs;
            double hip = by - lc.Height + 1;
            Sprite Span(int[] cols) => new(cols.Length, lc.Height, (xx, yy) =>
            { uint v = lc.Px[yy * lc.Width + cols[xx]]; return v == 0 ? null : v & 0xffffffu; });
            // The front leg takes columns 4–7 plus any columns from 8 onward. The back leg takes
            // columns 0–3.
            var front = Span([.. Enumerable.Range(4, 4), .. lc.Width > 8 ? Enumerable.Range(8, lc.Width - 8) : []]);
            var back = Span([0, 1, 2, 3]);
            s.BlitRotated(front, x0 + 6, hip, (2, 0), -p);
            s.BlitRotated(back, x0 + 2, hip, (2, 0), p);
        }
        else s.Blit(look.Legs, x0, by);

        void Body(Sprite sp, int x0)
        {
            for (int r = 0; r < sp.Height; r++)
            {
                // y counts rows up from the hem. The tilt shifts higher rows further left, and
                // sneaking pushes them down by 0.18 px per row.
                int y = sp.Height - 1 - r; // rows above the hem
                int sh = (int)Math.Round(y * tilt);
                int yy = bodyBottom - y + (pose.Sneaking ? (int)Math.Round(y * 0.18) : 0);
                for (int xx = 0; xx < sp.Width; xx++)
                {
                    uint c = sp.Px[r * sp.Width + xx];
                    if (c != 0) s[x0 + xx - sh, yy] = c;
                }
            }
        }
        Body(look.BodyFront, x0);
        Body(look.BodySide, x0 + 8);

        // Crossed arms: one strip over the chest.
        if (look.CrossedArms is { } xa)
            s.Blit(xa, x0 - lean - 1, bodyTop + 7);
        else if (gait)
            s.BlitRotated(look.NearArm, x0 + 10 + look.NearArm.Width / 2.0, bodyTop, (look.NearArm.Width / 2.0, 0), -p * 0.7);
        else Body(look.NearArm, x0 + 10);

        // Roughly every four seconds the eyes close briefly. The look supplies the
        // closed-eye pixel rows; one without them simply never blinks.
        bool blinking = Mod(t + 1.3, 4.3) < 0.16;
        int headY = bodyBottom - 12 + pose.HeadDip + (pose.Sneaking ? 2 : 0);
        // Falls back to the open face when the look has no blink rows.
        Sprite face = blinking ? look.HeadFrontBlink ?? look.HeadFront : look.HeadFront;
        int mx = x0 - lean;
        if (pose.LookBack)
        {
            s.Blit(look.HeadSide, mx, headY, flipX: true);
            s.Blit(face, mx + 4, headY);
        }
        else
        {
            s.Blit(face, mx, headY);
            s.Blit(look.HeadSide, mx + 8, headY);
        }
        // the nose below the face, hidden when looking back
        if (look.Nose is { } nose && !pose.LookBack)
            s.Blit(nose, mx + 3, headY + nose.Height);

        // A removable helmet sits above the head and is raised by the pose's helmet lift.
        if (props.RemovableHelmet is { } cap)
        {
            int raise = (int)Math.Round(pose.HelmetLift);
            Sprite RowSprite() => new(14, 6, (xx, yy) =>
            {
                // The helmet reads Tones[1] through Tones[4], so cap.Tones needs at least five
                // entries.
                if (yy == 5) return (xx is 0 or 13) ? cap.Tones[1] : null; // base, dark rim both ends
                if (yy == 0 && xx is 0 or 13) return null;
                return DotMath.Noise(xx, yy, 91) < 0.25 ? cap.Tones[4] : yy < 2 ? cap.Tones[3] : cap.Tones[2];
            });
            s.Blit(RowSprite(), x0 - 1, headY - 3 - raise);
        }

        var offh = props.Offhand; // off-hand item: shield in block pose, else held at the side
        if (offh != null)
        {
            if (pose.Blocking) // guarding stance: shield across the body
                s.Blit(offh, x0 - lean - offh.Width + 3, bodyTop + offh.Height - 2);
            else s.Blit(offh, x0 + 12 - lean, bodyBottom + 4);
        }
        if (props.Shoulder is { } sh2) s.Blit(sh2, x0 + 7, bodyTop - 1 + (Math.Sin(t * 2.3) > 0.7 ? -1 : 0));
        if (props.Held is { } item) // hand 10.5 px out along the arm
        {
            // The hand sits 10.5 px from the shoulder pivot along the arm. At ArmAngle 0 it is
            // straight below.
            double ex = cxs - Math.Sin(pose.ArmAngle) * 10.5;
            double ey = cy + Math.Cos(pose.ArmAngle) * 10.5;
            if (item.Swings)
                s.BlitRotated(item.Sprite, ex, ey, (item.Sprite.Width / 2.0, item.Sprite.Height - 2),
                              pose.ArmAngle - Math.PI / 2 + 0.45 + pose.ItemTilt);
            else
            {
                // ItemUp in [0, 1] raises the item up and left by 0 to 3 px. The full 3 px is
                // reached only at ItemUp = 1.
                int s2 = (int)(pose.ItemUp * 3);
                s.Blit(item.Sprite, (int)ex - item.Sprite.Width / 2 - s2, (int)ey + item.Sprite.Height / 2 - s2);
            }
        }
        // Red moves towards 255 and green and blue are scaled down, with k capped at 0.6 by Hurt =
        // 1. At Hurt = 1, (100, 100, 100) becomes (193, 40, 40).
        if (pose.Hurt > 0.01) for (int yy = 0; yy < s.Px.Length; yy++)
        {
            if (s.Px[yy] == 0) continue; // tint the painted pixels only
            uint c = s.Px[yy] & 0xffffff;
            double r = c >> 16 & 255, g = c >> 8 & 255, bb = c & 255, k = pose.Hurt * 0.6;
            s.Px[yy] = (uint)0xff << 24 | (uint)(r + (255 - r) * k) << 16 | (uint)(g * (1 - k)) << 8 | (uint)(bb * (1 - k));
        }
        // Flying draws its own canvas straight into b. Nothing painted into s above reaches b in
        // this case.
        if (pose.Flying) { DrawFlying(b, look, x + pose.Dx, feet, t, facingRight); return; }
        int bx = x0 + 5;
        // When seated on a floor, the row five below the body bottom is put on feet instead of the
        // hip line.
        int srcBottom = pose.Sitting && seatedFloor is { } f ? bodyBottom + 5 : hipY;
        for (int yy = 0; yy < s.Rows; yy++)
        for (int xx = 0; xx < s.Cols; xx++)
        {
            uint px = s.Px[yy * s.Cols + xx];
            if (px == 0) continue;
            // Column bx = 41 is the mirror axis and stays put.
            int dx = facingRight ? 2 * bx - xx : xx;       // mirror about the body centre
            int dy = feet - srcBottom + yy;
            // Rows at or below the seat floor are dropped so the legs do not show through the
            // seat.
            if (pose.Sitting && seatedFloor is { } f2 && dy >= f2) continue;
            // Canvas column x0 lands on x + Dx.
            b[x + pose.Dx + dx - x0, dy] = px;
        }
    }
}
