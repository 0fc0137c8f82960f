/*
 * Plans where desktop icons go when the monitors change. Across finds one grid offset shared by
 * the moving icons and the staying ones. It groups the icons by the new monitor their old home
 * maps to, and marks the cells staying icons hold. Place then joins the old monitors' grids side
 * by side and uses MapLines on columns and rows to spread or squeeze the occupied lines onto the
 * new grid. Cells are numbered column by column, and one taken array per monitor keeps later
 * arrivals off earlier ones.
 */
namespace Galnevia.Host.Platform.Displays;

/// <summary>
/// What the desktop icons should become when the monitors under them do. An icon's position
/// is its top-left corner, so moving it lands whichever cell is nearest.
/// </summary>
public static class IconPlan
{
    /// <summary>
    /// Where each icon should stand once each has been told which monitor it now belongs on;
    /// <paramref name="staying"/> is laid out in the same grid so the arrivals stand on cells
    /// that are free rather than on top of them.
    /// </summary>
    public static IReadOnlyList<IconMove> Across(IReadOnlyList<DesktopIcon> icons, IReadOnlyList<DesktopMonitor> from,
                                                 IReadOnlyList<DesktopMonitor> to, int spacingX, int spacingY,
                                                 IReadOnlyList<PixelPoint>? staying = null)
    {
        ArgumentNullException.ThrowIfNull(icons);
        ArgumentNullException.ThrowIfNull(from);
        ArgumentNullException.ThrowIfNull(to);
        staying ??= [];
        // With no icons, no new monitors or a non-positive spacing there is nothing to place, and
        // a positive spacing is needed because every grid divides by it.
        if (icons.Count == 0 || to.Count == 0 || spacingX <= 0 || spacingY <= 0)
            return [];
        // Without old monitors, icons are located against the new ones, so they are rearranged in
        // place.
        if (from.Count == 0)
            from = to;

        // Moving icons are judged against the old monitors and staying points against the new
        // ones, so both kinds of grid share one offset.
        var offset = OffsetOf(icons.Select(icon => (icon.At, (IReadOnlyList<DesktopMonitor>)from))
                                   .Concat(staying.Select(at => (at, (IReadOnlyList<DesktopMonitor>)to))), spacingX, spacingY);
        var standIn = WindowPlan.MapMonitors(from, to);        // "that monitor" -> "some monitor"
        var homes = icons.Select(icon => WindowPlan.HomeOf(Cell(icon.At, spacingX, spacingY), from)).ToArray();
        var moves = new List<IconMove>();

        for (var target = 0; target < to.Count; target++)
        {
            // These are the icons bound for this monitor, kept in input order.
            var mine = Enumerable.Range(0, icons.Count).Where(i => standIn[homes[i]] == target).ToList();
            if (mine.Count == 0)
                continue;

            var grid = new IconGrid(to[target].WorkArea, offset, spacingX, spacingY);
            // Cells are indexed [column, row], and staying icons are marked before any arrival is
            // placed so arrivals go around them.
            var taken = new bool[grid.Columns, grid.Rows];
            foreach (var at in staying)
                if (WindowPlan.HomeOf(Cell(at, spacingX, spacingY), to) == target)
                {
                    var pos = grid.CellOf(at);
                    taken[pos.Column, pos.Row] = true;
                }

            // AddRange enumerates Place at once, so each of its choices is written into taken
            // before the loop goes on.
            moves.AddRange(Place(icons, mine, homes, from, to[target], grid, taken, offset, spacingX, spacingY));
        }

        return moves;
    }

    /// <summary>Whether the cell at <paramref name="at"/> is at all on one of <paramref name="reachable"/>.</summary>
    public static bool Reachable(PixelPoint at, int spacingX, int spacingY, IReadOnlyList<DesktopMonitor> reachable)
    {
        ArgumentNullException.ThrowIfNull(reachable);
        // This tests the cell's centre, so a partly overhanging icon counts by its middle: at
        // (100, 50) with spacing 80 by 90 the test point is (140, 95).
        var (x, y) = (at.X + spacingX / 2, at.Y + spacingY / 2);
        return reachable.Any(m => x >= m.WorkArea.Left && x < m.WorkArea.Right
                               && y >= m.WorkArea.Top && y < m.WorkArea.Bottom);
    }

