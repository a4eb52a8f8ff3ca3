/*
 * Draws a plan-view symbol of a door or window type onto a Graphics surface of the given size.
 * Draw centres a horizontal wall band with an opening in it, decodes the hand bits into a hinge
 * side and swing direction, then switches on the type key to draw leaves, glazing or panels
 * through the Leaf and Glazing helpers. An unrecognised type key leaves only the wall and the
 * opening.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace FentaLix
{
    /// <summary>
    /// Plan-view preview of a door or window type: a wall with an opening and the type's
    /// leaves, glazing or sliding panels drawn inside it.
    /// </summary>
    internal static class PreviewRenderer
    {
        public static void Draw(Graphics g, int w, int h, string family, string typeKey, int hand)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Color.White);
            using (Pen wallPen = new Pen(Color.Black, 2f))
            using (Pen symbolPen = new Pen(Color.FromArgb(0, 120, 215), 1.5f))
            {
                float margin = 18f;
                float cx = w / 2f;
                float cy = h / 2f;
                float wallHalf = h * 0.13f;
                // The opening is 20% of the width, capped so each jamb stays at least 8 px inside
                // the wall end at the margin; for w=200 this is min(40, 74)=40, so the jambs fall
                // at 60 and 140.
                float openingHalf = Math.Min(w * 0.2f, w / 2f - margin - 8f);
                float jambLeft = cx - openingHalf;
                float jambRight = cx + openingHalf;
                float wallTop = cy - wallHalf;
                float wallBottom = cy + wallHalf;
                bool isWindow = string.Equals(family, "window", StringComparison.OrdinalIgnoreCase);

                // Wall faces either side of the opening, then the jambs.
                g.DrawLine(wallPen, margin, wallTop, jambLeft, wallTop);
                g.DrawLine(wallPen, jambRight, wallTop, w - margin, wallTop);
                g.DrawLine(wallPen, margin, wallBottom, jambLeft, wallBottom);
                g.DrawLine(wallPen, jambRight, wallBottom, w - margin, wallBottom);
                g.DrawLine(wallPen, jambLeft, wallTop, jambLeft, wallBottom);
                g.DrawLine(wallPen, jambRight, wallTop, jambRight, wallBottom);

                float openingWidth = openingHalf * 2f;
                // Bit 0 of hand puts the hinge on the right jamb, and bit 1 swings the leaf toward
                // +y, which is down in GDI+ coordinates; hand=3 therefore means hinge right, swing
                // down.
                bool hingeRight = (hand & 1) != 0;
                bool swingDown = (hand & 2) != 0;
                float hingeX = hingeRight ? jambRight : jambLeft;
                float freeX = hingeRight ? jambLeft : jambRight;
                float dir = swingDown ? 1f : -1f;

                switch (typeKey)
                {
                    case "single-swing":
                        Leaf(g, symbolPen, hingeX, cy, freeX, dir, openingWidth);
                        break;
                    case "double-swing":
                        // The two leaves hinge on opposite jambs and meet at the centre, each half
                        // the opening wide, so the hinge bit of hand has no effect here and only
                        // the swing direction applies.
                        Leaf(g, symbolPen, jambLeft, cy, cx, dir, openingWidth / 2f);
                        Leaf(g, symbolPen, jambRight, cy, cx, dir, openingWidth / 2f);
                        break;
                    case "double-casement":
                        Glazing(g, symbolPen, jambLeft, jambRight, cy, wallHalf);
                        Leaf(g, symbolPen, jambLeft, cy, cx, dir, openingWidth / 2f);
                        Leaf(g, symbolPen, jambRight, cy, cx, dir, openingWidth / 2f);
                        break;
                    case "casement":
                        Glazing(g, symbolPen, jambLeft, jambRight, cy, wallHalf);
                        Leaf(g, symbolPen, hingeX, cy, freeX, dir, openingWidth);
                        break;
                    case "sliding":
                        g.DrawLine(symbolPen, jambLeft, cy, jambRight, cy);
                        // The two panels are each 55% of the opening, one above the centre line
                        // starting at the left jamb and one below ending at the right jamb, so
                        // they overlap by 10% in the middle.
                        g.DrawRectangle(symbolPen, jambLeft, cy - wallHalf * 0.6f, openingWidth * 0.55f, wallHalf * 0.6f);
                        g.DrawRectangle(symbolPen, cx - openingWidth * 0.05f, cy, openingWidth * 0.55f, wallHalf * 0.6f);
                        if (isWindow) Glazing(g, symbolPen, jambLeft, jambRight, cy, wallHalf);
                        break;
                    case "pocket":
                        g.DrawRectangle(symbolPen, jambLeft, cy - wallHalf * 0.3f, openingWidth * 0.5f, wallHalf * 0.6f);
                        // The track line runs from the hinge jamb outward by a full opening width,
                        // away from the opening.
                        g.DrawLine(symbolPen, hingeX, cy, hingeRight ? hingeX + openingWidth : hingeX - openingWidth, cy);
                        if (isWindow) Glazing(g, symbolPen, jambLeft, jambRight, cy, wallHalf);
                        break;
                    case "bay":
                        // The bay projects below the wall's lower face by 2.2 half-thicknesses,
                        // with its front face inset 20% of the opening from each jamb.
                        float depth = wallHalf * 2.2f;
                        g.DrawLines(symbolPen, new[]
                        {
                            new PointF(jambLeft, wallBottom),
                            new PointF(jambLeft + openingWidth * 0.2f, wallBottom + depth),
                            new PointF(jambRight - openingWidth * 0.2f, wallBottom + depth),
                            new PointF(jambRight, wallBottom)
                        });
                        break;
                    case "fixed":
                        Glazing(g, symbolPen, jambLeft, jambRight, cy, wallHalf);
                        break;
                }
            }
        }

        /// <summary>A hinged leaf drawn open at 90 degrees with its swing arc back to the closed position.</summary>
        private static void Leaf(Graphics g, Pen p, float hx, float hy, float fx, float dir, float len)
        {
            g.DrawLine(p, hx, hy, hx, hy + dir * len);
            RectangleF bounds = new RectangleF(hx - len, hy - len, 2f * len, 2f * len);
            // GDI+ measures arc angles clockwise from +x because y points down, so the closed leaf
            // lies at 0° or 180° and the open leaf at 90° (down) or 270° (up). Wrapping the sweep
            // into ±180° keeps the quarter arc; with the hinge on the left swinging up, 270−0=270
            // wraps to −90.
            float start = fx >= hx ? 0f : 180f;
            float sweep = (dir > 0f ? 90f : 270f) - start;
            while (sweep > 180f) sweep -= 360f;
            while (sweep < -180f) sweep += 360f;
            g.DrawArc(p, bounds, start, sweep);
        }

        /// <summary>Two glass lines across the opening.</summary>
        private static void Glazing(Graphics g, Pen p, float jL, float jR, float cy, float wallHalf)
        {
            // The glass lines sit 35% of the wall half-thickness either side of the centre line,
            // inside the wall faces.
            float offset = wallHalf * 0.35f;
            g.DrawLine(p, jL, cy - offset, jR, cy - offset);
            g.DrawLine(p, jL, cy + offset, jR, cy + offset);
        }
    }
}
