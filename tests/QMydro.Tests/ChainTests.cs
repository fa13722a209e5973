/*
 * Runs the processing chain step by step on a synthetic valley held in memory: breaching, D8
 * directions and accumulation, subcatchments behind an outlet line, channels and slopes, and also
 * the polyline smoothing. The Subcatchments helper chains breach, D8 and calculateCatchments, and
 * the stream and slope tests build on its output. calculateCatchments fills the static
 * Process.subcats, and the later steps read it back. So each run clears the dictionary first, and
 * these tests share the "subcats" collection with ProgramTests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Processing;
using Xunit;

namespace QMydro.Tests
{
    // Process.subcats is static: these run in one collection and clear it first
    [Collection("subcats")]
    public class ChainTests
    {
        // Row and column offsets of each D8 code from the cell it drains to
        static readonly (int dr, int dc)[] D8 = { (0, 0), (-1, -1), (-1, 0), (-1, 1), (0, -1), (0, 1), (1, -1), (1, 0), (1, 1) };

        // A valley tilted towards its outlet, the middle cell of its bottom edge
        static float[,] Valley()
        {
            // Heights rise 1.5 per row away from the bottom row and 0.8 per column away from
            // column 10. That makes (29, 10) the single lowest cell at 100; for instance, (0, 0)
            // stands at 100 + 43.5 + 8 = 151.5.
            var z = new float[30, 21];
            for (int r = 0; r < 30; r++)
                for (int c = 0; c < 21; c++)
                    z[r, c] = 100 + 1.5f * (29 - r) + 0.8f * Math.Abs(c - 10);
            return z;
        }

        // breach, D8, then subcatchments of 60 cells behind an outlet line across the valley, as the program chains them
        static (float[,] z, sbyte[,] dir, long[,] acc, int[,] catchments, List<(int row, int col)> outlets) Subcatchments(List<int> outletCols = null)
        {
            // Without the clear, subcatchments left from an earlier test or call would stay in the
            // static dictionary and be counted again.
            Process.subcats.Clear();
            var z = Valley();
            var (dir, acc) = Process.D8DirectionsAndAccumulation(z, Process.BreachDepressionsSAGA_Port(z));
            // The default line runs along row 27 from column 5 to 15, since Range(5, 11) ends at
            // 15. It crosses the valley floor at column 10, two rows above the outlet cell.
            var outletLine = (outletCols ?? Enumerable.Range(5, 11).ToList()).Select(c => (27, c)).ToList();
            var (catchments, outlets) = Process.calculateCatchments(z, dir, acc, new() { outletLine }, 60);
            return (z, dir, acc, catchments, outlets);
        }

        [Fact]
        public void Breach_CarvesFromAPitDownhill_AndLeavesAValleyWithoutPitsAlone()
        {
            Assert.Empty(Process.BreachDepressionsSAGA_Port(Valley()));

            var z = Valley();
            z[10, 10] -= 2.8f;   // below the cell downhill of it, above the next
            // The pit at 128.5 - 2.8 = 125.7 lies below (11, 10) at 127.0 and below every other
            // neighbour. (12, 10) at 125.5 is the first cell downhill that is lower than the pit,
            // so the single carved line runs pit, (11, 10), (12, 10).
            var line = Assert.Single(Process.BreachDepressionsSAGA_Port(z));
            Assert.Equal(new[] { (10, 10), (11, 10), (12, 10) }, line);
        }

        [Fact]
        public void D8DirectionsAndAccumulation_DrainsEveryValidCellDownhillToTheOutlet()
        {
            var z = Valley();
            z[0, 0] = float.NaN;
            var (dir, acc) = Process.D8DirectionsAndAccumulation(z, new());

            // 630 cells less the NaN one: the outlet's accumulation counts every valid cell,
            // itself included, while the NaN cell gets 0.
            Assert.Equal(30 * 21 - 1, acc[29, 10]);
            Assert.Equal(0, acc[0, 0]);
            for (int r = 0; r < 30; r++)
                for (int c = 0; c < 21; c++)
                {
                    // The outlet has no lower neighbour and the NaN cell has no direction. Every
                    // other cell must carry a code from 1 to 8 whose target cell is no higher.
                    if ((r, c) == (29, 10) || (r, c) == (0, 0)) continue;
                    var (dr, dc) = D8[dir[r, c]];
                    Assert.True(dir[r, c] > 0 && z[r - dr, c - dc] <= z[r, c], $"cell {r},{c}");
                }
        }

        [Fact]
        public void CalculateCatchments_SplitsIntoLinkedSubcatchmentsThatAddUpToTheCatchment()
        {
            var (z, dir, acc, catchments, outlets) = Subcatchments();
            var subcats = Process.subcats.Values;

            Assert.True(subcats.Count > 2);
            Assert.Single(subcats, s => s.downstream_id == -1);
            foreach (var s in subcats)
            {
                // Links must agree both ways: the downstream subcatchment lists this one among its
                // upstream ids, and each upstream id points back here.
                Assert.True(s.downstream_id == -1 || Process.subcats[s.downstream_id].upstream_ids.Contains(s.id));
                Assert.All(s.upstream_ids, u => Assert.Equal(s.id, Process.subcats[u].downstream_id));
            }
            // Non-zero ids mark the cells inside some subcatchment. Their count must equal the
            // accumulation at outlets[0], so that first outlet is expected to drain all of them.
            // The numCells values must then share this count out with no gap or overlap.
            int cells = catchments.Cast<int>().Count(id => id != 0);
            Assert.Equal(acc[outlets[0].row, outlets[0].col], cells);
            Assert.Equal(cells, subcats.Sum(s => s.numCells));

            // a line drawn with a vertex on the channel holds the outlet cell twice: seeded once, one outlet per subcatchment
            (_, _, _, catchments, outlets) = Subcatchments(Enumerable.Range(5, 6).Concat(Enumerable.Range(10, 6)).ToList());
            Assert.Equal(Process.subcats.Count, outlets.Count);
            Assert.Equal(catchments.Cast<int>().Count(id => id != 0), Process.subcats.Values.Sum(s => s.numCells));

            // an outlet line over too little accumulation
            Process.subcats.Clear();
            // The top-left corner is far uphill, so no cell on this line reaches an accumulation
            // of 100 and nothing is seeded.
            var (none, _) = Process.calculateCatchments(z, dir, acc, new() { new() { (0, 0), (0, 1), (1, 1) } }, 100);
            Assert.Empty(Process.subcats);
            Assert.All(none.Cast<int>(), id => Assert.Equal(0, id));
        }

        [Fact]
        public void CalculateStreams_MarksAndMeasuresEachSubcatchmentsChannel()
        {
            var (z, dir, acc, catchments, outlets) = Subcatchments();
            var streams = Process.calculateStreams(z, dir, acc, catchments, 30f, outlets);

            // Each subcatchment's id must appear in the returned raster, and its channel must span
            // at least two cells with positive length and slope.
            foreach (var s in Process.subcats.Values)
            {
                Assert.Contains(s.id, streams.Cast<int>());
                Assert.True(s.channelLength_m > 0 && s.channelSlope > 0 && s.channelCells.Count >= 2);
            }
        }

        [Fact]
        public void PolylineSmoothing_ShortensAZigZagWithItsEndsInPlace_AndKeepsAStraightLine()
        {
            var zigzag = new List<(double row, double col)> { (0, 0), (1, 1), (0, 2), (1, 3), (0, 4) };
            // A thrAngle of -1 skips the shortcut removal, so all five vertices remain. With sigma
            // 0.5, SG is 0.5, and the weights at distances 0, 1 and 2 are 1, e^-2 ≈ 0.135 and e^-8
            // ≈ 0.0003. Vertex 1 moves to row (1 + 0.0003) / 1.271 ≈ 0.79, towards the middle, and
            // that shortens the zigzag.
            var smoothed = PolylineSmoothing.Smooth(zigzag, 2, 0.5, 180.0, -1);
            Assert.True(PolylineSmoothing.Length(smoothed) < PolylineSmoothing.Length(zigzag));
            Assert.Equal((zigzag[0], zigzag[4]), (smoothed[0], smoothed[4]));

            var straight = new List<(double row, double col)> { (0, 0), (1, 1), (2, 2), (3, 3) };
            // Weighted means of points on one line stay on that line and in order. Near the ends
            // the uneven window shifts them along it (vertex 1 to about 1.0005), so the length
            // stays 3√2 to nine decimals.
            Assert.Equal(PolylineSmoothing.Length(straight), PolylineSmoothing.Length(PolylineSmoothing.Smooth(straight, 2, 0.5, 180.0, -1)), 9);
        }

        [Fact]
        public void CalculateCatchSlope_GivesEverySubcatchmentPositiveSlopesAndHillslopeLength()
        {
            var (z, dir, acc, catchments, outlets) = Subcatchments();
            var streams = Process.calculateStreams(z, dir, acc, catchments, 30f, outlets);
            // calculateCatchSlope takes the streams raster, so calculateStreams runs first on the
            // same subcatchments.
            Process.calculateCatchSlope(z, catchments, acc, dir, streams, 30f);

            Assert.All(Process.subcats.Values, s => Assert.True(s.catchmentSlope > 0 && s.hillSlope > 0 && s.hillLength > 0));
        }
    }
}
