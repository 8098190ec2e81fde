/*
 * Builds colored WPF vector icons as frozen DrawingImage objects, one per IconKind, and caches
 * them for reuse. For looks the kind up in a locked dictionary; on a miss it records a
 * DrawingGroup through Draw, freezes it, wraps it in an image and stores it. Draw switches on the
 * kind and layers shape helpers onto coordinates within about a 32-unit square, with later calls
 * painting over earlier ones. The Brush, Pen and Geom helpers freeze every object they create, so
 * each finished drawing is immutable and can be shared between threads and controls.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace AutoDeployKit;

// Colored vector icons, one frozen drawing per icon kind, cached so the same
// painting is reused per icon kind.
internal static class ColorDrawings
{
    /// <summary>
    /// Holds one frozen image per kind that has been requested. It is read and written only inside
    /// the lock on itself and nothing is ever removed, so it grows to at most one entry per
    /// distinct kind value.
    /// </summary>
    private static readonly Dictionary<IconKind, DrawingImage> Cache = new();

    /// <summary>
    /// Returns the cached image on a hit. On a miss it builds, freezes and stores the image before
    /// returning it, so every later call for that kind gets the same instance. Kinds with no case
    /// of their own in Draw still get an image, drawn by the default branch, and that image is
    /// cached under their own value.
    /// </summary>
    public static DrawingImage For(IconKind kind)
    {
        // Dictionary is not safe for concurrent writes, and building happens inside the lock. A
        // second caller asking for the same kind waits and then takes the stored image instead of
        // building a duplicate.
        lock (Cache)
        {
            if (Cache.TryGetValue(kind, out var image)) return image;
            var group = new DrawingGroup();
            // The context records into the group and commits its content when disposed. The using
            // block must therefore end before Freeze, or the frozen group would be missing the
            // recorded drawing.
            using (var dc = group.Open()) Draw(dc, kind);
            // Freezing makes the drawing read-only, so the image can be handed to any number of
            // controls and used from threads other than the one that built it.
            group.Freeze();
            image = new DrawingImage(group);
            image.Freeze();
            Cache[kind] = image;
            return image;
        }
    }

    /// <summary>
    /// Composes each icon from the helpers below. The order of calls sets the stacking: badges are
    /// drawn last so their discs cover the lower-right corner of the base shape.
    /// </summary>
    private static void Draw(DrawingContext dc, IconKind kind)
    {
        switch (kind)
        {
            // Both kinds share one picture: the default amber box moved up and to the left, plus a
            // green badge centred at (24.5, 24.5). With a radius of 6.4 the badge reaches 30.9,
            // past the box edge at 24.
            case IconKind.Add:
            case IconKind.NewPackage:
                DrawPackageBox(dc, new Rect(2, 3, 22, 22));
                DrawPlusBadge(dc, new Point(24.5, 24.5));
                break;
            // These three kinds share a blue box, made by passing lid, front and side colors in
            // place of the amber defaults.
            case IconKind.PackageRoot:
            case IconKind.PackageGeneric:
            case IconKind.PackageMsi: DrawPackageBox(dc, new Rect(4, 4, 24, 24), Rgb(58, 138, 216), Rgb(11, 107, 203), Rgb(8, 75, 144)); break;
            case IconKind.PackageExe: DrawAppWindow(dc, new Rect(3, 5, 26, 22), Rgb(31, 122, 108), Rgb(42, 160, 142)); break;
            case IconKind.PackagePowerShell: DrawTerminal(dc, new Rect(3, 5, 26, 22)); break;
            case IconKind.PackageBatch: DrawDocument(dc, new Rect(6, 3, 20, 26), Rgb(200, 138, 32), Rgb(243, 212, 108)); break;
            // The folder is drawn first at the back right and the document second at the top left,
            // so the page overlaps it. The green polygon on top is a right-pointing arrow: a shaft
            // from x 13 to 20, with a head from y 13 to 25 and its tip at x 26.
            case IconKind.PackageFileCopy:
                DrawFolder(dc, new Rect(12, 11, 18, 17), false);
                DrawDocument(dc, new Rect(2, 2, 15, 19), Rgb(11, 107, 203), Rgb(191, 220, 245));
                dc.DrawGeometry(Brush(Rgb(31, 157, 85)), null, Geom(13, 16, 20, 16, 20, 13, 26, 19, 20, 25, 20, 22, 13, 22));
                break;
            case IconKind.PackageRegistry:
                // Registry hive: white tile with a purple header bar and a tree
                // of value rows (names + amber data).
                dc.DrawRoundedRectangle(Brush(Colors.White), Pen(Rgb(91, 63, 158), 0.9), new Rect(3, 4, 26, 24), 2.4, 2.4);
                // The header is inset half a unit inside the outlined tile so it does not cover
                // the tile's border stroke.
                dc.DrawRectangle(Brush(Rgb(109, 79, 194)), null, new Rect(3.5, 4.5, 25, 5.5));
                dc.DrawRectangle(Brush(Rgb(142, 112, 220)), null, new Rect(7, 12.5, 6, 3));
                dc.DrawRectangle(Brush(Rgb(213, 222, 232)), null, new Rect(15, 13, 11, 2));
                // These three lines form the tree. A trunk at x 8 runs from 15.5 to 24.5, and two
                // branches at y 19.5 and 24.5 end at x 11.5, just before the amber data blocks
                // that start at x 12.
                dc.DrawLine(Pen(Rgb(138, 122, 184), 0.9), new Point(8, 15.5), new Point(8, 24.5));
                dc.DrawLine(Pen(Rgb(138, 122, 184), 0.9), new Point(8, 19.5), new Point(11.5, 19.5));
                dc.DrawLine(Pen(Rgb(138, 122, 184), 0.9), new Point(8, 24.5), new Point(11.5, 24.5));
                dc.DrawRectangle(Brush(Rgb(232, 176, 42)), null, new Rect(12, 17.8, 5, 3.4));
                dc.DrawRectangle(Brush(Rgb(232, 176, 42)), null, new Rect(12, 22.8, 5, 3.4));
                dc.DrawRectangle(Brush(Rgb(213, 222, 232)), null, new Rect(19, 18.4, 7, 2));
                dc.DrawRectangle(Brush(Rgb(213, 222, 232)), null, new Rect(19, 23.4, 7, 2));
                break;
            // The monitor sits left of centre so that the play badge at (24.5, 24.5) covers its
            // lower-right corner.
            case IconKind.Deploy:
                DrawMonitor(dc, new Rect(1.5, 3, 24, 22));
                DrawPlayBadge(dc, new Point(24.5, 24.5));
                break;
            // The second monitor is drawn after the first and offset by (8, 4), so it covers part
            // of it. The plus badge is then laid over both.
            case IconKind.NewTargetList:
                DrawMonitor(dc, new Rect(0, 4, 20, 18), 0.9);
                DrawMonitor(dc, new Rect(8, 8, 20, 18), 0.9);
                DrawPlusBadge(dc, new Point(25, 25));
                break;
            // Same paired monitors as the new-list icon, but spread further apart and with no
            // badge.
            case IconKind.TargetLists:
            case IconKind.TargetList:
                DrawMonitor(dc, new Rect(1, 5, 20, 18), 0.9);
                DrawMonitor(dc, new Rect(10, 8, 20, 18), 0.9);
                break;
            case IconKind.NewFolder:
                DrawFolder(dc, new Rect(1, 6, 24, 20), false);
                DrawPlusBadge(dc, new Point(25, 25));
                break;
            case IconKind.Folder: DrawFolder(dc, new Rect(3, 6, 26, 21), false); break;
            case IconKind.FolderOpen: DrawFolder(dc, new Rect(3, 6, 26, 21), true); break;
            // Import and Export share the tray and differ in the arrow. Import runs down from y 4
            // to the tray's top edge at 18. Export starts at 16, inside the tray, and points up to
            // 3.
            case IconKind.Import:
                DrawTray(dc, new Rect(4, 18, 24, 10));
                DrawArrow(dc, true, new Point(16, 4), new Point(16, 18));
                break;
            case IconKind.Export:
                DrawTray(dc, new Rect(4, 18, 24, 10));
                DrawArrow(dc, false, new Point(16, 16), new Point(16, 3));
                break;
            case IconKind.Schedule:
                DrawCalendar(dc, new Rect(3, 4, 22, 22));
                DrawClockBadge(dc, new Point(24, 24));
                break;
            case IconKind.Help: DrawHelpCircle(dc, new Point(16, 16), 13.5); break;
            case IconKind.HelpBook: DrawBook(dc, new Rect(4, 5, 24, 23)); break;
            case IconKind.Welcome: DrawHome(dc, new Rect(3, 4, 26, 25)); break;
            case IconKind.History: DrawClock(dc, new Point(16, 16), 13.5); break;
            case IconKind.TestConnection: DrawTestConnection(dc); break;
            case IconKind.Runbook: DrawRunbook(dc); break;
            case IconKind.CredentialProfile: DrawCredentialProfile(dc); break;
            case IconKind.Settings: DrawGear(dc, new Point(16, 16), 13); break;
            case IconKind.Jobs: DrawJobs(dc); break;
            // Any kind not matched above is drawn as the amber box with its default colors.
            default: DrawPackageBox(dc, new Rect(4, 4, 24, 24)); break;
        }
    }

    // ---------- palette ----------
    private static Color Rgb(byte r, byte g, byte b) => Color.FromRgb(r, g, b);
    /// <summary>
    /// Every call creates and freezes a new brush; nothing is shared between calls. The frozen
    /// brush can be held by the frozen drawing.
    /// </summary>
    private static SolidColorBrush Brush(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
    /// <summary>
    /// The pen's brush comes from Brush and is already frozen, so freezing the pen leaves the whole
    /// stroke immutable.
    /// </summary>
    private static Pen Pen(Color c, double t) { var p = new Pen(Brush(c), t); p.Freeze(); return p; }

    // ---------- shapes (isometric "package") ----------
    private static void DrawPackageBox(DrawingContext dc, Rect r, Color? lid = null, Color? front = null, Color? side = null)
    {
        // A null color falls back to the amber default for that face. The box is three
        // quadrilaterals inside r: a lid diamond from y to 38% of the height, and left and right
        // faces meeting on the centre line at the bottom. For r = (4, 4, 24, 24), the lid corners
        // are (16, 4), (28, 9.28), (16, 13.12) and (4, 9.28), and the outer face edges end at y
        // 24.16.
        var lidC  = lid ?? Rgb(243, 200, 74);
        var frontC = front ?? Rgb(212, 142, 22);
        var sideC  = side ?? Rgb(168, 106, 12);
        double x = r.X, y = r.Y, w = r.Width, h = r.Height;
        var top = Geom(x + w * .5, y, x + w, y + h * .22, x + w * .5, y + h * .38, x, y + h * .22);
        dc.DrawGeometry(Brush(lidC), Pen(Rgb(138, 90, 18), 0.6), top);
        var left = Geom(x, y + h * .22, x + w * .5, y + h * .38, x + w * .5, y + h, x, y + h * .84);
        dc.DrawGeometry(Brush(frontC), Pen(Rgb(138, 90, 18), 0.6), left);
        var right = Geom(x + w, y + h * .22, x + w * .5, y + h * .38, x + w * .5, y + h, x + w, y + h * .84);
        dc.DrawGeometry(Brush(sideC), Pen(Rgb(138, 90, 18), 0.6), right);
        // A translucent white stroke, alpha 90 of 255, runs from a quarter of the width across the
        // lid toward the apex. It stops 2 units below the apex, which leaves a highlight on the
        // lid.
        dc.DrawLine(Pen(Color.FromArgb(90, 255, 255, 255), 1.2), new Point(x + w * .25, y + h * .18), new Point(x + w * .5, y + 2));
    }

    /// <summary>
    /// Reads pts as x,y pairs. The first pair is the start point and each later pair adds a
    /// straight segment; the figure is closed and filled, so the last point joins back to the
    /// first. The array needs an even count of at least two. An odd count makes pts[i + 1] index
    /// past the end and throw. Three pairs give a triangle, four a quadrilateral.
    /// </summary>
    private static PathGeometry Geom(params double[] pts)
    {
        var fig = new PathFigure { StartPoint = new Point(pts[0], pts[1]), IsClosed = true, IsFilled = true };
        for (int i = 2; i < pts.Length; i += 2) fig.Segments.Add(new LineSegment(new Point(pts[i], pts[i + 1]), true));
        var g = new PathGeometry();
        g.Figures.Add(fig);
        g.Freeze();
        return g;
    }

    /// <summary>
    /// A green disc of radius 6.4 centred on c, crossed by two white round-capped strokes, each 6.8
    /// long, that meet at c.
    /// </summary>
    private static void DrawPlusBadge(DrawingContext dc, Point c)
    {
        dc.DrawEllipse(Brush(Rgb(46, 157, 74)), Pen(Rgb(27, 107, 50), 0.8), c, 6.4, 6.4);
        var p = new Pen(Brushes.White, 1.8) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        p.Freeze();
        dc.DrawLine(p, new Point(c.X, c.Y - 3.4), new Point(c.X, c.Y + 3.4));
        dc.DrawLine(p, new Point(c.X - 3.4, c.Y), new Point(c.X + 3.4, c.Y));
    }

    /// <summary>
    /// A blue disc the same size as the plus badge. The white triangle's base lies 1.8 left of
    /// centre and spans 3.4 above and below it, and its tip is 3.6 right of centre.
    /// </summary>
    private static void DrawPlayBadge(DrawingContext dc, Point c)
    {
        dc.DrawEllipse(Brush(Rgb(11, 107, 203)), Pen(Rgb(8, 75, 144), 0.8), c, 6.4, 6.4);
        dc.DrawGeometry(Brushes.White, null, Geom(c.X - 1.8, c.Y - 3.4, c.X + 3.6, c.Y, c.X - 1.8, c.Y + 3.4));
    }

    // ---------- shapes (monitor) ----------
    // A monitor: dark bezel, light screen with two tinted panes, and a stand.
    // `scale` is accepted but not applied.
    private static void DrawMonitor(DrawingContext dc, Rect r, double scale = 1)
    {
        // The bezel takes the top 72% of the height, the neck runs from 72% to 84%, and a 2.6-tall
        // foot sits at 84%. For r = (1.5, 3, 24, 22), the bezel is 15.84 tall, the neck 2.64, and
        // the foot starts at y 21.48 with a width of 10.56 centred on x 13.5.
        double x = r.X, y = r.Y, w = r.Width, h = r.Height;
        var bezelRect = new Rect(x, y, w, h * 0.72);
        dc.DrawRoundedRectangle(Brush(Rgb(61, 79, 97)), Pen(Rgb(42, 56, 72), 0.8), bezelRect, 2.2, 2.2);
        // The screen is inset 2 on every side, so the width and 72% of the height must exceed 4. A
        // Rect with a negative size throws an ArgumentException.
        dc.DrawRoundedRectangle(Brush(Rgb(216, 236, 248)), null, new Rect(x + 2, y + 2, w - 4, h * 0.72 - 4), 1.2, 1.2);
        dc.DrawRectangle(Brush(Color.FromArgb(80, 11, 107, 203)), null, new Rect(x + 4, y + 4, w * 0.45, h * 0.22));
        dc.DrawRectangle(Brush(Color.FromArgb(50, 31, 122, 108)), null, new Rect(x + w * 0.52, y + 4, w * 0.32, h * 0.38));
        double cx = x + w / 2;
        dc.DrawRectangle(Brush(Rgb(61, 79, 97)), null, new Rect(cx - 1.6, y + h * 0.72, 3.2, h * 0.12));
        dc.DrawRoundedRectangle(Brush(Rgb(61, 79, 97)), null, new Rect(cx - w * .22, y + h * .84, w * .44, 2.6), 1, 1);
    }

    // ---------- shapes (folder) ----------
    private static void DrawFolder(DrawingContext dc, Rect r, bool open)
    {
        // The tab covers the left 42% of the top edge and is drawn first, so the body overlaps its
        // lower part. Closed draws one body starting 3.2 down, with a translucent highlight strip.
        // Open draws a darker back panel plus a lighter front flap; the flap's top edge rises from
        // y + 8 on the left to y + 3 on the right, and its right side ends at 55% of the height,
        // which slants the bottom.
        double x = r.X, y = r.Y, w = r.Width, h = r.Height;
        var tab = Geom(x, y + 2, x, y, x + w * .32, y, x + w * .42, y + 3.5, x + w * .42, y + 2);
        dc.DrawGeometry(Brush(Rgb(232, 176, 42)), null, tab);
        if (!open)
        {
            dc.DrawRoundedRectangle(Brush(Rgb(245, 200, 76)), Pen(Rgb(200, 138, 20), 0.8), new Rect(x, y + 3.2, w, h - 3.2), 1.6, 1.6);
            dc.DrawRectangle(Brush(Color.FromArgb(60, 255, 255, 255)), null, new Rect(x + 2, y + 5, w - 4, 3));
        }
        else
        {
            dc.DrawRoundedRectangle(Brush(Rgb(227, 160, 24)), Pen(Rgb(200, 138, 20), 0.8), new Rect(x, y + 6, w * .92, h - 6), 1.4, 1.4);
            var front = Geom(x + 1, y + 8, x + w, y + 3, x + w, y + h * .55, x + 1, y + h);
            dc.DrawGeometry(Brush(Rgb(247, 212, 106)), Pen(Rgb(200, 138, 20), 0.7), front);
        }
    }

    // ---------- shapes (app window: .exe) ----------
    private static void DrawAppWindow(DrawingContext dc, Rect r, Color title, Color titleHi)
    {
        // The body is drawn first and the colored title bar on top of it.
        dc.DrawRoundedRectangle(Brush(Rgb(244, 247, 250)), Pen(Rgb(61, 79, 97), 0.9), r, 2.2, 2.2);
        // The bar is a rounded rectangle 6.5 tall. A square-cornered strip from y + 3 to y + 6.5
        // then covers its lower rounded corners, so only the top corners stay rounded.
        dc.DrawRoundedRectangle(Brush(title), null, new Rect(r.X, r.Y, r.Width, 6.5), 2.2, 2.2);
        dc.DrawRectangle(Brush(title), null, new Rect(r.X, r.Y + 3, r.Width, 3.5));
        // window dots
        dc.DrawEllipse(Brush(Rgb(232, 246, 236)), null, new Point(r.X + 4, r.Y + 3.2), 1.2, 1.2);
        dc.DrawEllipse(Brush(Rgb(255, 243, 214)), null, new Point(r.X + 7.4, r.Y + 3.2), 1.2, 1.2);
        // content rows
        dc.DrawRectangle(Brush(Rgb(213, 222, 232)), null, new Rect(r.X + 3, r.Y + 10, r.Width * .6, 2.2));
        dc.DrawRectangle(Brush(Rgb(226, 232, 240)), null, new Rect(r.X + 3, r.Y + 14, r.Width * .45, 2.2));
    }

    private static void DrawTerminal(DrawingContext dc, Rect r)
    {
        // A dark rounded panel. The prompt shape is drawn with a stroke and no fill, using round
        // joins, and a short green bar below it stands for the cursor.
        dc.DrawRoundedRectangle(Brush(Rgb(42, 36, 72)), Pen(Rgb(26, 22, 50), 0.8), r, 2.2, 2.2);
        // ">" prompt + cursor
        var shell = Brush(Rgb(91, 224, 138));
        var prompt = Geom(r.X + 4, r.Y + 8, r.X + 8, r.Y + 12, r.X + 4, r.Y + 16);
        dc.DrawGeometry(null, new Pen(shell, 1.6) { LineJoin = PenLineJoin.Round }, prompt);
        dc.DrawRectangle(shell, null, new Rect(r.X + 10, r.Y + 17, r.Width * .35, 1.8));
    }

    private static void DrawDocument(DrawingContext dc, Rect r, Color accent, Color fold)
    {
        // The fold triangle fills the top-right 7 by 7 corner over the page. Below it, an accent
        // row and two grey rows follow, each 2 units narrower than the one before, so the width
        // must exceed 10 for the last row to be valid.
        dc.DrawRoundedRectangle(Brushes.White, Pen(Rgb(138, 90, 18), 0.8), r, 1.4, 1.4);
        var f = Geom(r.Right - 7, r.Y, r.Right, r.Y, r.Right, r.Y + 7);
        dc.DrawGeometry(Brush(fold), Pen(Rgb(138, 90, 18), 0.7), f);
        dc.DrawRectangle(Brush(accent), null, new Rect(r.X + 3, r.Y + 10, r.Width - 6, 1.6));
        dc.DrawRectangle(Brush(Rgb(213, 222, 232)), null, new Rect(r.X + 3, r.Y + 14, r.Width - 8, 1.6));
        dc.DrawRectangle(Brush(Rgb(213, 222, 232)), null, new Rect(r.X + 3, r.Y + 18, r.Width - 10, 1.6));
    }

    private static void DrawTray(DrawingContext dc, Rect r)
    {
        // slanted dark tray
        var shape = Geom(r.X, r.Y, r.Right, r.Y, r.Right - 3, r.Bottom, r.X + 3, r.Bottom);
        dc.DrawGeometry(Brush(Rgb(107, 124, 141)), Pen(Rgb(61, 79, 97), 0.8), shape);
        dc.DrawLine(Pen(Rgb(154, 166, 178), 1), new Point(r.X + 3, r.Y + 2.5), new Point(r.Right - 3, r.Y + 2.5));
    }

    private static void DrawArrow(DrawingContext dc, bool down, Point from, Point to)
    {
        // The shaft runs from from to to. The head is placed only from to and the down flag, with
        // no check that the shaft actually points that way.
        var pen = new Pen(Brush(Rgb(11, 107, 203)), 2.4) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        pen.Freeze();
        dc.DrawLine(pen, from, to);
        if (down)
        {
            // The tip sits 1 unit beyond to and the base 6 units back, so the head covers the
            // round cap of the shaft. The up case mirrors it.
            var head = Geom(to.X, to.Y + 1, to.X - 5, to.Y - 6, to.X + 5, to.Y - 6);
            dc.DrawGeometry(Brush(Rgb(11, 107, 203)), null, head);
        }
        else
        {
            var head = Geom(to.X, to.Y - 1, to.X - 5, to.Y + 6, to.X + 5, to.Y + 6);
            dc.DrawGeometry(Brush(Rgb(11, 107, 203)), null, head);
        }
    }

    private static void DrawCalendar(DrawingContext dc, Rect r)
    {
        // The red header is built like the app window's title bar: a rounded band 7 tall, with a
        // square strip that squares off its lower corners.
        dc.DrawRoundedRectangle(Brushes.White, Pen(Rgb(90, 106, 122), 0.8), r, 2, 2);
        dc.DrawRoundedRectangle(Brush(Rgb(196, 43, 28)), null, new Rect(r.X, r.Y, r.Width, 7), 2, 2);
        dc.DrawRectangle(Brush(Rgb(196, 43, 28)), null, new Rect(r.X, r.Y + 4, r.Width, 3));
        // rings
        dc.DrawRoundedRectangle(Brush(Rgb(90, 106, 122)), null, new Rect(r.X + 5, r.Y - 1.5, 2, 5), 1, 1);
        dc.DrawRoundedRectangle(Brush(Rgb(90, 106, 122)), null, new Rect(r.Right - 7, r.Y - 1.5, 2, 5), 1, 1);
        // date dots (3 rows x 4)
        for (int row = 0; row < 3; row++)
            for (int col = 0; col < 4; col++)
            {
                // Twelve dots, 4.4 apart across and 4.2 down. For r = (3, 4, 22, 22), the first
                // dot is at (8, 15) and the last at (21.2, 23.4).
                var c = new Point(r.X + 5 + col * 4.4, r.Y + 11 + row * 4.2);
                dc.DrawEllipse(Brush(Rgb(197, 208, 220)), null, c, 1.1, 1.1);
            }
    }

    private static void DrawHelpCircle(DrawingContext dc, Point c, double radius)
    {
        // Only the disc follows radius. The question mark and its dot use fixed offsets from c, so
        // a radius much smaller than 13.5 would let the mark run outside the disc.
        dc.DrawEllipse(Brush(Rgb(11, 107, 203)), Pen(Rgb(8, 75, 144), 0.8), c, radius, radius);
        var pen = new Pen(Brushes.White, 2.3) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        pen.Freeze();
        var path = new PathGeometry();
        var fig = new PathFigure { StartPoint = new Point(c.X - 4.0, c.Y - 4.2), IsFilled = false };
        // Two cubic Beziers form the hook. The first arches from the left over the top to the
        // right side, and the second curves back in to the stem end at c.Y + 2.2. The dot is then
        // placed at c.Y + 6.4.
        fig.Segments.Add(new BezierSegment(new Point(c.X - 4.0, c.Y - 8.4), new Point(c.X + 5.2, c.Y - 8.4), new Point(c.X + 5.2, c.Y - 4.4), true));
        fig.Segments.Add(new BezierSegment(new Point(c.X + 5.2, c.Y - 1.6), new Point(c.X + 1.2, c.Y - 0.6), new Point(c.X, c.Y + 2.2), true));
        path.Figures.Add(fig);
        path.Freeze();
        dc.DrawGeometry(null, pen, path);
        dc.DrawEllipse(Brushes.White, null, new Point(c.X, c.Y + 6.4), 1.5, 1.5);
    }

    private static void DrawBook(DrawingContext dc, Rect r)
    {
        // Two covers, each 52% of the width. The right one starts at 42% and overlaps the left by
        // 10%. The white spine at 48% falls inside that overlap.
        dc.DrawRoundedRectangle(Brush(Rgb(11, 107, 203)), Pen(Rgb(8, 75, 144), 0.7), new Rect(r.X, r.Y, r.Width * .52, r.Height), 1.5, 1.5);
        dc.DrawRoundedRectangle(Brush(Rgb(58, 138, 216)), Pen(Rgb(8, 75, 144), 0.7), new Rect(r.X + r.Width * .42, r.Y, r.Width * .52, r.Height), 1.5, 1.5);
        dc.DrawRectangle(Brushes.White, null, new Rect(r.X + r.Width * .48, r.Y + 3, 1.3, r.Height - 6));
        dc.DrawRectangle(Brush(Rgb(232, 242, 252)), null, new Rect(r.X + r.Width * .55, r.Y + 6, r.Width * .28, 2));
        dc.DrawRectangle(Brush(Rgb(232, 242, 252)), null, new Rect(r.X + r.Width * .55, r.Y + 10, r.Width * .22, 2));
        // The bookmark hangs 8 units down from the top edge of the left cover and is drawn last so
        // it sits over the cover.
        var bm = Geom(r.X + r.Width * .18, r.Y, r.X + r.Width * .3, r.Y, r.X + r.Width * .24, r.Y + 8);
        dc.DrawGeometry(Brush(Rgb(232, 163, 24)), null, bm);
    }

    private static void DrawHome(DrawingContext dc, Rect r)
    {
        // The roof runs from the apex down to 42% of the height. The body starts at 40%, so its
        // top edge overlaps the roof's lower edge. The door is centred and 16% wide.
        var roof = Geom(r.X + r.Width / 2, r.Y, r.Right, r.Y + r.Height * .42, r.Right - 3, r.Y + r.Height * .42, r.X + 3, r.Y + r.Height * .42);
        dc.DrawGeometry(Brush(Rgb(11, 107, 203)), Pen(Rgb(8, 75, 144), 0.7), roof);
        dc.DrawRoundedRectangle(Brush(Rgb(232, 242, 252)), Pen(Rgb(11, 107, 203), 0.8),
            new Rect(r.X + 5, r.Y + r.Height * .4, r.Width - 10, r.Height * .55), 1.2, 1.2);
        dc.DrawRoundedRectangle(Brush(Rgb(11, 107, 203)), null,
            new Rect(r.X + r.Width * .42, r.Y + r.Height * .58, r.Width * .16, r.Height * .37), 0.6, 0.6);
        dc.DrawRectangle(Brush(Rgb(74, 163, 232)), null, new Rect(r.X + 8, r.Y + r.Height * .52, 5, 5));
    }

    private static void DrawClock(DrawingContext dc, Point c, double radius)
    {
        // An outlined ring with a lighter face inset 2.2. Three ticks, each 3 long and starting 3
        // in from the edge, mark the top, bottom and left. For c = (16, 16) and radius 13.5, the
        // top tick runs from y 5.5 to 8.5.
        dc.DrawEllipse(Brushes.White, Pen(Rgb(90, 106, 122), 1.2), c, radius, radius);
        dc.DrawEllipse(Brush(Rgb(247, 249, 252)), null, c, radius - 2.2, radius - 2.2);
        var tick = Pen(Rgb(90, 106, 122), 1.1);
        dc.DrawLine(tick, new Point(c.X, c.Y - radius + 3), new Point(c.X, c.Y - radius + 6));
        dc.DrawLine(tick, new Point(c.X, c.Y + radius - 3), new Point(c.X, c.Y + radius - 6));
        dc.DrawLine(tick, new Point(c.X - radius + 3, c.Y), new Point(c.X - radius + 6, c.Y));
        var hand = new Pen(Brush(Rgb(11, 107, 203)), 1.6) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        // The long hand points straight up for 45% of the radius; the short hand reaches 35% of
        // the radius to the right and dips 2 units.
        dc.DrawLine(hand, c, new Point(c.X, c.Y - radius * 0.45));
        dc.DrawLine(hand, c, new Point(c.X + radius * 0.35, c.Y + 2));
        dc.DrawEllipse(Brush(Rgb(11, 107, 203)), null, c, 1.6, 1.6);
    }

    private static void DrawTestConnection(DrawingContext dc)
    {
        // A small monitor on the left, with two clockwise arcs beside it centred on (22.5, 13).
        // The inner arc spans y 6 to 20 at radius 7.2 and the outer spans 2.5 to 23.5 at radius
        // 11.
        DrawMonitor(dc, new Rect(1, 6, 18, 18), 0.9);
        var link = new Pen(Brush(Rgb(46, 157, 74)), 1.8) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        link.Freeze();
        // two signal arcs beside the monitor
        var c = new Point(22.5, 13);
        var arc = new PathGeometry();
        var fig = new PathFigure { StartPoint = new Point(c.X - 1, c.Y - 7.0), IsFilled = false };
        // Each radius is a little larger than half its chord (7.2 against 7, and 11 against 10.5),
        // so with the small-arc flag each arc is close to a semicircle. A clockwise sweep from top
        // to bottom in WPF's y-down space bulges to the right.
        fig.Segments.Add(new ArcSegment(new Point(c.X - 1, c.Y + 7.0), new Size(7.2, 7.2), 0, false, SweepDirection.Clockwise, true));
        arc.Figures.Add(fig);
        arc.Freeze();
        dc.DrawGeometry(null, link, arc);
        var outer = new PathGeometry();
        var ofig = new PathFigure { StartPoint = new Point(c.X + 1.2, c.Y - 10.5), IsFilled = false };
        ofig.Segments.Add(new ArcSegment(new Point(c.X + 1.2, c.Y + 10.5), new Size(11, 11), 0, false, SweepDirection.Clockwise, true));
        outer.Figures.Add(ofig);
        outer.Freeze();
        dc.DrawGeometry(null, link, outer);
        dc.DrawEllipse(Brush(Rgb(46, 157, 74)), null, c, 2, 2);
    }

    private static void DrawClockBadge(DrawingContext dc, Point c)
    {
        // A white outline rings the blue disc so the badge stays distinct where it overlaps the
        // calendar edge. Its hands reach 3.8 up and 3 to the right.
        dc.DrawEllipse(Brush(Rgb(11, 107, 203)), Pen(Colors.White, 1.2), c, 6.5, 6.5);
        var hand = new Pen(Brushes.White, 1.4) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        hand.Freeze();
        dc.DrawLine(hand, c, new Point(c.X, c.Y - 3.8));
        dc.DrawLine(hand, c, new Point(c.X + 3.0, c.Y + 1.0));
    }

    // Runbook: an amber clipboard with two ticked steps and a blue marker
    // pointing at the current step.
    private static void DrawRunbook(DrawingContext dc)
    {
        // The clip spans y 2 to 7 and is drawn after the body that starts at y 4, so it overlaps
        // the top edge.
        dc.DrawRoundedRectangle(Brush(Rgb(200, 138, 32)), Pen(Rgb(143, 95, 16), 0.8), new Rect(5, 4, 22, 26), 2.5, 2.5);
        dc.DrawRoundedRectangle(Brushes.White, null, new Rect(7.5, 7.5, 17, 20.5), 1.2, 1.2);
        dc.DrawRoundedRectangle(Brush(Rgb(90, 106, 122)), null, new Rect(11, 2, 10, 5), 1.5, 1.5);
        var ok = new Pen(Brush(Rgb(46, 157, 74)), 1.6) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        ok.Freeze();
        var line = Pen(Rgb(197, 208, 220), 1.6);
        for (int i = 0; i < 2; i++)
        {
            // Rows sit at y 11.5 and 17. Each check is an open two-segment polyline and is
            // followed by a grey line from x 15.5 to 22.5.
            double y = 11.5 + i * 5.5;
            var check = new PathGeometry();
            var cfig = new PathFigure { StartPoint = new Point(9.5, y), IsFilled = false };
            cfig.Segments.Add(new LineSegment(new Point(11, y + 1.6), true));
            cfig.Segments.Add(new LineSegment(new Point(13.6, y - 1.4), true));
            check.Figures.Add(cfig);
            check.Freeze();
            dc.DrawGeometry(null, ok, check);
            dc.DrawLine(line, new Point(15.5, y), new Point(22.5, y));
        }
        var marker = Geom(9.6, 21.2, 13.4, 23.0, 9.6, 24.8);
        dc.DrawGeometry(Brush(Rgb(11, 107, 203)), null, marker);
        var arrow = Pen(Rgb(11, 107, 203), 1.6);
        dc.DrawLine(arrow, new Point(15.5, 23.0), new Point(22.5, 23.0));
    }

    // Credential profile: a teal shield with a white keyhole and a small gold
    // key in front of it.
    private static void DrawCredentialProfile(DrawingContext dc)
    {
        // The shield starts at the top centre (14, 3) and goes straight to (25, 7). A Bezier
        // curves down to the point at (14, 29), a second one curves back up to (3, 7), and the
        // closed figure returns to the apex.
        var badge = new PathGeometry();
        var fig = new PathFigure { StartPoint = new Point(14, 3), IsClosed = true };
        fig.Segments.Add(new LineSegment(new Point(25, 7), true));
        fig.Segments.Add(new BezierSegment(new Point(25, 17), new Point(21, 24), new Point(14, 29), true));
        fig.Segments.Add(new BezierSegment(new Point(7, 24), new Point(3, 17), new Point(3, 7), true));
        badge.Figures.Add(fig);
        badge.Freeze();
        dc.DrawGeometry(Brush(Rgb(31, 122, 108)), Pen(Rgb(20, 85, 75), 0.9), badge);
        // Keyhole.
        dc.DrawEllipse(Brushes.White, null, new Point(14, 13.5), 3.2, 3.2);
        // The keyhole's slot widens downward, from 2.8 wide at y 15.5 to 4.4 wide at y 22, below
        // the round part centred at 13.5.
        dc.DrawGeometry(Brushes.White, null, Geom(12.6, 15.5, 15.4, 15.5, 16.2, 22, 11.8, 22));
        // Gold key on the badge.
        dc.DrawEllipse(Brush(Rgb(232, 163, 24)), Pen(Rgb(168, 114, 8), 0.8), new Point(24, 23), 3.6, 3.6);
        // A teal hole in the key's bow; its shaft runs right to x 31.2, with one tooth hanging
        // down near the end.
        dc.DrawEllipse(Brush(Rgb(20, 85, 75)), null, new Point(24, 23), 1.2, 1.2);
        dc.DrawRectangle(Brush(Rgb(232, 163, 24)), null, new Rect(26.8, 22.2, 4.4, 1.8));
        dc.DrawRectangle(Brush(Rgb(232, 163, 24)), null, new Rect(29.4, 22.2, 1.4, 3.6));
    }

    private static void DrawGear(DrawingContext dc, Point c, double r)
    {
        // Turns an angle in radians and a radius into a point around c. Angle zero points along +x
        // and angles increase clockwise on screen, because y grows downward.
        Point P(double ang, double rad) => new(c.X + Math.Cos(ang) * rad, c.Y + Math.Sin(ang) * rad);
        var teeth = new PathGeometry();
        // Eight teeth, 45 degrees apart, all added to one geometry and drawn in a single call.
        // Each tooth is a trapezoid whose base lies on 72% of r and spans ±0.28 rad, and whose tip
        // lies on r and spans ±0.196 rad. For r = 13 the bases sit at 9.36.
        for (int i = 0; i < 8; i++)
        {
            double ang = i * Math.PI / 4;
            var fig = new PathFigure { IsClosed = true, IsFilled = true };
            double a = 0.28;
            fig.StartPoint = P(ang - a, r * 0.72);
            fig.Segments.Add(new LineSegment(P(ang - a * .7, r), true));
            fig.Segments.Add(new LineSegment(P(ang + a * .7, r), true));
            fig.Segments.Add(new LineSegment(P(ang + a, r * 0.72), true));
            teeth.Figures.Add(fig);
        }
        teeth.Freeze();
        dc.DrawGeometry(Brush(Rgb(90, 106, 122)), null, teeth);
        // The body disc at 76% of r, 9.88 for r = 13, lies beyond the tooth bases and covers them,
        // so the teeth appear joined to the body. The lighter ring and white hub are layered on
        // top.
        dc.DrawEllipse(Brush(Rgb(90, 106, 122)), Pen(Rgb(62, 76, 90), 0.6), c, r * .76, r * .76);
        dc.DrawEllipse(Brush(Rgb(143, 160, 178)), null, c, r * .5, r * .5);
        dc.DrawEllipse(Brushes.White, null, c, r * .26, r * .26);
    }

    private static void DrawJobs(DrawingContext dc)
    {
        // three stacked status rows with a green, a blue and a red dot
        var dotColors = new[] { Rgb(46, 157, 74), Rgb(11, 107, 203), Rgb(196, 43, 28) };
        // Rows start at y 5, 13 and 21 and are 6.5 tall, leaving gaps of 1.5. The dot color is
        // indexed by row, so the loop count must not exceed the three colors.
        for (int i = 0; i < 3; i++)
        {
            // For the last row, y = 21 and its bottom edge lies at 27.5.
            var y = 5 + i * 8;
            var rect = new Rect(3, y, 26, 6.5);
            dc.DrawRoundedRectangle(Brushes.White, Pen(Rgb(90, 106, 122), 0.8), rect, 1.6, 1.6);
            dc.DrawEllipse(Brush(dotColors[i]), null, new Point(rect.X + 4, rect.Y + 3.25), 2, 2);
            dc.DrawRectangle(Brush(Rgb(197, 208, 220)), null, new Rect(rect.X + 8, rect.Y + 2.4, 14, 1.8));
        }
    }
}