    /// <summary>
    /// Which new line each old line moves to along one axis. <paramref name="used"/> is the
    /// occupied lines in order; <paramref name="count"/> is how many lines there were and
    /// <paramref name="target"/> how many there are now. When the used lines fit, the gaps
    /// between them grow in proportion to their size; when they do not, they are squeezed
    /// evenly across the new lines.
    /// </summary>
    internal static Dictionary<int, int> MapLines(IReadOnlyList<int> used, int count, int target)
    {
        var stops = new Dictionary<int, int>();
        var lines = used.Count;
        if (lines == 0 || target <= 0)
            return stops;

        // When there are more used lines than new ones, the first and last are pinned to the ends
        // and the rest are rounded between them. For five used lines and a target of 3, the stops
        // are 0, 1, 1, 2, 2. Shared stops are resolved later by NextFree.
        if (lines > target)
        {
            for (var i = 0; i < lines; i++)
                stops[used[i]] = lines == 1 ? 0 : (int)Math.Round(i * (target - 1) / (double)(lines - 1),
                                                                  MidpointRounding.AwayFromZero);
            return stops;
        }

        // One gap per held line plus one before the first and one after the last. The spare
        // lines are shared out pro rata, and what rounding leaves over goes to the largest
        // fractions first.
        var weights = new int[lines + 1];
        // The leading gap is the number of empty lines before the first used one.
        weights[0] = used[0];
        for (var i = 1; i < lines; i++)
            weights[i] = used[i] - used[i - 1] - 1;
        // The trailing gap is the number of empty lines after the last used one, floored at zero
        // if count is too small.
        weights[lines] = Math.Max(0, count - 1 - used[lines - 1]);

        // Here target - lines is never negative. For used [0, 2], count 4 and target 8, the
        // weights are [0, 1, 1] and the 6 spare lines split as 0, 3, 3. The stops are then 0 and
        // 4, so the gap between the two lines grows from 1 to 3.
        var extra = Share(weights, target - lines);
        var stop = extra[0];
        for (var i = 0; i < lines; i++)
        {
            if (i > 0)
                stop += 1 + extra[i];
            stops[used[i]] = stop;
        }
        return stops;
    }

    private static int[] Share(int[] weights, int total)
    {
        var shares = new int[weights.Length];
        var length = weights.Sum(w => (long)w);
        if (length == 0)
        {
            shares[^1] = total;
            return shares;
        }

        var rest = total;
        var fraction = new (double Part, int I)[weights.Length];
        for (var i = 0; i < weights.Length; i++)
        {
            var share = weights[i] * (double)total / length;
            shares[i] = (int)Math.Floor(share);
            rest -= shares[i];
            fraction[i] = (share - shares[i], i);
        }
        // This is the largest-remainder rule: the leftover units go to the biggest fractional
        // parts, and ties go to the lower index.
        foreach (var (_, i) in fraction.OrderByDescending(r => r.Part).ThenBy(r => r.I).Take(rest))
            shares[i]++;
        return shares;
    }

    private static IEnumerable<IconMove> Place(IReadOnlyList<DesktopIcon> icons, List<int> mine, int[] homes,
                                               IReadOnlyList<DesktopMonitor> from, DesktopMonitor target,
                                               IconGrid grid, bool[,] taken, (int X, int Y) offset,
                                               int spacingX, int spacingY)
    {
        // The monitors the icons came from are laid side by side, left to right, so that each
        // monitor's columns follow those of the one before it.
        var lefts = mine.Select(i => homes[i]).Distinct().OrderBy(m => from[m].Bounds.Left).ThenBy(m => from[m].Bounds.Top).ToList();
        // Each old monitor's columns are numbered after those of the monitors to its left, and the
        // combined height is the tallest grid.
        var firstColumn = new Dictionary<int, int>();
        var columns = 0;
        var rows = 0;
        foreach (var m in lefts)
        {
            var g = new IconGrid(from[m].WorkArea, offset, spacingX, spacingY);
            firstColumn[m] = columns;
            columns += g.Columns;
            rows = Math.Max(rows, g.Rows);
        }

        // And the cell each icon is on now, in those combined columns.
        var cells = mine.ToDictionary(i => i, i =>
        {
            // The position is rounded and clamped to the old monitor's grid, so an icon off its
            // grid still gets an edge cell.
            var (cx, cy) = new IconGrid(from[homes[i]].WorkArea, offset, spacingX, spacingY).CellOf(icons[i].At);
            return (Column: firstColumn[homes[i]] + cx, Row: cy);
        });

        // Each icon goes to its mapped cell, or the next free one after it if that is taken.
        var stops = MapLines([.. cells.Values.Select(c => c.Column).Distinct().Order()], columns, grid.Columns);
        var rungs = MapLines([.. cells.Values.Select(c => c.Row).Distinct().Order()], rows, grid.Rows);
        // Icons are placed in column, then row, then index order. A collision therefore pushes the
        // later icon down its column, then into the next column.
        foreach (var i in mine.OrderBy(i => cells[i].Column).ThenBy(i => cells[i].Row).ThenBy(i => i))
        {
            // A cell's number is column * rows + row. Stop 2 and rung 3 on a 10-row grid give cell
            // 23.
            var wanted = stops[cells[i].Column] * grid.Rows + rungs[cells[i].Row];
            var at = NextFree(taken, grid.Rows, wanted);
            // When the monitor is full, the icon still goes to its mapped cell and overlaps
            // whatever is there.
            var chosen = at < 0 ? wanted : at;
            taken[chosen / grid.Rows, chosen % grid.Rows] = true;

            var to = grid.At(chosen / grid.Rows, chosen % grid.Rows);
            // An icon already in place yields no move but keeps its cell marked as taken.
            if (to == icons[i].At)
                continue;

            var home = from[homes[i]];
            var where = home.SameAs(target) ? $"within {target.Name}" : $"{home.Name} -> {target.Name}";
            // The reason names the monitors and says whether the icon got its mapped cell, a later
            // free one or none.
            yield return new IconMove(icons[i], to, at < 0 ? $"{where}, no free place" : at != wanted ? $"{where}, the next free place" : where);
        }
    }

