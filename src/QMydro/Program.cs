/*
 * Runs the command-line pipeline: it checks for exactly four arguments, reads the DEM and the
 * outlet lines, breaches depressions, derives D8 directions and accumulation, delineates
 * subcatchments sized by the target area, traces streams and computes slopes, then writes three
 * rasters and two shapefiles. Most stages take the arrays returned by earlier ones, so the call
 * order matters. It returns 0 on success, and 1 on a wrong argument count or any thrown exception.
 */
using System;
using System.Globalization;
using System.IO;

namespace Processing
{
    // QMydro's start: DEM and outlet lines in, subcatchments, streams and their attributes out
    public class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.WriteLine("Usage: QMydro <DEM> <outlet lines> <output folder> <target subcatchment area km2>");
                return 1;
            }

            try
            {
                string outDir = args[2];
                Directory.CreateDirectory(outDir);

                // The projection and geotransform read here let the outlet lines be converted to
                // row and column indices of this same grid.
                var (elevation, srs, proj, rows, cols, cellSizeX, cellSizeY, geotransform) = Process.ReadRasterData(args[0]);
                var outletLines = Process.ReadLineShapefileAsRasterIndices(args[1], proj, geotransform, rows, cols, "Outlet");

                var carveLines = Process.BreachDepressionsSAGA_Port(elevation);
                var (direction, accumulation) = Process.D8DirectionsAndAccumulation(elevation, carveLines);

                // Converts km² to a cell count: for example, 2 km² with 25 m × 25 m cells gives
                // 2e6 / 625 = 3200 cells, and the cast drops any fraction.
                long targetCellSize = (long)(double.Parse(args[3], CultureInfo.InvariantCulture) * 1e6 / (cellSizeX * cellSizeY));
                var (catchments, principalOutlets) = Process.calculateCatchments(elevation, direction, accumulation, outletLines, targetCellSize);

                // Takes the geometric mean of the cell sides, so 20 m by 30 m cells give about
                // 24.49 m.
                float cell_m = (float)Math.Sqrt(cellSizeX * cellSizeY);
                var streamsMap = Process.calculateStreams(elevation, direction, accumulation, catchments, cell_m, principalOutlets);
                Process.calculateCatchSlope(elevation, catchments, accumulation, direction, streamsMap, cell_m);

                // This path is kept because the subcatchment shapefile writer reads the raster
                // back from it.
                string subcatsTif = Path.Combine(outDir, "QMydro_SubCats.tif");
                Process.WriteRaster(subcatsTif, catchments, geotransform, srs, 0);
                Process.WriteRaster(Path.Combine(outDir, "QMydro_Streams.tif"), streamsMap, geotransform, srs, 0);
                Process.WriteRaster(Path.Combine(outDir, "QMydro_Accumulation.tif"), accumulation, geotransform, srs, 0);

                // Subcats first: it sums the contributing areas that the streams shapefile writes too
                Process.WriteSubcatsShapefile(subcatsTif, Path.Combine(outDir, "QMydro_SubCats.shp"), proj, geotransform);
                Process.WriteStreamsShapefile(Path.Combine(outDir, "QMydro_Streams.shp"), proj, geotransform);
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Error: " + e.Message);
                return 1;
            }
        }
    }
}
