/*
 * Finds grid tables on a PDF page by turning ruling lines into segments, joining segments that
 * cross, and deriving column and row edges from each joined group. Vector paths are read first.
 * Pixel scanning of the rendered image is added when that finds no table or none at least 65% of
 * the page wide. Both sources use 0..1 page fractions with y measured from the top, so their
 * tables can be pooled. Heavily overlapping duplicates are then dropped and the rest sorted top to
 * bottom, left to right.
 */
using ZalsaRia.Core.Models;
using UglyToad.PdfPig.Content;

namespace ZalsaRia.Excel;

internal static class ExcelLayoutAnalyzer
{
    public static IReadOnlyList<ExcelTable> DetectTables(Page page, RenderedPage rendered)
    {
        var tables = BuildTables(GetVectorSegments(page));
        // Raster tables are appended to the vector ones rather than replacing them, so both sets
        // reach the duplicate filter.
        if (tables.Count == 0 || tables.Max(table => table.Width) < 0.65)
        {
            tables.AddRange(BuildTables(GetRasterSegments(rendered)));
        }

        return RemoveDuplicates(tables);
    }

    private static IReadOnlyList<LineSegment> GetVectorSegments(Page page)
    {
        var segments = new List<LineSegment>();
        foreach (var path in page.Paths.Where(path => !path.IsClipping))
        {
            var rectangle = path.GetBoundingRectangle();
            if (rectangle is not { } bounds)
            {
                continue;
            }

            // Coordinates become page fractions, with y flipped so 0 is the top edge; clamping
            // keeps paths that run off the page inside 0..1.
            var left = Math.Clamp(bounds.Left / page.Width, 0, 1);
            var right = Math.Clamp(bounds.Right / page.Width, 0, 1);
            var top = Math.Clamp(1 - (bounds.Top / page.Height), 0, 1);
            var bottom = Math.Clamp(1 - (bounds.Bottom / page.Height), 0, 1);

            // Thresholds are in PDF units. A shape at most 2.2 tall and at least 18 wide is a
            // horizontal rule placed at its vertical midpoint. A thin shape at least 8 tall is a
            // vertical rule. A stroked box large in both directions adds all four of its edges.
            if (bounds.Height <= 2.2 && bounds.Width >= 18)
            {
                segments.Add(new LineSegment(true, (top + bottom) / 2, left, right));
            }
            else if (bounds.Width <= 2.2 && bounds.Height >= 8)
            {
                segments.Add(new LineSegment(false, (left + right) / 2, top, bottom));
            }
            else if (path.IsStroked && bounds.Width >= 18 && bounds.Height >= 8)
            {
                segments.Add(new LineSegment(true, top, left, right));
                segments.Add(new LineSegment(true, bottom, left, right));
                segments.Add(new LineSegment(false, left, top, bottom));
                segments.Add(new LineSegment(false, right, top, bottom));
            }
        }

        return MergeSegments(segments, tolerance: 0.0025);
    }

    private static IReadOnlyList<LineSegment> GetRasterSegments(RenderedPage page)
    {
        var segments = new List<LineSegment>();
        // A run must be at least 80 pixels long, or 1/8 of the width, to count as a horizontal
        // rule; for example, a width of 1600 gives 200. Vertical rules need 45 pixels, or 1/35 of
        // the height.
        ExtractRasterSegments(true, Math.Max(80, page.Width / 8));
        ExtractRasterSegments(false, Math.Max(45, page.Height / 35));
        // About 4 pixels, expressed as a fraction of the longer side.
        return MergeSegments(segments, tolerance: 4.0 / Math.Max(page.Width, page.Height));

        // Scans each pixel row (horizontal) or column (vertical) for dark runs. A run survives
        // gaps of up to 4 light pixels: with the last dark pixel at 10, a light pixel at 15 gives
        // 15 - 10 = 5 and closes the run.
        void ExtractRasterSegments(bool horizontal, int minimumRun)
        {
            var primaryLimit = horizontal ? page.Height : page.Width;
            var secondaryLimit = horizontal ? page.Width : page.Height;
            for (var primary = 0; primary < primaryLimit; primary++)
            {
                var start = -1;
                var last = -1;
                for (var secondary = 0; secondary < secondaryLimit; secondary++)
                {
                    var x = horizontal ? secondary : primary;
                    var y = horizontal ? primary : secondary;
                    if (IsDark(page, x, y))
                    {
                        start = start < 0 ? secondary : start;
                        last = secondary;
                        continue;
                    }

                    if (start >= 0 && secondary - last > 4)
                    {
                        FlushCurrentRun();
                        start = last = -1;
                    }
                }

                // A run that is still open when the row or column ends is closed here.
                if (start >= 0)
                {
                    FlushCurrentRun();
                }

                void FlushCurrentRun()
                {
                    if (last - start + 1 < minimumRun)
                    {
                        return;
                    }

                    // The end is the last dark index over the line length, so it falls one pixel
                    // short of the run's far edge.
                    segments.Add(new LineSegment(horizontal, primary / (double)primaryLimit, start / (double)secondaryLimit, last / (double)secondaryLimit));
                }
            }
        }
    }