    /// <summary>The first free cell at or after <paramref name="wanted"/>, wrapping round, or -1.</summary>
    private static int NextFree(bool[,] taken, int rows, int wanted)
    {
        // taken.Length counts every cell, columns times rows, so the scan wraps past the last cell
        // to cell 0 and visits each cell once.
        var total = taken.Length;
        for (var step = 0; step < total; step++)
        {
            var at = (wanted + step) % total;
            if (!taken[at / rows, at % rows])
                return at;
        }
        return -1;
    }

    /// <summary>
    /// Where this set of icons — their places and the monitors each may stand on — lines up
    /// against each monitor's grid: the cell offset shared by most of them.
    /// </summary>
    private static (int X, int Y) OffsetOf(IEnumerable<(PixelPoint At, IReadOnlyList<DesktopMonitor> On)> icons,
                                          int spacingX, int spacingY)
    {
        var counts = new Dictionary<(int, int), int>();
        foreach (var (at, on) in icons)
        {
            var home = WindowPlan.HomeOf(Cell(at, spacingX, spacingY), on);
            // Points on none of the given monitors add nothing to the vote.
            if (home < 0)
                continue;

            var area = on[home].WorkArea;
            // The offset is the position within a cell. An icon at x = 1930 on a work area
            // starting at 1920 with spacing 75 votes for 10.
            var offset = (Mod(at.X - area.Left, spacingX), Mod(at.Y - area.Top, spacingY));
            counts[offset] = counts.GetValueOrDefault(offset) + 1;
        }
        // When no point lies on any monitor, the grid starts at the work area's corner.
        return counts.Count == 0 ? (0, 0) : counts.MaxBy(pair => pair.Value).Key;
    }

    /// <summary>
    /// This stays in [0, by) for negative values too: Mod(-5, 75) is 70, where -5 % 75 would be -5.
    /// </summary>
    private static int Mod(int value, int by) => ((value % by) + by) % by;

    /// <summary>One icon's width and height, for the cell containing it.</summary>
    private static PixelRect Cell(PixelPoint at, int spacingX, int spacingY) =>
        PixelRect.FromSize(at.X, at.Y, spacingX, spacingY);

    /// <summary>One monitor's icon grid: the offset the icons lie on it at, and the spacing.</summary>
    private readonly record struct IconGrid(PixelRect Area, (int X, int Y) Offset, int SpacingX, int SpacingY)
    {
        /// <summary>
        /// A grid always has at least one column and one row, even when the area is smaller than
        /// the offset.
        /// </summary>
        public int Columns => Math.Max(1, (Area.Width - Offset.X) / SpacingX);
        public int Rows => Math.Max(1, (Area.Height - Offset.Y) / SpacingY);

        public PixelPoint At(int column, int row) =>
            new(Area.Left + Offset.X + column * SpacingX, Area.Top + Offset.Y + row * SpacingY);

        /// <summary>
        /// The position is rounded to the nearest cell, with halves going away from zero, and
        /// clamped to the grid.
        /// </summary>
        public (int Column, int Row) CellOf(PixelPoint at) =>
            (Math.Clamp((int)Math.Round((double)(at.X - Area.Left - Offset.X) / SpacingX,
                                        MidpointRounding.AwayFromZero), 0, Columns - 1),
             Math.Clamp((int)Math.Round((double)(at.Y - Area.Top - Offset.Y) / SpacingY,
                                        MidpointRounding.AwayFromZero), 0, Rows - 1));
    }
}
