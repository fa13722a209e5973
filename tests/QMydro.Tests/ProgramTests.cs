/*
 * Runs QMydro's Main once on the example DEM and outlet file and checks what it writes. It expects
 * three rasters at the DEM's 40 × 40 size, plus subcatchment, stream and nodal-link shapefiles
 * whose counts, areas and downstream links agree with the subcatchment raster. It also expects
 * exit code 1 on bad arguments. The ExampleRun fixture does the run in its constructor, and xUnit
 * shares it across the class, so each test reads the same output folder. Main fills the static
 * Process.subcats, so this class joins the "subcats" collection with ChainTests.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OSGeo.OGR;
using Processing;
using Xunit;

namespace QMydro.Tests
{
    // One run of QMydro on the example, into a folder that does not exist yet
    public class ExampleRun
    {
        /// <summary>
        /// The temporary folder exists but its "out" subfolder does not, so Main has to create the
        /// output folder itself.
        /// </summary>
        public readonly string Dir = Path.Combine(Directory.CreateTempSubdirectory("qmydro").FullName, "out");
        public readonly int ExitCode;

        public ExampleRun()
        {
            Process.subcats.Clear();
            // The arguments are the DEM, the outlet file, the output folder and "0.1"; the tests
            // expect 0 back from this run.
            ExitCode = Program.Main(new[] { "example/dem.asc", "example/outlet.geojson", Dir, "0.1" });
        }

        // Each feature's fields, read as numbers
        public List<Dictionary<string, double>> Features(string shp, params string[] fields)
        {
            var features = new List<Dictionary<string, double>>();
            // An update flag of 0 opens the shapefile read-only, and the using closes it once
            // every feature has been read.
            using var ds = Ogr.Open(Path.Combine(Dir, shp), 0);
            var layer = ds.GetLayerByIndex(0);
            Feature f;
            while ((f = layer.GetNextFeature()) != null)
                using (f) features.Add(fields.ToDictionary(name => name, f.GetFieldAsDouble));
            return features;
        }
    }

    [Collection("subcats")]
    public class ProgramTests : IClassFixture<ExampleRun>
    {
        readonly ExampleRun run;
        public ProgramTests(ExampleRun run) { this.run = run; }

        [Fact]
        public void Main_WritesTheRastersAtTheDemsSize()
        {
            Assert.Equal(0, run.ExitCode);
            foreach (var tif in new[] { "QMydro_SubCats.tif", "QMydro_Streams.tif", "QMydro_Accumulation.tif" })
            {
                var (_, noData, cols, rows) = RasterVectorTests.ReadBack(Path.Combine(run.Dir, tif));
                // Each raster must have nodata 0 and be 40 columns by 40 rows.
                Assert.Equal((0.0, 40, 40), (noData, cols, rows));
            }
        }

        [Fact]
        public void Main_WritesSubcatchmentsWithAreasDownstreamLinksAndContributingAreas()
        {
            var subcats = run.Features("QMydro_SubCats.shp", "ID", "Area_km2", "ContrArea", "Downstream");
            // Cells with value 0 lie outside every subcatchment.
            var cells = RasterVectorTests.ReadBack(Path.Combine(run.Dir, "QMydro_SubCats.tif")).values.Where(v => v != 0).ToList();

            Assert.True(subcats.Count > 2);
            Assert.Equal(cells.Distinct().Count(), subcats.Count);
            double total = subcats.Sum(s => s["Area_km2"]);
            // Each cell counts for 0.0009 km² (900 m²), so the features' areas must add up to the
            // cell count times that, within 1e-4.
            Assert.Equal(cells.Count * 0.0009, total, 1e-4);

            // each subcatchment drains into another or, the outlet's own, nowhere; contributing areas add up along those links
            var outlet = Assert.Single(subcats, s => s["Downstream"] == -1);
            Assert.Equal(total, outlet["ContrArea"], 1e-3);
            foreach (var s in subcats)
            {
                Assert.True(s["Downstream"] == -1 || subcats.Any(d => d["ID"] == s["Downstream"]));
                double upstream = subcats.Where(u => u["Downstream"] == s["ID"]).Sum(u => u["ContrArea"]);
                // A subcatchment's contributing area is its own area plus the contributing areas
                // of those draining straight into it. For example, upstream areas 1 and 2 above a
                // subcatchment of area 0.5 give it 3.5.
                Assert.Equal(s["Area_km2"] + upstream, s["ContrArea"], 1e-3);
            }
            // Every subcatchment but the one draining nowhere has one downstream link, so there is
            // one nodal link fewer than there are subcatchments.
            Assert.Equal(subcats.Count - 1, run.Features("QMydro_NodalLinks.shp").Count);
        }

        [Fact]
        public void Main_WritesOneMeasuredStreamPerSubcatchment()
        {
            var streams = run.Features("QMydro_Streams.shp", "Length_km", "Slope_m_m", "ContrArea");

            Assert.Equal(run.Features("QMydro_SubCats.shp").Count, streams.Count);
            Assert.All(streams, s => Assert.True(s["Length_km"] > 0 && s["Slope_m_m"] > 0 && s["ContrArea"] > 0));
        }

        [Fact]
        public void Main_ExitsWith1OnWrongArgumentsOrAMissingFile()
        {
            Assert.Equal(1, Program.Main(new[] { "example/dem.asc" }));
            // This call has all four arguments but names a DEM that does not exist.
            Assert.Equal(1, Program.Main(new[] { "example/none.asc", "example/outlet.geojson", run.Dir, "0.1" }));
        }
    }
}