    private static List<ExcelTable> BuildTables(IReadOnlyList<LineSegment> segments)
    {
        var horizontal = segments.Where(segment => segment.Horizontal).ToArray();
        var vertical = segments.Where(segment => !segment.Horizontal).ToArray();
        if (horizontal.Length < 2 || vertical.Length < 2)
        {
            return [];
        }

        // Union-find over all segments: indices below horizontal.Length are horizontals, and the
        // rest are verticals offset by that count.
        var parent = Enumerable.Range(0, horizontal.Length + vertical.Length).ToArray();
        for (var horizontalIndex = 0; horizontalIndex < horizontal.Length; horizontalIndex++)
        {
            for (var verticalIndex = 0; verticalIndex < vertical.Length; verticalIndex++)
            {
                var verticalSegment = vertical[verticalIndex];
                var horizontalSegment = horizontal[horizontalIndex];
                // A slack of 0.004 on every bound lets lines that stop just short of each other
                // still join.
                var crosses = verticalSegment.Coordinate >= horizontalSegment.Start - 0.004 &&
                              verticalSegment.Coordinate <= horizontalSegment.End + 0.004 &&
                              horizontalSegment.Coordinate >= verticalSegment.Start - 0.004 &&
                              horizontalSegment.Coordinate <= verticalSegment.End + 0.004;
                if (crosses)
                {
                    Union(horizontalIndex, horizontal.Length + verticalIndex);
                }
            }
        }

        var components = new Dictionary<int, (List<LineSegment> Horizontal, List<LineSegment> Vertical)>();
        for (var index = 0; index < horizontal.Length; index++)
        {
            AddToComponent(Find(index), horizontal[index], isHorizontal: true);
        }

        for (var index = 0; index < vertical.Length; index++)
        {
            AddToComponent(Find(horizontal.Length + index), vertical[index], isHorizontal: false);
        }

        var tables = new List<ExcelTable>();
        foreach (var component in components.Values)
        {
            // Both counts are needed because a grid must have at least two edges in each
            // direction.
            if (component.Horizontal.Count < 2 || component.Vertical.Count < 2)
            {
                continue;
            }

            // Coordinates within 0.004 of each other collapse into one edge, so doubled strokes
            // become a single column or row line.
            var xValues = Cluster(component.Vertical.Select(line => line.Coordinate), tolerance: 0.004).Order().ToArray();
            var yValues = Cluster(component.Horizontal.Select(line => line.Coordinate), tolerance: 0.004).Order().ToArray();
            if (xValues.Length < 2 || yValues.Length < 2)
            {
                continue;
            }

            var width = xValues[^1] - xValues[0];
            var height = yValues[^1] - yValues[0];
            // Each test rejects on its own; for example, 0.2 by 0.025 passes width and height but
            // has an area of 0.005 and is dropped.
            if (width < 0.12 || height < 0.018 || width * height < 0.006)
            {
                continue;
            }

            // An edge is kept only if some line lies within 0.005 of it. For a column, that line
            // must span at least 8% of the table height; for a row, at least 28% of its width.
            xValues = xValues.Where(x => component.Vertical.Any(line => Math.Abs(line.Coordinate - x) <= 0.005 && line.End - line.Start >= height * 0.08)).ToArray();
            yValues = yValues.Where(y => component.Horizontal.Any(line => Math.Abs(line.Coordinate - y) <= 0.005 && line.End - line.Start >= width * 0.28)).ToArray();
            if (xValues.Length < 2 || yValues.Length < 2)
            {
                continue;
            }

            // Bounds are taken from the filtered edges, so they can be smaller than the size that
            // passed the check above.
            tables.Add(new ExcelTable(xValues[0], yValues[0], xValues[^1] - xValues[0], yValues[^1] - yValues[0], xValues, yValues));
        }

        return tables;

        int Find(int value)
        {
            // Path halving: each step points a node at its grandparent, which shortens later
            // lookups.
            while (parent[value] != value)
            {
                parent[value] = parent[parent[value]];
                value = parent[value];
            }

            return value;
        }

        void Union(int first, int second)
        {
            var firstRoot = Find(first);
            var secondRoot = Find(second);
            if (firstRoot != secondRoot)
            {
                parent[secondRoot] = firstRoot;
            }
        }

        void AddToComponent(int root, LineSegment line, bool isHorizontal)
        {
            if (!components.TryGetValue(root, out var component))
            {
                // The tuple's lists are shared, but a new entry exists in the dictionary only
                // after the assignment at the end.
                component = ([], []);
            }

            if (isHorizontal)
            {
                component.Horizontal.Add(line);
            }
            else
            {
                component.Vertical.Add(line);
            }

            components[root] = component;
        }
    }

