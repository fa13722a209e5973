/*
 * Tests Process's raster and vector reading and writing against GDAL/OGR. Each test writes files
 * into one shared temporary folder, through Process itself or GDAL, then reads them back and
 * checks cell values, georeferencing, no-data handling and cell indices. The Dem helper writes a
 * grid with WriteRaster and returns what ReadRasterData makes of it; its projection string and
 * geotransform then feed the line tests. Cell indices are (row, col) pairs whose points sit at
 * cell centres.
 */
using System;
using System.Collections.Generic;
using System.IO;
using OSGeo.GDAL;
using OSGeo.OGR;
using OSGeo.OSR;
using Processing;
using Xunit;

// GDAL is driven from one thread at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QMydro.Tests
{
    public class RasterVectorTests
    {
        // 30 m cells of UTM zone 33N, and the same corner and cells in lon/lat
        static readonly double[] Gt = { 500000, 30, 0, 5001200, 0, -30 };
        static readonly double[] GtLonLat = { 15, 0.00038171113911, 0, 45.1642791940951, 0, -0.00027005645483 };
        /// <summary>
        /// Created once for the class and shared by every test, so each test writes under its own
        /// file names.
        /// </summary>
        static readonly string Dir = Directory.CreateTempSubdirectory("qmydro").FullName;

        // Writes a DEM as the program's own writer does, and reads it back as the program does
        static (float[,] z, SpatialReference srs, string proj, int rows, int cols, double cellX, double cellY, double[] gt)
            Dem(string name, int epsg, double[] gt, int[,] values = null, int noData = 0)
        {
            Gdal.AllRegister();
            var srs = new SpatialReference("");
            srs.ImportFromEPSG(epsg);
            string path = Path.Combine(Dir, name);
            // With no values given, the grid is 10 by 10, which is the extent later tests clip
            // against.
            Process.WriteRaster(path, values ?? new int[10, 10], gt, srs, noData);
            return Process.ReadRasterData(path);
        }

        /// <summary>
        /// Reads band 1 straight through GDAL, row after row, so checks on written files don't rely
        /// on Process's own reader.
        /// </summary>
        internal static (float[] values, double noData, int cols, int rows) ReadBack(string path)
        {
            using var ds = Gdal.Open(path, Access.GA_ReadOnly);
            var band = ds.GetRasterBand(1);
            var values = new float[band.XSize * band.YSize];
            band.ReadRaster(0, 0, band.XSize, band.YSize, values, band.XSize, band.YSize, 0, 0);
            band.GetNoDataValue(out double noData, out _);
            return (values, noData, band.XSize, band.YSize);
        }

        [Fact]
        public void ReadRasterData_GivesValuesGeoreferencingNaNForNoDataAndCellSizeInMetres()
        {
            // The -9999 cell is the no-data value and must come back as NaN, while the other cells
            // keep their integers as floats.
            var dem = Dem("dem.tif", 32633, Gt, new[,] { { 10, 11, 12 }, { 13, -9999, 15 } }, -9999);

            Assert.Equal((2, 3), (dem.rows, dem.cols));
            Assert.Equal(new[,] { { 10f, 11f, 12f }, { 13f, float.NaN, 15f } }, dem.z);
            Assert.Equal(Gt, dem.gt);
            Assert.Equal(1, dem.srs.IsProjected());
            Assert.Contains("UTM zone 33N", dem.proj);
            Assert.Equal((30.0, 30.0), (dem.cellX, dem.cellY));

            // 0.001° cells centred on 45°N
            var geo = Dem("geo.tif", 4326, new[] { 15, 0.001, 0, 45.005, 0, -0.001 });
            // A 0.001° cell at 45°N is about 111.319 m tall and 111.319 × cos 45° ≈ 78.7 m wide.
            Assert.Equal(111.319 * Math.Cos(Math.PI / 4), geo.cellX, 0.01);
            Assert.Equal(111.319, geo.cellY, 0.01);
        }

        [Fact]
        public void ReadLineShapefileAsRasterIndices_GivesCrossedCellsReprojectedAndClippedToTheDem()
        {
            var dem = Dem("grid.tif", 32633, Gt);
            string utm = Path.Combine(Dir, "utm.shp"), lonLat = Path.Combine(Dir, "lonlat.shp");
            // The second line starts at column -5, outside the grid, to test clipping.
            Process.WriteRasterIndexLinesToShapefile(new() { new() { (2, 1), (4, 3) }, new() { (6, -5), (6, 2) } }, utm, dem.proj, Gt);
            Process.WriteRasterIndexLinesToShapefile(new() { new() { (8, 1), (8, 4) } }, lonLat, Dem("lonlat.tif", 4326, GtLonLat).proj, GtLonLat);

            var lines = Process.ReadLineShapefileAsRasterIndices(utm, dem.proj, dem.gt, dem.rows, dem.cols);
            // From (2,1) to (4,3) the crossed cells form a staircase: each step changes only the
            // row or only the column, never both.
            Assert.Equal(new[] { (2, 1), (2, 2), (3, 2), (3, 3), (4, 3) }, lines[0]);
            // Columns -5 to -1 fall outside the grid and are dropped, leaving columns 0 to 2.
            Assert.Equal(new[] { (6, 0), (6, 1), (6, 2) }, lines[1]);

            // The line was written in lon/lat and must be reprojected into the UTM grid, landing
            // on the same cells.
            var reprojected = Assert.Single(Process.ReadLineShapefileAsRasterIndices(lonLat, dem.proj, dem.gt, dem.rows, dem.cols));
            Assert.Equal(new[] { (8, 1), (8, 2), (8, 3), (8, 4) }, reprojected);

            // a line with Z values, and a line in two parts: each one outlet line
            string zAndParts = Path.Combine(Dir, "zparts.geojson");
            // Coordinates sit at cell centres. For example, x 500045 is column 1 (1.5 cells from
            // 500000) and y 5001125 is row 2 (2.5 cells below 5001200).
            File.WriteAllText(zAndParts, @"{ ""type"": ""FeatureCollection"", ""crs"": { ""type"": ""name"", ""properties"": { ""name"": ""EPSG:32633"" } }, ""features"": [
                { ""type"": ""Feature"", ""properties"": {}, ""geometry"": { ""type"": ""LineString"", ""coordinates"": [[500045, 5001125, 10], [500105, 5001125, 10]] } },
                { ""type"": ""Feature"", ""properties"": {}, ""geometry"": { ""type"": ""MultiLineString"", ""coordinates"": [[[500045, 5001005], [500075, 5001005]], [[500165, 5001005], [500195, 5001005]]] } } ] }");
            var zAndPartsLines = Process.ReadLineShapefileAsRasterIndices(zAndParts, dem.proj, dem.gt, dem.rows, dem.cols);
            Assert.Equal(2, zAndPartsLines.Count);
            Assert.Equal(new[] { (2, 1), (2, 2), (2, 3) }, zAndPartsLines[0]);
            // The two parts of the MultiLineString are joined into one list. No cells are filled
            // in between column 2 and column 5.
            Assert.Equal(new[] { (6, 1), (6, 2), (6, 5), (6, 6) }, zAndPartsLines[1]);

            Assert.Throws<FileNotFoundException>(() => Process.ReadLineShapefileAsRasterIndices(Path.Combine(Dir, "none.shp"), dem.proj, dem.gt, 10, 10));
        }

        [Fact]
        public void WriteRaster_WritesIntAndLongGridsWithTheirNoDataAndRefusesOtherTypes()
        {
            var srs = Dem("srs.tif", 32633, Gt).srs;
            string ints = Path.Combine(Dir, "ints.tif"), longs = Path.Combine(Dir, "longs.tif");
            // 70000 is beyond the 16-bit range, and -1 is both a cell value and the no-data value.
            Process.WriteRaster(ints, new[,] { { 1, -1 }, { 70000, 4 } }, Gt, srs, -1);
            Process.WriteRaster(longs, new[,] { { 3_000_000_000L, 0L } }, Gt, srs);

            var (intValues, intNoData, _, _) = ReadBack(ints);
            var (longValues, longNoData, _, _) = ReadBack(longs);
            Assert.Equal(new[] { 1f, -1f, 70000f, 4f }, intValues);
            // 3,000,000,000 is beyond the 32-bit range, so the long grid must keep its size; with
            // no no-data value given, it reads back as 0.
            Assert.Equal(new[] { 3e9f, 0f }, longValues);
            Assert.Equal((-1.0, 0.0), (intNoData, longNoData));
            Assert.Throws<NotSupportedException>(() => Process.WriteRaster(Path.Combine(Dir, "floats.tif"), new float[2, 2], Gt, srs));
        }

        [Fact]
        public void WriteRasterIndexLinesToShapefile_WritesOneLinePerListOfTwoOrMoreCellsAtCellCentres()
        {
            string shp = Path.Combine(Dir, "index.shp");
            // The single-cell list yields no line, and the repeated (0,0) adds no point.
            Process.WriteRasterIndexLinesToShapefile(new() { new() { (5, 5) }, new() { (0, 0), (0, 0), (3, 2) } }, shp, Dem("lines.tif", 32633, Gt).proj, Gt);

            using var ds = Ogr.Open(shp, 0);
            var layer = ds.GetLayerByIndex(0);
            using var line = layer.GetNextFeature();
            Assert.Null(layer.GetNextFeature());
            // NPTS is 2 because the duplicate cell is not counted.
            Assert.Equal((1, 2), (line.GetFieldAsInteger("ID"), line.GetFieldAsInteger("NPTS")));

            double[] first = new double[3], last = new double[3];
            line.GetGeometryRef().GetPoint(0, first);
            line.GetGeometryRef().GetPoint(1, last);
            // Cell (0,0) has its centre at 500000 + 15 and 5001200 − 15; cell (3,2) at 500000 +
            // 2.5 × 30 and 5001200 − 3.5 × 30.
            Assert.Equal((500015.0, 5001185.0, 500075.0, 5001095.0), (first[0], first[1], last[0], last[1]));
        }
    }
}