    private static IReadOnlyList<ExcelTable> RemoveDuplicates(IEnumerable<ExcelTable> source)
    {
        var result = new List<ExcelTable>();
        // Tables are visited largest first. One is dropped when more than 84% of its own area lies
        // inside a table already kept.
        foreach (var table in source.OrderByDescending(table => table.Width * table.Height))
        {
            if (!result.Any(existing => Overlap(existing, table) > table.Width * table.Height * 0.84))
            {
                result.Add(table);
            }
        }

        return result.OrderBy(table => table.Y).ThenBy(table => table.X).ToArray();
    }

    private static IReadOnlyList<LineSegment> MergeSegments(IEnumerable<LineSegment> source, double tolerance)
    {
        var result = new List<LineSegment>();
        // Sorting by coordinate lets FindLastIndex reach the nearest merged segment first.
        // Segments merge when they match in direction, lie within the tolerance, and either
        // overlap or leave a gap no wider than three tolerances. The merged coordinate is a
        // running pairwise average, so later segments weigh more: 0.100 and 0.102 give 0.101.
        foreach (var segment in source.OrderBy(segment => segment.Horizontal).ThenBy(segment => segment.Coordinate))
        {
            var index = result.FindLastIndex(candidate => candidate.Horizontal == segment.Horizontal &&
                                                          Math.Abs(candidate.Coordinate - segment.Coordinate) <= tolerance &&
                                                          Math.Min(candidate.End, segment.End) >= Math.Max(candidate.Start, segment.Start) - tolerance * 3);
            if (index < 0)
            {
                result.Add(segment);
                continue;
            }

            var existing = result[index];
            result[index] = new LineSegment(
                segment.Horizontal,
                (existing.Coordinate + segment.Coordinate) / 2,
                Math.Min(existing.Start, segment.Start),
                Math.Max(existing.End, segment.End));
        }

        return result;
    }

    private static IReadOnlyList<double> Cluster(IEnumerable<double> source, double tolerance)
    {
        var groups = new List<List<double>>();
        foreach (var value in source.Order())
        {
            // Sorted values join the last group whose current average is within the tolerance.
            // With a tolerance of 0.004, the values 0.100, 0.103 and 0.106 give groups averaging
            // 0.1015 and 0.106.
            var current = groups.LastOrDefault(candidate => Math.Abs(candidate.Average() - value) <= tolerance);
            if (current is null)
            {
                current = [];
                groups.Add(current);
            }

            current.Add(value);
        }

        return groups.Select(group => group.Average()).ToArray();
    }

    private static bool IsDark(RenderedPage page, int x, int y)
    {
        // Four bytes per pixel, with index 3 as alpha and indices 2, 1 and 0 weighted as red,
        // green and blue (299/587/114). Pixels with alpha under 64 are never dark; the rest are
        // dark when their luminance is below 105 of 255.
        var offset = y * page.Stride + x * 4;
        if (page.Pixels[offset + 3] < 64)
        {
            return false;
        }

        var luminance = (page.Pixels[offset + 2] * 299 + page.Pixels[offset + 1] * 587 + page.Pixels[offset] * 114) / 1000;
        return luminance < 105;
    }

    private static double Overlap(ExcelTable a, ExcelTable b)
    {
        // Intersection area of the two rectangles, which is zero when they do not overlap.
        var width = Math.Max(0, Math.Min(a.X + a.Width, b.X + b.Width) - Math.Max(a.X, b.X));
        var height = Math.Max(0, Math.Min(a.Y + a.Height, b.Y + b.Height) - Math.Max(a.Y, b.Y));
        return width * height;
    }
}
