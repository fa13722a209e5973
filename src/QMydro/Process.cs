/*
 * Turns a DEM into a subcatchment and stream model and writes the results as GeoTIFF and
 * shapefiles. ReadRasterData loads elevations with NaN for NoData. BreachDepressionsSAGA_Port
 * finds carve paths out of pits, and D8DirectionsAndAccumulation routes flow by a priority flood
 * that is drawn along those paths. calculateCatchments grows subcatchments upstream from
 * rasterized outlet lines, and calculateStreams and calculateCatchSlope then measure channels and
 * slopes. Per-subcatchment results live in the static subcats dictionary, filled by
 * calculateCatchments with ids 1, 2, …, so that method must run before calculateStreams,
 * calculateCatchSlope, WriteSubcatsShapefile and WriteStreamsShapefile, which index it by id.
 */
using OSGeo.GDAL;
using OSGeo.OGR;
using OSGeo.OSR;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using static System.Math;

namespace Processing
{
    /// <summary>
    /// Its methods are static and share state only through subcats and the static lookup tables.
    /// Grids are indexed [row, col] throughout.
    /// </summary>
    public class Process
    {
        /// <summary>
        /// Per-subcatchment results keyed by id. calculateCatchments creates entries with
        /// consecutive ids starting at 1, and later steps loop i = 1..subcats.Count and index
        /// subcats[i], so the ids must stay contiguous.
        /// </summary>
        public static Dictionary<int, Subcat> subcats = new Dictionary<int, Subcat>();
        /// <summary>
        /// Inverse of the d8 table: index k gives the offset (dr, dc) of a cell from the cell it
        /// drains into. The receiver of (r, c) with code k is therefore (r - dr, c - dc). For
        /// example, code 3 is (-1, 1), so flow goes to (r + 1, c - 1).
        /// </summary>
        private static readonly (int dr, int dc)[] D8_OFFSETS = new (int dr, int dc)[]
        {
            (0, 0),     // 0 unused
            (-1, -1),   // 1
            (-1, 0),    // 2
            (-1, 1),    // 3
            (0, -1),    // 4
            (0, 1),     // 5
            (1, -1),    // 6
            (1, 0),     // 7
            (1, 1)      // 8
        };

        /// <summary>
        /// Seed for the Random that shuffles tied neighbours in D8DirectionsAndAccumulation. A
        /// constant seed makes the tie order, and therefore the flow directions, the same on every
        /// run.
        /// </summary>
        private const int FlowRoutingSeed = 20240601;
        /// <summary>
        /// Smallest accumulation, in cells, that a cell on an outlet line needs in order to seed a
        /// catchment in calculateCatchments. Cells with fewer upslope cells are skipped.
        /// </summary>
        public const int MinOutletAccumulationCells = 50;

        /// <summary>
        /// NoData test for the float grids. ReadRasterData stores NoData as NaN, and infinities are
        /// rejected as well.
        /// </summary>
        private static bool IsNoData(float z) => float.IsNaN(z) || float.IsInfinity(z);

        /// <summary>
        /// Writes a 2D int or long array to a GeoTIFF file using GDAL.NET.
        /// </summary>
        /// <typeparam name="T">Data type (int or long)</typeparam>
        /// <param name="filePath">Output file path (e.g. "output.tif")</param>
        /// <param name="array">2D array of raster values</param>
        /// <param name="geotransform">6-element affine transform: [originX, pixelWidth, 0, originY, 0, pixelHeight]</param>
        /// <param name="srs">Spatial reference of the raster</param>
        /// <param name="noDataValue">Optional NoData value to set</param>

        public static void WriteRaster<T>(string filePath, T[,] array, double[] geotransform, SpatialReference srs, T noDataValue = default) where T : struct
        {
            // All arguments are validated before the GDAL file is created, so bad input leaves no
            // partial file behind.
            if (array == null) throw new ArgumentNullException(nameof(array));
            if (geotransform == null || geotransform.Length != 6)
                throw new ArgumentException("Geotransform must be length 6.", nameof(geotransform));
            if (srs == null) throw new ArgumentNullException(nameof(srs));

            // Drivers must already be registered (ReadRasterData calls Gdal.AllRegister);
            // otherwise the lookup yields null and this throws. BIGTIFF=YES lets the output grow
            // past the classic TIFF size limit.
            var drv = Gdal.GetDriverByName("GTiff") ?? throw new InvalidOperationException("GTiff driver not available (call Gdal.AllRegister()).");
            var options = new string[] { "COMPRESS=LZW", "TILED=YES", "BIGTIFF=YES" };

            int rows = array.GetLength(0);
            int cols = array.GetLength(1);
            // checked makes rows*cols throw instead of wrapping, because count sizes the flat
            // buffer. For example, 50 000 x 50 000 = 2.5e9 exceeds Int32 and raises
            // OverflowException.
            int count = checked(rows * cols);

            // Map element type -> GDAL DataType and element size (with casting/packing as needed)
            DataType dt;
            int elemSize; // in bytes

            // Only int and long are accepted. The element size sets the byte strides GDAL uses to
            // walk the packed buffer.
            if (typeof(T) == typeof(int))
            {
                dt = DataType.GDT_Int32; elemSize = sizeof(int);
            }
            else if (typeof(T) == typeof(long))
            {
                dt = DataType.GDT_Int64; elemSize = sizeof(long);
            }
            else
            {
                throw new NotSupportedException($"Type {typeof(T)} not supported (use int or long).");
            }

            // Create takes the width (cols) before the height (rows), the reverse of the array's
            // [row, col] order. With the default noDataValue argument, 0 is declared as NoData.
            using (var ds = drv.Create(filePath, cols, rows, 1, dt, options))
            {
                ds.SetGeoTransform(geotransform);
                ds.SetSpatialRef(srs);

                using (var band = ds.GetRasterBand(1))
                {
                    // nodata must be a double
                    band.SetNoDataValue(System.Convert.ToDouble(noDataValue));

                    // The buffer is packed row-major: consecutive pixels are elemSize bytes apart
                    // and rows are cols*elemSize bytes apart. For a 100-column int grid that is 4
                    // and 400 bytes.
                    int pixelStride = elemSize;
                    int lineStride = elemSize * cols;

                    var extra = new RasterIOExtraArg { nVersion = 1 }; // standard path

                    // Pack to exact GDAL element type and pin
                    if (typeof(T) == typeof(int))
                    {
                        // Flattens [row, col] into index r*cols + c, because GDAL reads one
                        // contiguous block. The (int)(object) cast unboxes T and is valid only
                        // because T was checked to be int above.
                        var buf = new int[count];
                        int idx = 0;
                        for (int r = 0; r < rows; r++)
                            for (int c = 0; c < cols; c++)
                                buf[idx++] = (int)(object)array[r, c];

                        // Pinning stops the GC from moving buf while GDAL reads through the raw
                        // pointer. The finally block frees the handle even when WriteRaster
                        // throws.
                        var h = GCHandle.Alloc(buf, GCHandleType.Pinned);
                        try
                        {
                            var ptr = h.AddrOfPinnedObject();
                            band.WriteRaster(0, 0, cols, rows, ptr, cols, rows, dt, pixelStride, lineStride, extra);
                        }
                        finally { h.Free(); }
                    }
                    else // long
                    {
                        // Same packing for long, written as GDT_Int64 with 8-byte strides.
                        var buf = new long[count];
                        int idx = 0;
                        for (int r = 0; r < rows; r++)
                            for (int c = 0; c < cols; c++)
                                buf[idx++] = (long)(object)array[r, c];

                        var h = GCHandle.Alloc(buf, GCHandleType.Pinned);
                        try
                        {
                            var ptr = h.AddrOfPinnedObject();
                            band.WriteRaster(0, 0, cols, rows, ptr, cols, rows, dt, pixelStride, lineStride, extra);
                        }
                        finally { h.Free(); }
                    }

                    // Flushing the band and then the dataset, before disposal, pushes buffered
                    // tiles into the file.
                    band.FlushCache();
                }

                ds.FlushCache();
            }
        }

        /// <summary>
        /// Randomizes the list order in place. With fewer than two items the loop does nothing.
        /// Within this class it only reorders tied neighbours before they enter the flow-routing
        /// queue.
        /// </summary>
        private static void Shuffle<T>(List<T> list, Random rng)
        {
            // Fisher–Yates
            for (int i = list.Count - 1; i > 0; i--)
            {
                // j is drawn from 0..i inclusive, so an item may stay where it is; this keeps
                // every ordering equally likely.
                int j = rng.Next(0, i + 1);
                (list[i], list[j]) = (list[j], list[i]);
            }
        }

        /// <summary>
        /// √2 as a float, the length of a diagonal step in cell units.
        /// </summary>
        private const float SQRT2 = 1.41421356237f;

        /// <summary>
        /// Returns elevation[row, col] with NoData as NaN, the spatial reference and its WKT, the
        /// row and column counts, the cell sizes in meters, and the geotransform.
        /// </summary>
        public static (float[,], SpatialReference, string, int, int, double, double, double[] geotransform) ReadRasterData(string rasterPath)
        {
            // Registers all GDAL drivers. WriteRaster relies on this, because it does not register
            // drivers itself.
            Gdal.AllRegister();

            using (Dataset dataset = Gdal.Open(rasterPath, Access.GA_ReadOnly))
            {
                if (dataset == null)
                    throw new Exception("Could not open raster dataset.");

                string proj = dataset.GetProjectionRef();
                SpatialReference sr = new SpatialReference(proj);

                double[] geotransform = new double[6];
                dataset.GetGeoTransform(geotransform);

                // Latitude of the raster's middle row, used to turn degree widths into meters.
                // geotransform[5] is negative for north-up rasters, so this moves down from the
                // top edge.
                double centerY = geotransform[3] + geotransform[5] * dataset.RasterYSize / 2.0;

                double cellSizeX, cellSizeY;

                // A projected CRS has its pixel sizes taken as meters directly. A geographic CRS
                // has degrees turned into meters; for example, a 1/3600° pixel at 45° latitude
                // gives cellSizeY ≈ 111319.49/3600 ≈ 30.92 m and cellSizeX ≈ 30.92 × cos 45° ≈
                // 21.87 m.
                if (sr.IsProjected() == 1)
                {
                    cellSizeX = geotransform[1]; // meters
                    cellSizeY = Abs(geotransform[5]);
                }
                else
                {
                    const double deg2rad = Math.PI / 180.0;
                    const double metersPerDegLat = 111319.49079327358;
                    // Longitude degrees shrink with cos(latitude). This is evaluated once at the
                    // centre row, so cellSizeX is exact only near the raster's middle latitude.
                    double metersPerDegLon = metersPerDegLat * Math.Cos(centerY * deg2rad);

                    cellSizeX = geotransform[1] * metersPerDegLon;
                    cellSizeY = Abs(geotransform[5]) * metersPerDegLat;
                }



                Band band = dataset.GetRasterBand(1);

                int cols = band.XSize;
                int rows = band.YSize;

                // The cell count is computed in long so the product can exceed Int32 without
                // wrapping. The memory estimate assumes 8 bytes per cell, that is, two int-sized
                // layers.
                long totalCells = (long)cols * rows;
                double estimateBytes = totalCells * sizeof(int) * 2.0;

                // The flat float[] below is sized with cols*rows in int, so rasters above
                // int.MaxValue cells are rejected here. For example, 50 000 x 50 000 = 2.5e9 cells
                // throws.
                if (totalCells > int.MaxValue)
                {
                    throw new InvalidOperationException(
                        $"Raster too large to process in-memory. " +
                        $"Dimensions: {cols:N0} x {rows:N0} ({totalCells:N0} cells) exceeds Int32.MaxValue ({int.MaxValue:N0}). " +
                        $"Clip the raster or lower its resolution. " +
                        $"(Bug Report Credit - Jamie)"
                    );
                }

                // This only warns: 2^31 bytes is the threshold. For example, 20 000 x 20 000 = 4e8
                // cells gives an estimate of 3.2e9 bytes, which prints the warning and then
                // continues.
                if (estimateBytes > 2.147483648e9)
                {
                    Console.WriteLine("WARNING: RASTER IS VERY LARGE - SCRIPT MAY CRASH - CLIP RASTER OR LOWER RASTER RESOLUTION");
                }

                float[] data = new float[cols * rows];
                // Reads band 1 in one call into a row-major buffer, and GDAL converts the band's
                // data type to float. The zero spacing arguments let GDAL use the packed default
                // layout.
                band.ReadRaster(0, 0, cols, rows, data, cols, rows, 0, 0);
                // hasNodata is 1 only when the band declares a NoData value. Without one, no cell
                // becomes NaN.
                band.GetNoDataValue(out double nodataVal, out int hasNodata);

                // Build 2D array for convenient indexing and replace NoData with NaN where needed
                float[,] elevation = new float[rows, cols];



                for (int y = 0; y < rows; y++)
                {
                    for (int x = 0; x < cols; x++)
                    {
                        float v = data[y * cols + x];
                        // Values within 1e-6 of the declared NoData become NaN, which every later
                        // step tests through IsNoData or IsND. All other values are kept as read.
                        elevation[y, x] = (hasNodata == 1 && Math.Abs(v - nodataVal) < 1e-6) ? float.NaN : v;
                    }
                }


                return (elevation, sr, proj, rows, cols, cellSizeX, cellSizeY, geotransform);

            }
        }

        /// <summary>
        /// Rasterizes each line feature of the first layer into a path of (row, col) cells on the
        /// target grid, producing one list per feature kept. Parts of a multipart line are
        /// concatenated one after another. Features that are not lines, or that fall wholly outside
        /// the grid, add no list, so list positions need not match feature order; the warnings use
        /// a 1-based count of all features.
        /// </summary>
        public static List<List<(int row, int col)>> ReadLineShapefileAsRasterIndices(
    string vectorPath,
    string targetSRS_WKT,
    double[] gt,   // GDAL geotransform: {originX, pixW, rot, originY, rot, pixH}
    int rows,
    int cols,
    string what = "Line"
)
        {
            Ogr.RegisterAll();

            // Checks for the file first, so a wrong path fails with FileNotFoundException rather
            // than a null DataSource.
            if (!File.Exists(vectorPath))
                throw new FileNotFoundException("Vector file not found: " + vectorPath);

            using (DataSource ds = Ogr.Open(vectorPath, 0))
            {
                if (ds == null) throw new Exception("Could not open shapefile: " + vectorPath);

                Layer layer = ds.GetLayerByIndex(0);
                if (layer == null) throw new Exception("Could not access first layer in shapefile.");

                // Source (shapefile) SRS: prefer layer SR, else assume WGS84 lon,lat (traditional GIS)
                SpatialReference srcSRS = layer.GetSpatialRef();
                if (srcSRS == null)
                {
                    srcSRS = new SpatialReference(null);
                    srcSRS.ImportFromEPSG(4326);
                }

                // Force traditional order for both SRSs (easier math)
                srcSRS.SetAxisMappingStrategy(AxisMappingStrategy.OAMS_TRADITIONAL_GIS_ORDER);
                // Traditional GIS order keeps (x, y) as (easting or longitude, northing or
                // latitude) on both sides, which matches how gt maps x to columns and y to rows.
                var dstSRS = new SpatialReference(targetSRS_WKT);
                dstSRS.SetAxisMappingStrategy(AxisMappingStrategy.OAMS_TRADITIONAL_GIS_ORDER);
                dstSRS.AutoIdentifyEPSG();

                // Only build a transform if projections differ
                CoordinateTransformation ct = null;
                // Equality is judged on the PROJ.4 strings, ignoring case and surrounding
                // whitespace. When the strings are identical, no CoordinateTransformation is built
                // and coordinates are used as stored.
                srcSRS.ExportToProj4(out string srcProj);
                dstSRS.ExportToProj4(out string dstProj);
                if (!string.Equals(srcProj?.Trim(), dstProj?.Trim(), StringComparison.OrdinalIgnoreCase))
                    ct = new CoordinateTransformation(srcSRS, dstSRS);

                var allLines = new List<List<(int row, int col)>>();

                Feature feat;
                int featureIndex = 0;

                // Each feature returned by GetNextFeature must be disposed by the caller, and
                // every path through the loop body disposes it.
                while ((feat = layer.GetNextFeature()) != null)
                {
                    featureIndex++;
                    Geometry geom = feat.GetGeometryRef();
                    // GT_Flatten drops the Z/M flags, so 2.5D lines are accepted too. Points,
                    // polygons and features without geometry are skipped.
                    if (geom == null || Ogr.GT_Flatten(geom.GetGeometryType()) is not (wkbGeometryType.wkbLineString or wkbGeometryType.wkbMultiLineString))
                    {
                        feat.Dispose();
                        continue;
                    }

                    // Reproject (only if needed)
                    if (ct != null) geom.Transform(ct);

                    // Cells covered by this feature, in path order
                    var allCells = new List<(int row, int col)>();
                    // Set when any segment was trimmed or dropped, so that partial overlap is
                    // reported once per feature.
                    bool anyClipped = false;

                    double[] p0 = new double[3];
                    double[] p1 = new double[3];


                    // Each part of a multipart line in turn; a LineString is its own single part
                    int parts = geom.GetGeometryCount();
                    // A LineString has no sub-geometries (the count is 0), so Max(1, parts) runs
                    // the loop once on the geometry itself. A MultiLineString visits each of its
                    // parts.
                    for (int part = 0; part < Math.Max(1, parts); part++)
                    {
                        Geometry line = parts == 0 ? geom : geom.GetGeometryRef(part);

                        // Each consecutive pair of vertices is one straight segment, so a line
                        // with fewer than two points contributes nothing.
                        for (int p = 0; p < line.GetPointCount() - 1; p++)
                        {
                            line.GetPoint(p, p0);
                            line.GetPoint(p + 1, p1);

                            // (X,Y) -> fractional pixel center coordinates
                            double cx0 = (p0[0] - gt[0]) / gt[1];
                            // Dividing by gt[5], which is negative for north-up grids, makes row
                            // numbers grow southward. Integer values fall on cell edges, so Floor
                            // later gives the cell index. The rotation terms gt[2] and gt[4] are
                            // not used, so the grid is treated as north-up.
                            double cy0 = (p0[1] - gt[3]) / gt[5];
                            double cx1 = (p1[0] - gt[0]) / gt[1];
                            double cy1 = (p1[1] - gt[3]) / gt[5];

                            // Clip the straight segment to the raster bounds.
                            // Prevents “runs” off the grid and getting lost due to out-of-bound indices.
                            bool clippedSeg;
                            if (!ClipSegmentToRaster(ref cx0, ref cy0, ref cx1, ref cy1, cols, rows, out clippedSeg))
                            {
                                // Entire segment is outside
                                anyClipped = true;
                                continue;
                            }
                            if (clippedSeg) anyClipped = true;

                            // Supercover the clipped segment → grid cells (ends clamped to the grid)
                            var raster = Bresenham4Connected(
                                Math.Clamp((int)Math.Floor(cx0), 0, cols - 1), Math.Clamp((int)Math.Floor(cy0), 0, rows - 1),
                                Math.Clamp((int)Math.Floor(cx1), 0, cols - 1), Math.Clamp((int)Math.Floor(cy1), 0, rows - 1)
                            );

                            // Segments are appended in vertex order, so the end cell of one
                            // segment and the start cell of the next appear twice in a row.
                            // WriteRasterIndexLinesToShapefile can drop such repeats.
                            allCells.AddRange(raster);
                        }
                    }

                    // If nothing ended inside the DEM, say so and skip
                    if (allCells.Count == 0)
                    {
                        Console.WriteLine($"Warning: {what} {featureIndex} has no cells inside the DEM and was ignored. " +
                                          $"Check that the layer overlaps the DEM and has the right coordinate system.");
                        feat.Dispose();
                        continue;
                    }

                    if (anyClipped)
                        Console.WriteLine($"Warning: {what} {featureIndex} extends outside the DEM. Only the part inside is used.");


                    // Only features with at least one cell inside the grid reach this point.
                    allLines.Add(allCells);
                    feat.Dispose();
                }
                return allLines;

            }
        }

        // Cohen–Sutherland-ish segment clip to raster bounds [0,cols-1] x [0,rows-1]
        private static bool ClipSegmentToRaster(
            ref double x0, ref double y0, ref double x1, ref double y1,
            int cols, int rows, out bool clipped)
        {
            // Returns false when any coordinate is not finite or the segment misses the box.
            // Otherwise it returns true, with endpoints moved onto the box where needed and
            // clipped telling whether they moved. The segment is treated as x0 + t·dx for t in [0,
            // 1], and each boundary narrows the visible range [t0, t1].
            clipped = false;

            // quick exits
            if (!double.IsFinite(x0) || !double.IsFinite(y0) || !double.IsFinite(x1) || !double.IsFinite(y1))
                return false;

            // Use half-open upper bound to avoid assigning exactly to the last column/row later
            double xmin = 0, ymin = 0;
            // The box is [0, cols) x [0, rows) in fractional pixel units. Trimming 1e-9 keeps a
            // clipped end from flooring to index cols or rows; for example, with cols = 10 an end
            // at x = 10 - 1e-9 floors to column 9.
            double xmax = cols - 1e-9;
            double ymax = rows - 1e-9;

            double dx = x1 - x0;
            double dy = y1 - y0;

            double t0 = 0.0;
            double t1 = 1.0;

            // p and q for the four boundaries: left, right, bottom, top
            double[] p = { -dx, dx, -dy, dy };
            // q[i] is the signed distance from the start point to boundary i and is positive
            // inside. r = q/p below is the t at which the line crosses that boundary.
            double[] q = { x0 - xmin, xmax - x0, y0 - ymin, ymax - y0 };

            for (int i = 0; i < 4; i++)
            {
                if (p[i] == 0)
                {
                    // Parallel to boundary and outside → reject
                    if (q[i] < 0) return false;
                    continue;
                }

                double r = q[i] / p[i];

                if (p[i] < 0)
                {
                    // Potentially entering
                    if (r > t1) return false;     // cannot enter before t1
                    if (r > t0) t0 = r;           // raise enter time
                }
                else
                {
                    // Potentially leaving
                    if (r < t0) return false;     // cannot leave before t0
                    if (r < t1) t1 = r;           // lower leave time
                }
            }

            // Worked case with cols = 10, y fixed at 2, and x running from -5 to 5. The left
            // boundary gives t0 = 0.5, and the right boundary gives r ≈ 1.5 > 1, so only the start
            // moves, to x = 0, and clipped becomes true.
            if (t0 > 0.0 || t1 < 1.0)
            {
                clipped = true;

                // Replace endpoints with clipped ones
                double nx0 = x0 + t0 * dx;
                double ny0 = y0 + t0 * dy;
                double nx1 = x0 + t1 * dx;
                double ny1 = y0 + t1 * dy;

                x0 = nx0; y0 = ny0; x1 = nx1; y1 = ny1;
            }

            return true;
        }

        /// <summary>
        /// Writes each (row, col) path as a LineString through its cell centres, with ID set to the
        /// path's position in lines and NPTS set to the number of vertices kept. Paths with fewer
        /// than two cells, or fewer than two distinct vertices after duplicate removal, are
        /// skipped, so IDs can have gaps.
        /// </summary>
        public static void WriteRasterIndexLinesToShapefile(
     List<List<(int row, int col)>> lines,
     string outShpPath,
     string targetSRS_WKT,   // e.g. the raster's projection WKT
     double[] gt,            // GDAL-style geotransform from the raster (same as dataset.GetGeoTransform)
     bool removeConsecutiveDuplicates = true
 )
        {
            Ogr.RegisterAll();

            // Make sure folder exists
            Directory.CreateDirectory(Path.GetDirectoryName(outShpPath));

            // Create shapefile datasource
            var drv = Ogr.GetDriverByName("ESRI Shapefile")
                         ?? throw new Exception("OGR driver 'ESRI Shapefile' not available.");
            // Disposing the DataSource at the end of the using closes the shapefile after
            // SyncToDisk.
            using (DataSource ds = drv.CreateDataSource(outShpPath, null)
                                   ?? throw new Exception("Could not create shapefile: " + outShpPath))
            {
                // Spatial reference (from raster or custom WKT)
                var srs = new SpatialReference(targetSRS_WKT);
                // Traditional axis order keeps the written coordinates as (x, y), the order
                // PixelToWorld returns.
                srs.SetAxisMappingStrategy(AxisMappingStrategy.OAMS_TRADITIONAL_GIS_ORDER);
                srs.AutoIdentifyEPSG();

                var lyr = ds.CreateLayer("lines", srs,
                                         wkbGeometryType.wkbLineString, null)
                           ?? throw new Exception("Could not create layer.");

                // Add a simple integer field for line ID
                var idField = new FieldDefn("ID", FieldType.OFTInteger);
                // The second argument (1) lets OGR approximate the field definition if the driver
                // cannot store it exactly.
                lyr.CreateField(idField, 1);

                // Add a simple integer field for number of points
                var npts = new FieldDefn("NPTS", FieldType.OFTInteger);
                lyr.CreateField(npts, 1);


                var lyrDefn = lyr.GetLayerDefn();

                for (int li = 0; li < lines.Count; li++)
                {
                    var idxLine = lines[li];
                    if (idxLine == null || idxLine.Count < 2)
                        continue;

                    var geom = new Geometry(wkbGeometryType.wkbLineString);

                    int added = 0;
                    (int col, int row) prev = default;
                    bool hasPrev = false;

                    foreach (var cell in idxLine) // (row, col)
                    {
                        int row = cell.row;
                        int col = cell.col;

                        // Skips a cell identical to the previous kept one, such as the shared
                        // endpoint cells produced when consecutive segments are rasterized.
                        if (removeConsecutiveDuplicates && hasPrev &&
                            col == prev.col && row == prev.row)
                            continue;

                        // Convert index → world (pixel center)
                        var (x, y) = PixelToWorld(gt, col, row);

                        geom.AddPoint_2D(x, y);
                        added++;
                        prev = (col, row);
                        hasPrev = true;
                    }

                    // A LineString needs two vertices, so shorter results are discarded and their
                    // geometry is freed.
                    if (added < 2)
                    {
                        geom.Dispose();
                        continue;
                    }

                    // using var disposes the feature at the end of each iteration. SetGeometry
                    // copies geom, so geom is disposed separately on both the success and the
                    // failure path.
                    using var feat = new Feature(lyrDefn);
                    feat.SetField("ID", li);
                    feat.SetField("NPTS", added);
                    feat.SetGeometry(geom);

                    // CreateFeature returns an OGR error code, where 0 means success. Any other
                    // value stops the whole write.
                    if (lyr.CreateFeature(feat) != 0)
                    {
                        geom.Dispose();
                        throw new Exception($"Failed to write feature {li}.");
                    }

                    geom.Dispose();
                }

                lyr.SyncToDisk();
            }
        }

        /// <summary>
        /// Writes one LineString per subcatchment from its smoothed channelCells, in ascending id
        /// order, with length in km, slope and contributing area as attributes. It only reads
        /// subcats. channelCells and length come from calculateStreams, and ContrArea comes from
        /// WriteSubcatsShapefile, so those must run first.
        /// </summary>
        public static void WriteStreamsShapefile(
    string outShpPath,
    string targetSRS_WKT,
    double[] gt,
    bool removeConsecutiveDuplicates = true
)
        {
            Ogr.RegisterAll();

            // Ensure output directory exists
            Directory.CreateDirectory(Path.GetDirectoryName(outShpPath));

            // Delete existing file if present
            if (File.Exists(outShpPath))
                Ogr.GetDriverByName("ESRI Shapefile").DeleteDataSource(outShpPath);

            var drv = Ogr.GetDriverByName("ESRI Shapefile")
                      ?? throw new Exception("OGR driver 'ESRI Shapefile' not available.");

            using DataSource ds = drv.CreateDataSource(outShpPath, null)
                                  ?? throw new Exception("Could not create shapefile: " + outShpPath);

            var srs = new SpatialReference(targetSRS_WKT);
            srs.SetAxisMappingStrategy(AxisMappingStrategy.OAMS_TRADITIONAL_GIS_ORDER);
            srs.AutoIdentifyEPSG();

            var lyr = ds.CreateLayer("lines", srs, wkbGeometryType.wkbLineString, null)
                     ?? throw new Exception("Could not create layer.");

            // Fields mapped from Subcat
            lyr.CreateField(new FieldDefn("ID", FieldType.OFTInteger), 1);

            // Real fields are 12 wide with 5 decimals, so lengths are stored to 0.00001 km.
            var lenField = new FieldDefn("Length_km", FieldType.OFTReal);
            lenField.SetWidth(12);
            lenField.SetPrecision(5);
            lyr.CreateField(lenField, 1);

            var slopeField = new FieldDefn("Slope_m_m", FieldType.OFTReal);
            slopeField.SetWidth(12);
            slopeField.SetPrecision(5);
            lyr.CreateField(slopeField, 1);

            var areaField = new FieldDefn("ContrArea", FieldType.OFTReal);
            areaField.SetWidth(12);
            areaField.SetPrecision(5);
            lyr.CreateField(areaField, 1);

            var lyrDefn = lyr.GetLayerDefn();

            // Iterate subcats in order
            foreach (var kv in subcats.OrderBy(kv => kv.Key))
            {
                int id = kv.Key;
                var s = kv.Value;
                // Subcatchments without a traced channel of at least two points get no feature.
                // calculateStreams leaves channelCells untouched when a channel's length is zero.
                if (s == null || s.channelCells == null || s.channelCells.Count < 2)
                    continue;

                var geom = new Geometry(wkbGeometryType.wkbLineString);

                int added = 0;
                var prev = default((double row, double col));
                bool hasPrev = false;

                foreach (var cell in s.channelCells)
                {
                    double row = cell.row;
                    double col = cell.col;

                    if (removeConsecutiveDuplicates && hasPrev &&
                        col == prev.col && row == prev.row)
                        continue;

                    // channelCells come from smoothing, so positions are fractional (row, col).
                    // The double overload of PixelToWorld keeps the fraction.
                    var (x, y) = PixelToWorld(gt, col, row);
                    geom.AddPoint_2D(x, y);
                    added++;
                    prev = (row, col);
                    hasPrev = true;
                }

                if (added < 2)
                {
                    geom.Dispose();
                    continue;
                }

                using var feat = new Feature(lyrDefn);
                feat.SetField("ID", id);
                feat.SetField("Length_km", s.channelLength_m / 1000f);
                // Slope is floored at 0.0005 m/m, so flat or negative channel slopes are written
                // as that minimum.
                feat.SetField("Slope_m_m", Math.Max(s.channelSlope, 0.0005));
                feat.SetField("ContrArea", s.contribArea);
                feat.SetGeometry(geom); // geom is cloned internally

                lyr.CreateFeature(feat);
                geom.Dispose();                  // safe: SetGeometry cloned
            }

            lyr.SyncToDisk();
        }


        /// <summary>
        /// Polygonizes the subcatchment id raster into one multipolygon feature per id and fills
        /// the area and subcats attributes. It also totals upstream areas and writes a second
        /// shapefile of links between each subcatchment's interior point and its downstream
        /// neighbour's. It needs the subcats entries from calculateCatchments and the slopes and
        /// hill lengths from calculateCatchSlope. It sets area_km2 and contribArea, which
        /// WriteStreamsShapefile later writes.
        /// </summary>
        public static void WriteSubcatsShapefile(
    string subcatRasterPath,
    string outShpPath,
    string targetSRS_WKT,
    double[] gt,
    int nodataValue = 0,
    bool eightConnected = true)
        {
            Gdal.AllRegister();
            Ogr.RegisterAll();

            if (!File.Exists(subcatRasterPath))
                throw new FileNotFoundException(subcatRasterPath);

            Directory.CreateDirectory(Path.GetDirectoryName(outShpPath));

            using (var ds = Gdal.Open(subcatRasterPath, Access.GA_ReadOnly)
                            ?? throw new Exception("Failed to open raster."))
            {
                var band = ds.GetRasterBand(1);
                // Declares nodataValue (0 by default, the id of unassigned cells) as the band's
                // NoData before the mask band is requested from it.
                band.SetNoDataValue(nodataValue);

                using (var maskBand = band.GetMaskBand())
                using (var srs = new SpatialReference(targetSRS_WKT))
                {
                    srs.SetAxisMappingStrategy(AxisMappingStrategy.OAMS_TRADITIONAL_GIS_ORDER);

                    using (var outDs = (Ogr.GetDriverByName("ESRI Shapefile")
                                       ?? throw new Exception("ESRI Shapefile driver not available."))
                                       .CreateDataSource(outShpPath, null)
                                       ?? throw new Exception("Failed to create shapefile datasource."))
                    {
                        string layerName = Path.GetFileNameWithoutExtension(outShpPath);
                        // wkbUnknown lets the layer hold the multipolygons written below.
                        var outLayer = outDs.CreateLayer(layerName, srs, wkbGeometryType.wkbUnknown, null)
                                       ?? throw new Exception("Failed to create final layer.");

                        outLayer.CreateField(new FieldDefn("ID", FieldType.OFTInteger), 1);

                        var areaField = new FieldDefn("Area_km2", FieldType.OFTReal);
                        areaField.SetWidth(12);
                        areaField.SetPrecision(5);
                        outLayer.CreateField(areaField, 1);

                        // FracImp, FracUrban and FracForest are created here and written as 0.0
                        // for every feature below.
                        foreach (string f in new[] { "ContrArea", "CatSlope", "HillLen", "HillSlope", "FracImp", "FracUrban", "FracForest" })
                        {
                            var field = new FieldDefn(f, FieldType.OFTReal);
                            field.SetWidth(12);
                            field.SetPrecision(5);
                            outLayer.CreateField(field, 1);
                        }

                        outLayer.CreateField(new FieldDefn("Downstream", FieldType.OFTInteger), 1);
                        var outDefn = outLayer.GetLayerDefn();

                        // Polygonize writes into an in-memory layer first because it emits one
                        // polygon per connected patch. Patches that share an id are merged before
                        // anything reaches the shapefile.
                        using (var mem = (Ogr.GetDriverByName("MEM")
                                         ?? throw new Exception("MEM driver not available."))
                                         .CreateDataSource("mem", null)
                                        ?? throw new Exception("Failed to create MEM datasource."))
                        {
                            using var rawLayer = mem.CreateLayer("raw", srs, wkbGeometryType.wkbPolygon, null)
                                           ?? throw new Exception("Failed to create raw layer.");

                            rawLayer.CreateField(new FieldDefn("ID", FieldType.OFTInteger), 1);
                            int idFieldIndex = rawLayer.GetLayerDefn().GetFieldIndex("ID");

                            // 8CONNECTED=8 joins pixels that touch only at corners into one
                            // polygon, in line with the 8-neighbour flow grid.
                            var options = eightConnected ? new[] { "8CONNECTED=8" } : Array.Empty<string>();
                            // The ID field receives each polygon's pixel value, which is its
                            // subcatchment id. The two nulls skip progress reporting.
                            Gdal.Polygonize(band, maskBand, rawLayer, idFieldIndex, options, null, null);

                            var byId = new Dictionary<int, Geometry>();

                            rawLayer.ResetReading();
                            Feature f1;

                            while ((f1 = rawLayer.GetNextFeature()) != null)
                            {
                                using (f1)
                                {
                                    int id = f1.GetFieldAsInteger("ID");
                                    // Ids of 0 or below, or equal to nodataValue, are not
                                    // subcatchments and are skipped here and in the later passes.
                                    if (id == nodataValue || id <= 0)
                                        continue;

                                    var g = f1.GetGeometryRef();
                                    if (g == null)
                                        continue;

                                    // MakeValidOrBuffer0 consumes the clone it is given, and
                                    // ToMultiPolygonStrict returns a new geometry, so both usings
                                    // dispose objects this code owns. g, which belongs to f1, is
                                    // left untouched.
                                    using (var cloned = MakeValidOrBuffer0(g.Clone()))
                                    using (var mpPart = ToMultiPolygonStrict(cloned))
                                    {
                                        // The first patch of an id creates its bucket, and later
                                        // patches of that id are appended. An id split into three
                                        // patches therefore ends as one multipolygon of three
                                        // polygons.
                                        if (!byId.TryGetValue(id, out var bucket))
                                        {
                                            bucket = new Geometry(wkbGeometryType.wkbMultiPolygon);
                                            byId[id] = bucket;
                                        }

                                        int pc = mpPart.GetGeometryCount();
                                        for (int i = 0; i < pc; i++)
                                        {
                                            var part = mpPart.GetGeometryRef(i);
                                            if (part != null)
                                                bucket.AddGeometry(part); // clones internally
                                        }
                                    }
                                }
                            }

                            // Write merged features
                            foreach (var kv in byId)
                            {
                                int id = kv.Key;
                                var geom = kv.Value;  

                                using (var outF = new Feature(outDefn))
                                {
                                    outF.SetField("ID", id);
                                    outF.SetGeometry(geom); // SetGeometry clones
                                    // Any non-zero OGR code aborts the whole export.
                                    int rc = outLayer.CreateFeature(outF);
                                    if (rc != 0)
                                        throw new Exception($"Failed to create feature for ID={id} (OGR rc={rc}).");
                                }
                            }

                            // dispose aggregated geoms
                            foreach (var kv in byId) kv.Value.Dispose();
                            byId.Clear();

                            double simplifyTol = 0.0;

                            // Second pass over the written layer: it recomputes each feature's
                            // area from the repaired multipolygon and stores it in
                            // subcats[id].area_km2, which TotalArea sums below. Every id in the
                            // raster must exist in subcats.
                            outLayer.ResetReading();
                            Feature f2;
                            while ((f2 = outLayer.GetNextFeature()) != null)
                            {
                                using (f2)
                                {
                                    int id = f2.GetFieldAsInteger("ID");
                                    if (id == nodataValue || id <= 0)
                                        continue;

                                    var g = f2.GetGeometryRef();
                                    if (g == null)
                                        continue;

                                    // The geometry is cloned first because MakeValidOrBuffer0
                                    // disposes its input, and g still belongs to f2.
                                    var cloned = g.Clone();
                                    cloned = MakeValidOrBuffer0(cloned);

                                    if (simplifyTol > 0.0)
                                    {
                                        var simplified = cloned.SimplifyPreserveTopology(simplifyTol);
                                        cloned.Dispose();
                                        cloned = simplified;
                                    }

                                    using (var mp = ToMultiPolygonStrict(cloned))   // <-- strict MULTIPOLYGON
                                    {
                                        // cloned can be disposed once the multipolygon exists,
                                        // because ToMultiPolygonStrict always builds a separate
                                        // geometry.
                                        cloned.Dispose();

                                        // ComputeAreaM2 returns m², and dividing by 1e6 gives km².
                                        double areaKm2 = ComputeAreaM2(mp, srs) / 1e6;
                                        subcats[id].area_km2 = (float)areaKm2;
                                    }
                                }
                            }

                            //  Compute total upstream area per subcat via memoization, then assign 
                            var memoTotal = new Dictionary<int, double>(subcats.Count);
                            // memoTotal caches each finished total so shared branches are summed
                            // once. visiting holds the ids on the current recursion path, and
                            // meeting one of them again means upstream_ids form a loop, which
                            // throws.
                            var visiting = new HashSet<int>();

                            // Returns the subcatchment's own area plus the totals of all its
                            // upstream subcatchments. For example, if 1 has 2.0 km² with upstream
                            // 2 (1.5) and 3 (0.5), and 3 has upstream 4 (1.0), then TotalArea(1) =
                            // 2.0 + 1.5 + (0.5 + 1.0) = 5.0 km². The recursion depth equals the
                            // longest upstream chain.
                            double TotalArea(int id)
                            {
                                if (memoTotal.TryGetValue(id, out var known)) return known;
                                if (!visiting.Add(id))
                                    throw new InvalidOperationException($"Cycle detected in upstream graph at subcat {id}");

                                double sum = subcats[id].area_km2;
                                var ups = subcats[id].upstream_ids;
                                if (ups != null)
                                    foreach (var u in ups)
                                        if (u != nodataValue && u > 0)
                                            sum += TotalArea(u);

                                visiting.Remove(id);
                                memoTotal[id] = sum;
                                return sum;
                            }

                            // Ids run from 1 to Count because calculateCatchments numbers them
                            // consecutively. contribArea is therefore in km² and includes the
                            // subcatchment itself.
                            for (int i = 1; i <= subcats.Count; i++)  
                            {
                                if (i == nodataValue) continue;      
                                var total = TotalArea(i);
                                subcats[i].contribArea = (float)total;
                            }



                            //first we create a dictionary that has each subids centroid.
                            var idToPoint = new Dictionary<int, (double x, double y)>();
                            // Third pass: for each feature, finds a point inside it for the link
                            // file, then rewrites its geometry as a strict multipolygon and fills
                            // every attribute.
                            outLayer.ResetReading();
                            Feature f3;
                            while ((f3 = outLayer.GetNextFeature()) != null)
                            {
                                using (f3)
                                {
                                    int id = f3.GetFieldAsInteger("ID");
                                    if (id == nodataValue || id <= 0) continue;

                                    var g = f3.GetGeometryRef();
                                    if (g == null) continue;

                                    var cloned = g.Clone();
                                    cloned = MakeValidOrBuffer0(cloned);

                                    if (simplifyTol > 0.0)
                                    {
                                        var simplified = cloned.SimplifyPreserveTopology(simplifyTol);
                                        cloned.Dispose();
                                        cloned = simplified;
                                    }

                                    using (var mp = ToMultiPolygonStrict(cloned))
                                    {
                                        cloned.Dispose();

                                        // choose a point in or inside the polygon
                                        Geometry pointOnSurface = null;

                                        // The centroid of a concave or multipart shape can lie
                                        // outside it. In that case PointOnSurface supplies a point
                                        // that lies on the surface.
                                        using (var cent = mp.Centroid())
                                        {
                                            if (mp.Contains(cent))
                                            {
                                                pointOnSurface = cent.Clone();
                                            }
                                        }

                                        if (pointOnSurface == null)
                                        {
                                            using (var pos = mp.PointOnSurface())
                                            {
                                                pointOnSurface = pos.Clone();
                                            }
                                        }

                                        // store the coordinates for later use
                                        idToPoint[id] = (pointOnSurface.GetX(0), pointOnSurface.GetY(0));

                                        pointOnSurface.Dispose();

                                        double areaKm2 = ComputeAreaM2(mp, srs) / 1e6;
                                        // SetGeometry copies mp, so the using may dispose mp after
                                        // SetFeature.
                                        f3.SetGeometry(mp);

                                        f3.SetField("Area_km2", areaKm2);
                                        f3.SetField("ContrArea", subcats[id].contribArea);
                                        // Slopes are floored at 0.0005, as in the stream file.
                                        // HillLen converts calculateCatchSlope's hill length from
                                        // meters to km. Downstream values of 0 or below are
                                        // treated as "no downstream" by the link step below.
                                        f3.SetField("CatSlope", Math.Max(subcats[id].catchmentSlope, 0.0005));
                                        f3.SetField("HillLen", subcats[id].hillLength / 1000f);
                                        f3.SetField("HillSlope", Math.Max(subcats[id].hillSlope, 0.0005));
                                        f3.SetField("FracImp", 0.0);
                                        f3.SetField("FracUrban", 0.0);
                                        f3.SetField("FracForest", 0.0);
                                        f3.SetField("Downstream", subcats[id].downstream_id);

                                        // SetFeature rewrites the existing record in place and
                                        // keeps its FID.
                                        outLayer.SetFeature(f3);
                                    }
                                }
                            }

                            // flush all writes to disk
                            outLayer.SyncToDisk();
                            outDs.SyncToDisk();

                            // Create the node links
                            var lines = new List<List<(int row, int col)>>();

                            // Each link is two cells: the pixel under this subcatchment's interior
                            // point and the pixel under its downstream subcatchment's point. Pairs
                            // where either id has no stored point, for example because it had no
                            // polygon, are skipped.
                            for (int sub = 1; sub <= subcats.Count; sub++)
                            {
                                var downstream = subcats[sub].downstream_id;
                                if (downstream <= 0)
                                    continue;

                                if (idToPoint.TryGetValue(sub, out var w1) &&
                                    idToPoint.TryGetValue(downstream, out var w2))
                                {
                                    var link = new List<(int row, int col)>();

                                    (int col, int row) p1 = WorldToPixel(gt, w1.x, w1.y);
                                    (int col, int row) p2 = WorldToPixel(gt, w2.x, w2.y);

                                    link.Add((p1.row, p1.col)); // given as row/col 
                                    link.Add((p2.row, p2.col));


                                    lines.Add(link);
                                }
                            }

                            string outputDir = Path.GetDirectoryName(outShpPath);
                            // The link shapefile is written next to outShpPath under a constant
                            // name. WriteRasterIndexLinesToShapefile converts the cells back to
                            // pixel centres, so each link end snaps to the centre of the cell
                            // holding its interior point.
                            string nodalLinks = Path.Combine(outputDir, "QMydro_NodalLinks.shp");



                            WriteRasterIndexLinesToShapefile(
    lines,
    nodalLinks,
    targetSRS_WKT,
    gt,
    removeConsecutiveDuplicates: true
);

                        }   // dispose mem
                    }       // dispose outDs
                }           // dispose maskBand & srs
            }               // dispose source ds
        }

        /// <summary>
        /// Returns the area in m², and 0 for a null geometry. For a projected CRS it uses the
        /// geometry's own planar area, which is in m² when the CRS unit is the metre. Otherwise a
        /// copy is reprojected to EPSG:6933 and measured there.
        /// </summary>
        private static double ComputeAreaM2(Geometry geom, SpatialReference srs)
        {
            if (geom == null) return 0.0;

            // If the data CRS is projected in meters, just use the geometry area directly.
            if (srs != null && srs.IsProjected() == 1)
            {
                return geom.GetArea();
            }

            using (var epsg6933 = new SpatialReference(""))
            {
                epsg6933.ImportFromEPSG(6933);

                // Use the correct CoordinateTransformation class from OSGeo.OSR
                using (var ct = new CoordinateTransformation(srs, epsg6933))
                {
                    // Transforming a clone leaves the caller's geometry in its original CRS.
                    var gClone = geom.Clone();
                    gClone.Transform(ct);

                    // Area in square meters of the equal-area projection.
                    double a = gClone.GetArea();

                    gClone.Dispose();
                    return a;
                }
            }
        }


        /// <summary>
        /// Returns a repaired geometry and takes ownership of g. g is disposed when MakeValid or
        /// Buffer(0) succeeds, and g itself is returned if both throw. Callers must use only the
        /// return value afterwards.
        /// </summary>
        private static Geometry MakeValidOrBuffer0(Geometry g)
        {
            try
            {
                // GDAL >= 3.0 supports MakeValid(); fall back to Buffer(0) if threw
                var valid = g.MakeValid(Array.Empty<string>());
                g.Dispose();
                return valid;
            }
            catch
            {
                try
                {
                    // A zero-distance buffer rebuilds the polygon rings. 8 is the number of
                    // segments per quarter circle, which matters only if curved output appears.
                    var fixedGeom = g.Buffer(0.0, 8); // 8 segments per quadrant; tune if needed
                    g.Dispose();
                    return fixedGeom;
                }
                catch
                {
                    return g; // keep original rather than null
                }
            }
        }

        /// <summary>
        /// These type tests accept both the 2D and the 25D (Z) codes, because types are not
        /// flattened before testing.
        /// </summary>
        private static bool IsPoly(wkbGeometryType t) =>
            t == wkbGeometryType.wkbPolygon || t == wkbGeometryType.wkbPolygon25D;

        private static bool IsMP(wkbGeometryType t) =>
            t == wkbGeometryType.wkbMultiPolygon || t == wkbGeometryType.wkbMultiPolygon25D;

        /// <summary>
        /// wkbMultiSurface is treated as a collection, so its polygon members are gathered too.
        /// </summary>
        private static bool IsColl(wkbGeometryType t) =>
            t == wkbGeometryType.wkbGeometryCollection || t == wkbGeometryType.wkbGeometryCollection25D
            || t == wkbGeometryType.wkbMultiSurface;

        /// <summary>
        /// Always returns a wkbMultiPolygon by collecting polygon parts. The caller OWNS the returned geometry.
        /// Empty results are returned as an empty MULTIPOLYGON (rather than null) to keep downstream code robust.
        /// </summary>
        private static Geometry ToMultiPolygonStrict(Geometry g)
        {
            // The input is neither disposed nor modified, and every branch returns a geometry the
            // caller owns.
            if (g == null) throw new ArgumentNullException(nameof(g));

            var t = g.GetGeometryType();

            // Fast path: already a MultiPolygon — return an owned clone
            if (IsMP(t)) return g.Clone();

            // Single Polygon → wrap into a new MultiPolygon
            if (IsPoly(t))
            {
                var mp1 = new Geometry(wkbGeometryType.wkbMultiPolygon);
                mp1.AddGeometry(g); // wrap directly; AddGeometry clones internally
                return mp1;
            }

            // Collect polygons into a NEW MultiPolygon — do NOT reuse an existing parent
            var mp = new Geometry(wkbGeometryType.wkbMultiPolygon);

            // From a collection, only polygonal members are kept: polygons are copied, nested
            // multipolygons are flattened, and nested collections are handled recursively, while
            // lines and points are dropped. Any other top-level type, such as a LineString, yields
            // an empty multipolygon.
            if (IsColl(t))
            {
                int n = g.GetGeometryCount();
                for (int i = 0; i < n; i++)
                {
                    var sub = g.GetGeometryRef(i);
                    if (sub == null) continue;

                    var subType = sub.GetGeometryType();
                    if (IsPoly(subType))
                    {
                        mp.AddGeometry(sub); // wrap directly; AddGeometry clones internally
                    }
                    else if (IsMP(subType))
                    {
                        // Flatten any nested MULTIPOLYGON into the target
                        int pc = sub.GetGeometryCount();
                        for (int k = 0; k < pc; k++)
                        {
                            var part = sub.GetGeometryRef(k);
                            if (part != null && IsPoly(part.GetGeometryType()))
                                mp.AddGeometry(part);
                        }
                    }
                    else if (IsColl(subType))
                    {
                        // Handle nested collections
                        using (var inner = ToMultiPolygonStrict(sub))
                        {
                            // The recursive result is a temporary multipolygon this code owns. Its
                            // parts are copied in, and the using then disposes it.
                            int ic = inner.GetGeometryCount();
                            for (int k = 0; k < ic; k++)
                            {
                                var part = inner.GetGeometryRef(k);
                                if (part != null) mp.AddGeometry(part);
                            }
                        }
                    }
                }
            }

            return mp; // empty geometry is allowed if no polygons were gathered
        }


        // ---- Helpers ----
        private static (double x, double y) PixelToWorld(double[] gt, int col, int row)
        {
            // Adding 0.5 lands on the cell centre. For example, with gt = {500000, 30, 0, 4200000,
            // 0, -30}, col 2 and row 1 give x = 500000 + 2.5·30 = 500075 and y = 4200000 +
            // 1.5·(−30) = 4199955.
            double x = gt[0] + (col + 0.5) * gt[1];    // center of pixel
            double y = gt[3] + (row + 0.5) * gt[5];
            return (x, y);
        }
        /// <summary>
        /// Overload for fractional positions such as smoothed channel vertices. 0.5 is added the
        /// same way, so col 2.25 maps to 2.75 pixel widths from the origin.
        /// </summary>
        private static (double x, double y) PixelToWorld(double[] gt, double col, double row)
        {
            double x = gt[0] + (col + 0.5) * gt[1];
            double y = gt[3] + (row + 0.5) * gt[5];
            return (x, y);
        }

        /// <summary>
        /// Inverse of PixelToWorld up to flooring: any point inside a cell maps to that cell. For
        /// example, x = 500075 in the example above gives 75/30 = 2.5, which floors to column 2.
        /// There is no bounds check, so points off the grid give negative or too-large indices.
        /// </summary>
        private static (int col, int row) WorldToPixel(double[] gt, double x, double y)
        {
            double a = gt[0]; // top-left X of raster
            double b = gt[3]; // top-left Y of raster
            double dx = gt[1];
            double dy = gt[5];

            int col = (int)Math.Floor((x - a) / dx);
            int row = (int)Math.Floor((y - b) / dy);

            return (col, row);
        }


        /// <summary>
        /// Returns the cells from (x0, y0) to (x1, y1) inclusive as (row = y, col = x), where each
        /// step moves one cell horizontally or vertically and never diagonally. For example, (0,0)
        /// → (2,1) gives (0,0), (0,1), (0,2), (1,2). Equal start and end points return that single
        /// cell.
        /// </summary>
        private static List<(int row, int col)> Bresenham4Connected(int x0, int y0, int x1, int y1)
        {
            var points = new List<(int row, int col)>();

            int dx = Math.Abs(x1 - x0);
            int dy = Math.Abs(y1 - y0);
            int sx = x0 < x1 ? 1 : -1;
            int sy = y0 < y1 ? 1 : -1;
            // err tracks the offset from the ideal line in doubled units. Comparing 2·err with −dy
            // and dx decides whether x, y or both should advance.
            int err = dx - dy;

            int cx = x0;
            int cy = y0;

            // Start cell
            points.Add((cy, cx));

            while (cx != x1 || cy != y1)
            {
                int e = 2 * err;

                if (e > -dy && e < dx)
                {
                    // Diagonal step candidate — ensure 4-connected by inserting an orthogonal
                    //  Let C = (cy + sy, cx), D = (cy, cx + sx).
                    // Go to whichever lies on the major axis direction;
                    // then take the other orthogonal step.
                    if (Math.Abs(x1 - cx) >= Math.Abs(y1 - cy))
                    {
                        // X is major → choose the X step first
                        err -= dy;
                        cx += sx;
                        points.Add((cy, cx));

                        // Stops when the first half-step already reaches the end cell, so no cell
                        // beyond it is added.
                        if (cx == x1 && cy == y1) break;

                        err += dx;
                        cy += sy;
                        points.Add((cy, cx));
                    }
                    else
                    {
                        // Y is major → choose the Y step first
                        err += dx;
                        cy += sy;
                        points.Add((cy, cx));

                        if (cx == x1 && cy == y1) break;

                        err -= dy;
                        cx += sx;
                        points.Add((cy, cx));
                    }
                }
                else if (e > -dy)
                {
                    // Pure X step
                    err -= dy;
                    cx += sx;
                    points.Add((cy, cx));
                }
                else
                {
                    // Pure Y step
                    err += dx;
                    cy += sy;
                    points.Add((cy, cx));
                }
            }

            return points;
        }

        /// <param name="dem">Original DEM (float). NoData/NaN are treated as walls and not modified.</param>
        /// <param name="maxLengthCells">Max breach length in cells (SAGA default: 10).</param>
        /// <param name="maxZDec">Max allowed elevation drop along channel (0 = no limit).</param>
        /// <param name="minZDrop">Per-step mid-point decrement (0 = auto-scale; SAGA default min: 1e-05).</param>
        /// <returns>Carved breach paths as lists of (row, col) cells, each starting at its pit.</returns>
        public static List<List<(int row, int col)>> BreachDepressionsSAGA_Port(
    float[,] dem,
    int maxLengthCells = 10,
    double maxZDec = 0.0,
    double minZDrop = 0.0)
        {
            // Works on a private double copy of the DEM held in breachGrid, so dem itself is never
            // written. Carving persists in that copy, so a later pit sees cells already lowered
            // for earlier pits.
            var breachGrid = new BreachGrid
            {
                rows = dem.GetLength(0),
                cols = dem.GetLength(1)
            };

            breachGrid.z = new double[breachGrid.rows, breachGrid.cols];

            var carveLines = new List<List<(int row, int col)>>();
            // A non-positive length gives no search window, so no paths are returned.
            if (maxLengthCells <= 0) return carveLines;

            // Work on a local copy of elevations (double) so we don't edit the caller's DEM explicitly.
            // We'll still return only breach cells; the caller decides how to apply them.
            double gz_min = double.PositiveInfinity, gz_max = double.NegativeInfinity;

            for (int row = 0; row < breachGrid.rows; row++)
            {
                for (int col = 0; col < breachGrid.cols; col++)
                {
                    float v = dem[row, col];
                    if (float.IsNaN(v) || float.IsInfinity(v))
                    { breachGrid.z[row, col] = double.NaN; continue; }

                    breachGrid.z[row, col] = v;
                    if (v < gz_min) gz_min = v;
                    if (v > gz_max) gz_max = v;
                }
            }


            // eps is the minimum drop per carved step. When it is not given, it scales with the
            // DEM's elevation range: a range of 350 m falls in the ≤ 999 band and gives eps =
            // 0.001. An all-NoData DEM has infinite bounds, so the range is 0 and eps = 1e-5.
            double eps = minZDrop;
            if (eps <= 0.0)
            {
                double range = (double.IsInfinity(gz_min) || double.IsInfinity(gz_max)) ? 0.0 : Math.Abs(gz_max - gz_min);
                eps =
                    range <= 9.0 ? 1e-5 :
                    range <= 99.0 ? 1e-4 :
                    range <= 999.0 ? 1e-3 :
                    range <= 9999.0 ? 1e-2 :
                    range <= 99999.0 ? 1e-1 :
                    1.0;
            }

            bool limitZ = maxZDec > 0.0;
            // Without a drop limit, maxZ_float is infinity, so every cell's cost passes the test
            // below.
            float maxZ_float = limitZ ? (float)maxZDec : float.PositiveInfinity;

            int maxL = Math.Max(1, maxLengthCells);
            int gd = 1 + 2 * maxL;         // grid dimension (e.g., 21 for maxL=10)
            int ggSize = gd * gd;          // total cells
            // A cell is in the circular window when its offset from the pit satisfies dx² + dy² ≤
            // maxL². The corners of the square are excluded; for example, with maxL = 10 the
            // offset (8, 7) gives 113 > 100 and is outside.
            int maxR2 = maxL * maxL;       // radius^2 for circular mask


            // 8 neighbors + index map
            breachGrid.dX = new[] { 1, 1, 1, 0, -1, -1, -1, 0 };
            // dX and dY list the 8 neighbours in a ring starting at (x+1, y−1). A direction k and
            // its reverse differ by 4, so (k + 4) & 7 reverses a step.
            breachGrid.dY = new[] { -1, 0, 1, 1, 1, 0, -1, -1 };
            // Even k are diagonal moves of length √2 and odd k are orthogonal moves of length 1,
            // matching dX and dY.
            float[] link_dist = { SQRT2, 1f, SQRT2, 1f, SQRT2, 1f, SQRT2, 1f };


            var xy = new List<(int row, int col)>();
            // Pits are collected from interior rows and columns only. IsPit also counts flat
            // cells, those with no strictly lower valid neighbour, as pits.
            for (int row = 1; row < breachGrid.rows - 1; row++)
                for (int col = 1; col < breachGrid.cols - 1; col++)
                    if (IsPit(row, col, ref breachGrid))
                        xy.Add((row, col));

            if (xy.Count == 0)
                return carveLines;


            // Reusable buffers (large, allocate once)
            var gr = new bool[ggSize];  // circular region mask
            // ggno adds eps for each Manhattan step from the pit. For example, offset (3, −2) with
            // eps = 0.001 gives 0.005. A cell must lie at least this much below the pit to count
            // as an immediate target, so farther targets need a larger drop.
            var ggno = new float[ggSize];  // per-cell cost (“no-entry-cost”)
            for (int row = 0; row < gd; row++)
            {
                int dyk = row - maxL;
                int dy2 = Math.Abs(dyk);
                int rowOff = row * gd;

                for (int col = 0; col < gd; col++)
                {
                    int dxk = col - maxL;
                    int dx2 = Math.Abs(dxk);
                    int k = rowOff + col;

                    bool inCircle = (dxk * dxk + dyk * dyk) <= maxR2;
                    gr[k] = inCircle;

                    // SAGA’s link-based distance proxy: (dx + dy) * eps
                    ggno[k] = (float)((dx2 + dy2) * eps);
                }
            }

            // Local working layers
            var gg_z = new float[ggSize];   // surface height per grid cell (during carve)
            var gg_b = new float[ggSize];   // accumulated cost per grid cell
            var pre = new int[ggSize];      // predecessor link (0..7)
            var nQ_buf = new int[ggSize];   // queued seed cells

            int total = xy.Count;
            // Progress is redrawn about every 0.5% of pits. The single MinHeap below serves every
            // pit; it is cleared per pit and doubles in size if 4096 entries are exceeded.
            int stride = Math.Max(1, total / 200);

            // Reuse one heap for all seeds to avoid churn
            var open = new MinHeap(capacity: Math.Min(gr.Length, 4096));
            // Window index of the pit itself, at row maxL and column maxL; for example, 10·21 + 10
            // = 220 for maxL = 10.
            int c = maxL * gd + maxL;   // gd*R + R

            for (int ii = 0; ii < total; ii++)
            {
                if ((ii % stride) == 0) DrawProgress(ii, total, 30);

                // Each pit is re-tested below, because carving for earlier pits may have lowered a
                // neighbour and so turned this cell into a non-pit.
                int ix = xy[ii].col;
                int iy = xy[ii].row;

                // Seed eligibility and basic setup (SAGA “m_bCarving” gate)
                if (!IsPit(iy, ix, ref breachGrid)) continue;

                double zStart = breachGrid.z[iy, ix];
                if (IsND(zStart)) continue;

                float gz = (float)zStart;

                // Origin of this grid in DEM coordinates
                int x0 = ix - maxL;
                // Window slot (i, j) maps to DEM cell (x0 + i, y0 + j). Slots off the DEM, outside
                // the circle or on NoData are blocked with −1 in both layers.
                int y0 = iy - maxL;

                // Fill grid window for this seed
                int nQ = 0;
                for (int j = 0; j < gd; j++)
                {
                    int dy = y0 + j;
                    int jOff = j * gd;

                    for (int i = 0; i < gd; i++)
                    {
                        int dx = x0 + i;
                        int k = jOff + i;

                        pre[k] = -1;

                        if (!gr[k])
                        {
                            gg_z[k] = -1f;        // out of range
                            gg_b[k] = -1f;
                            continue;
                        }

                        // Bounds & nodata checks
                        if (!IsDemInside(dy, dx, ref breachGrid))
                        {
                            gg_z[k] = -1f;
                            gg_b[k] = -1f;
                            continue;
                        }

                        double zJ = breachGrid.z[dy, dx];
                        if (IsND(zJ))
                        {
                            gg_z[k] = -1f;
                            gg_b[k] = -1f;
                            continue;
                        }

                        // Slots lower than the pit by more than their distance allowance become
                        // Dijkstra sources with cost 0. Every other slot gets half its rise above
                        // the pit plus the allowance, which is at least half the allowance and
                        // never negative, or MaxValue if that exceeds maxZDec.
                        float zk = (float)zJ;

                        // Mid-point condition
                        if (zk + ggno[k] < gz)
                        {
                            // Immediate carve; block it as an “entry” target
                            gg_z[k] = 0f;
                            gg_b[k] = 0f;

                            nQ_buf[nQ++] = k;
                        }
                        else
                        {
                            // Seed getting less deep along links
                            float cost = 0.5f * (zk - gz) + ggno[k];
                            if (cost <= maxZ_float)
                            {
                                gg_z[k] = cost;
                                gg_b[k] = float.MaxValue; // not "blocked" yet; progressive target limit applies in Outlet filter
                            }
                            else
                            {
                                gg_z[k] = float.MaxValue; // “too deep”, ignore
                                gg_b[k] = float.MaxValue;
                            }
                        }
                    }
                }



                // Allow the outlet cell as a terminal candidate (mirrors m_Flow.Set_NoData on gridG[iXY])
                gg_z[c] = 0f;
                gg_b[c] = float.MaxValue; // “terminal allowed” — not used for seeding

                // With no source in reach, this pit has no lower ground to breach to.
                if (nQ == 0) continue;

                // Dijkstra from the queued seeds
                open.Clear();

                // Dijkstra starts from the neighbours of every source. Sources themselves have
                // gg_b = 0, so they are never pushed or entered. The first key is half the
                // neighbour's cost times the link length.
                for (int n = 0; n < nQ; n++)
                {
                    int k = nQ_buf[n];
                    int j = k / gd;
                    int i = k - j * gd;

                    for (int dk = 0; dk < 8; dk++)
                    {
                        int ii2 = i + breachGrid.dX[dk];
                        int jj2 = j + breachGrid.dY[dk];
                        if ((uint)ii2 >= (uint)gd || (uint)jj2 >= (uint)gd) continue;

                        int kn = jj2 * gd + ii2;
                        if (!gr[kn]) continue;
                        if (gg_b[kn] < float.MaxValue) continue; // SAGA: only consider slots not previously reached in this expansion

                        float z = gg_z[kn];
                        if (z < 0f || z >= float.MaxValue) continue;

                        // Insert neighbor from the perspective of returning one step toward the source
                        int back = (dk + 4) & 7;
                        float push = z * 0.5f * link_dist[dk];

                        open.Push(new Node(ii2, jj2, back), push);
                    }
                }

                // Main loop
                while (true)
                {
                    // Each pop yields the cheapest slot not yet settled, or stops once the heap is
                    // empty.
                    if (!open.TryPop(out var node, out float dist)) break;

                    int ix2 = node.Ix, iy2 = node.Iy;
                    int k = iy2 * gd + ix2;

                    // Stale heap entries, whose key is no better than the slot's settled cost, are
                    // skipped.
                    if (gg_b[k] <= dist) continue;

                    gg_b[k] = dist;
                    // pre stores the direction from this slot back to the slot it was reached
                    // from, so following pre from the pit leads to a source.
                    pre[k] = node.BackLink & 7;

                    // The pit is terminal: once its cheapest path is known, the search stops
                    // without expanding it.
                    if (k == c) break; // reached outlet grid cell

                    float zk = gg_z[k];
                    if (zk < 0f || zk >= float.MaxValue) continue;

                    for (int dk = 0; dk < 8; dk++)
                    {
                        int xn = ix2 + breachGrid.dX[dk];
                        int yn = iy2 + breachGrid.dY[dk];
                        if ((uint)xn >= (uint)gd || (uint)yn >= (uint)gd) continue;

                        int kn = yn * gd + xn;
                        if (!gr[kn]) continue;

                        float zn = gg_z[kn];
                        if (zn < 0f || zn >= float.MaxValue) continue;

                        // The link cost is the mean of the two slots' costs times the link length
                        // (1 or √2), a trapezoid rule over the cost surface.
                        float ng = dist + 0.5f * (zk + zn) * link_dist[dk];
                        if (ng >= gg_b[kn]) continue;

                        int back = (dk + 4) & 7;
                        open.Push(new Node(xn, yn, back), ng);
                    }
                }

                // Evaluate outlet reachability and filters
                if (pre[c] < 0) continue;

                // Pits whose pre[c] is still −1 were never reached and have already been skipped.
                bool ok = true;
                // With a drop limit set, this walks the pit's predecessor chain and rejects the
                // pit if any step lands on a slot marked with MaxValue.
                if (limitZ)
                {
                    int i = maxL, j = maxL;
                    while (true)
                    {
                        int kk = j * gd + i;
                        int p = pre[kk];
                        if (p < 0) break;

                        i += breachGrid.dX[p];
                        j += breachGrid.dY[p];
                        if ((uint)i >= (uint)gd || (uint)j >= (uint)gd) break;

                        if (gg_z[j * gd + i] >= float.MaxValue)
                        { ok = false; break; }
                    }
                }
                if (!ok) continue;


                // Carving follows pre from the pit to the source and records the DEM cells in
                // order, with the pit as the first cell of the line.
                var carveLine = new List<(int row, int col)>();
                int gi = maxL, gj = maxL;
                int cx = ix;                          // DEM-space column of the seed
                int cy = iy;                          // DEM-space row of the seed
                double zPrev = zStart;              // current z along the path (doubles)

                carveLine.Add((cy, cx));

                double maxDrop = 0.0;

                while (true)
                {
                    int kk = gj * gd + gi;
                    int p = pre[kk];
                    if (p < 0) break;

                    cx += breachGrid.dX[p];
                    cy += breachGrid.dY[p];
                    gi += breachGrid.dX[p];
                    gj += breachGrid.dY[p];

                    if ((uint)gi >= (uint)gd || (uint)gj >= (uint)gd) break;

                    if (!IsDemInside(cy, cx, ref breachGrid)) break;

                    double zCell = breachGrid.z[cy, cx];
                    if (IsND(zCell)) break;

                    // Each cell must sit at least eps below the previous one, and higher cells are
                    // lowered to that level in the working copy. For example, with the pit at
                    // 100.0 and eps = 0.001, a next cell at 100.8 becomes 99.999, a drop of 0.801.
                    double zTargetMax = zPrev - eps;

                    if (zCell >= zTargetMax)
                    {
                        breachGrid.z[cy, cx] = zTargetMax;

                        double drop = zCell - zTargetMax;
                        if (drop > maxDrop) maxDrop = drop;
                    }
                    else
                    {
                        // A cell already more than 0.5 below the target ends this path and resets
                        // maxDrop to 0, so the path is not reported. Cells lowered before it stay
                        // lowered in the working copy.
                        if ((zTargetMax - zCell) > 0.5)
                        {
                            maxDrop = 0.0;
                            break;
                        }
                    }

                    zPrev = breachGrid.z[cy, cx];
                    carveLine.Add((cy, cx));
                }

                // Only paths that lowered some cell by at least 0.5 are returned.
                if (maxDrop >= 0.5)
                    carveLines.Add(carveLine);
            }

            DrawProgress(total, total, 30);
            return carveLines;
        }

        /// <summary>
        /// D8 code of each position in a 3×3 block around its centre, which is 0. direction[r, c] =
        /// k means (r, c) sits at position k around the cell it drains into. For example, a cell
        /// one row above and one column right of its receiver carries code 3.
        /// </summary>
        private static sbyte[,] d8 = new sbyte[,]
        {
            { 1, 2, 3 },
            { 4, 0, 5 },
            { 6, 7, 8 }
        };

        /// <summary>
        /// Priority-flood routing: starting from low edge cells, cells leave the queue in order of
        /// rising elevation, and each newly claimed cell drains into the cell that claimed it.
        /// Cells on carve lines are queued at −∞, so flow is drawn along breach paths first.
        /// Accumulation, in cells with each cell counted once, is pushed downstream as soon as a
        /// cell has no unfinished upstream neighbours. nsX is the row count and nsY the column
        /// count.
        /// </summary>
        public static (sbyte[,] direction, long[,] accumulationArray) D8DirectionsAndAccumulation(
    float[,] z,
    List<List<(int row, int col)>> carveLines)
        {
            // Local helpers 
            bool IsND(int r, int c) => IsNoData(z[r, c]);

            int nsX = z.GetLength(0);
            int nsY = z.GetLength(1);

            //  Pass 1: count valid cells 
            int totalnc = 0;
            // totalnc, the number of valid cells, is used only for the progress bar.
            for (int i = 0; i < nsX; i++)
                for (int j = 0; j < nsY; j++)
                    if (!IsND(i, j)) totalnc++;

            // Pass 2: find border basins ( This is for topography) This will help us letr define our basins. 
            var orderedBasinCells = new List<(int sx, int sy)>();
            // Seeds are cells touching the grid edge or NoData that are no higher than any valid
            // neighbour. Each seed gets its own basin id and keeps direction 0. A cell surrounded
            // only by NoData has minOtherElev = +∞ and always becomes a seed.
            for (int x = 0; x < nsX; x++)
            {
                for (int y = 0; y < nsY; y++)
                {
                    if (IsND(x, y)) continue;

                    float minOtherElev = float.PositiveInfinity;
                    bool isEdge = false;

                    // 8-neighbors 
                    for (int dx = -1; dx <= 1; dx++)
                    {
                        int nx = x + dx;
                        if (nx < 0 || nx >= nsX)
                        {
                            isEdge = true;
                            continue;
                        }

                        for (int dy = -1; dy <= 1; dy++)
                        {
                            if (dx == 0 && dy == 0) continue;

                            int ny = y + dy;
                            if (ny < 0 || ny >= nsY)
                            {
                                isEdge = true;
                                continue;
                            }

                            if (IsND(nx, ny))
                            {
                                isEdge = true;
                                continue;
                            }

                            float zv = z[nx, ny];
                            if (zv < minOtherElev) minOtherElev = zv;
                        }
                    }

                    if (isEdge && z[x, y] <= minOtherElev)
                    {
                        orderedBasinCells.Add((x, y));
                    }
                }
            }

            // Support for the carved lines after calling breach Depressions, makes us able to extent our stream network.
            int[,] LakeID = new int[nsX, nsY];
            // Marks every cell on a breach path; any non-zero LakeID later gives that cell the
            // priority −∞. Cells off the grid are ignored.
            foreach (var line in carveLines)
            {
                int lakeId = 0;
                foreach (var cell in line)
                {
                    lakeId++;
                    int r = cell.row;
                    int cidx = cell.col;
                    if ((uint)r < (uint)nsX && (uint)cidx < (uint)nsY)
                        LakeID[r, cidx] = lakeId; // 1..N in path order
                }
            }

            // Priority queue keyed by (elev asc, rank asc) 
            var open = new PriorityQueue<(int sx, int sy), (float, long)>();

            // basinID doubles as the visited mark, where 0 means not yet claimed. Each cell is
            // claimed once, so each cell gets exactly one receiver.
            int[,] basinID = new int[nsX, nsY];
            int nextBasin = 1;
            int nc = 0;

            // Seed the queue with the border basins
            foreach (var (sx, sy) in orderedBasinCells)
            {
                basinID[sx, sy] = nextBasin;
                // Seeds enter with rank 0. Keys compare elevation first and then rank, so among
                // equal elevations the cells closer to a seed come out first.
                open.Enqueue((sx, sy), (z[sx, sy], 0L));
                nc++;
                nextBasin++;
            }

            // Output grids 
            sbyte[,] direction = new sbyte[nsX, nsY];
            // inflowCount[c] is the number of neighbours that drain into c, set when c is
            // dequeued. inflowsDone counts the inflows whose accumulation has already arrived.
            // sbyte suffices because a cell has at most 8 neighbours.
            sbyte[,] inflowCount = new sbyte[nsX, nsY];  
            var inflowsDone = new sbyte[nsX, nsY];
            long[,] accumulationArray = new long[nsX, nsY];

            // reusable neighbor buffer to avoid allocs in loop capacity 8.
            var neighborsThisItem = new List<(int sx, int sy, float e)>(8);

            var rnd = new Random(FlowRoutingSeed);


            int iterations = 0;
            int lastDrawnPct = -1;

            while (open.Count > 0)
            {
                neighborsThisItem.Clear();
                sbyte inflows = 0;

                open.TryDequeue(out var item, out var priority);
                var (x, y) = item;
                iterations++;

                if (iterations % 10000 == 0)
                {
                    // Progress is based on claimed cells and is redrawn only when the whole-number
                    // percentage changes.
                    int pct = (int)(nc * 100L / totalnc);
                    if (pct != lastDrawnPct)
                    {
                        DrawProgress(nc, totalnc);
                        lastDrawnPct = pct;
                    }
                }

                int xOffset = x - 1;
                int yOffset = y - 1;
                int xb = basinID[x, y];

                // Scan all 8 neighbors: if not visited, set their basin and enqueue them.
                for (int kr = x - 1; kr <= x + 1; kr++)
                {
                    if (kr < 0 || kr > nsX - 1) continue;

                    for (int jc = y - 1; jc <= y + 1; jc++)
                    {
                        if (jc < 0 || jc > nsY - 1) continue;

                        if (basinID[kr, jc] == 0)
                        {
                            float elev = z[kr, jc];
                            if (IsNoData(elev))
                            {
                                continue;
                            }
                            // The cell is claimed now and never again, which fixes its receiver as
                            // (x, y) even when it lies lower. This is how pits drain without being
                            // filled. The neighbour's code is its position around (x, y); for
                            // example, (x − 1, y + 1) gets d8[0, 2] = 3.
                            basinID[kr, jc] = xb;
                            nc++;

                            // (row,col) -> sbyte code
                            direction[kr, jc] = d8[kr - xOffset, jc - yOffset];

                            // (sx,sy) -> (row,col) = (kr,jc)
                            // track if the neighbor is from a carved line(lake).
                            if (LakeID[kr, jc] != 0)
                            {
                                // Carve-line cells jump the queue with −∞, so the flood runs along
                                // breach paths before spreading elsewhere.
                                neighborsThisItem.Add((kr, jc, float.NegativeInfinity));
                            }
                            else
                            {
                                // Other cells are queued at their elevation rounded to 3 decimals,
                                // so near-equal heights tie and the rank (parent rank + 1) breaks
                                // the tie. −∞ stays −∞ under rounding.
                                neighborsThisItem.Add((kr, jc, elev));
                            }

                            // inflows ends as the number of neighbours just routed into (x, y).
                            inflows++; // remember if we found deeper basins.
                        }
                    }
                }

                // Randomly shuffle ties order so they don't favor us( or the script) making a linear river.

                // Shuffle (Fisher–Yates) for ties
                Shuffle(neighborsThisItem, rnd);


                // Fill the queue in the shuffled order, quantizing elevation slightly
                foreach (var (bx, by, e) in neighborsThisItem)
                {
                    // quantize to 3 decimal places (same as SAGA)
                    // (sx,sy) -> (row,col) = (bx,by), where bx is the SAGA x idx and by is the SAGA y idx.

                    open.Enqueue((bx, by), ((float)Math.Round(e, 3), priority.Item2 + 1L));
                }



                // Keep track of the number of basins ( Key part of this function) 
                inflowCount[x, y] = inflows;

                // If not a border cell, compute accumulation from a DEM cell:
                // start by counting self, then walk to the chosen drainage neighbor,
                // decrement the neighbor’s “incoming link” counter, and continue until no neighbors remain.
                if (inflows == 0)
                {
                    // A cell with no inflows is a headwater, so its accumulation is complete now.
                    // The walk adds 1 for the cell, passes its total to its receiver, and
                    // continues at the receiver only once all of the receiver's inflows have
                    // arrived. For example, a receiver with inflowCount 2 is continued by
                    // whichever of its two children finishes second.
                    var start = (row: x, col: y);

                    do
                    {
                        (int row, int col) = start;
                        // start is reset each round. The walk ends when no receiver became ready,
                        // which includes reaching a seed, whose direction 0 matches no neighbour
                        // code.
                        start = (-1, -1);

                        // Self contribution
                        accumulationArray[row, col]++;

                        // Send to the neighbor that the D8 code points to: scan neighbors only
                        for (int kr = row - 1; kr <= row + 1; kr++)
                        {
                            if (kr < 0 || kr > nsX - 1) continue;

                            for (int jc = col - 1; jc <= col + 1; jc++)
                            {
                                if (kr == row && jc == col) continue;              // self
                                if (jc < 0 || jc > nsY - 1) continue;

                                if (IsND(kr, jc)) continue;

                                // (kr,jc) receives flow from (row,col) iff (row,col)'s D8 code points back to it
                                if (d8[row - kr + 1, col - jc + 1] == direction[row, col])
                                {
                                    // Accumulate + mark one fewer pending “in-link” for the neighbor
                                    accumulationArray[kr, jc] += accumulationArray[row, col];
                                    // The receiver was dequeued before this cell, so its
                                    // inflowCount is already final when compared here.
                                    inflowsDone[kr, jc]++;

                                    // If all in-links resolved, that neighbor is next to process
                                    if (inflowCount[kr, jc] == inflowsDone[kr, jc])
                                        start = (kr, jc);
                                }
                            }
                        }

                    } while (start.row >= 0); // continue until no unresolved neighbor 
                }
            }

            // force a final 100% draw
            DrawProgress(totalnc, totalnc);
            // direction is 0 at seeds and at valid cells the flood never reached. A seed's
            // accumulation is the number of cells draining to it.
            return (direction, accumulationArray);
        }



        /// <summary>
        /// Grows subcatchments upstream from outlet lines. Each line seeds one subcatchment from
        /// all its cells with enough accumulation, and the first cell with the highest accumulation
        /// becomes its principal outlet. A flood that takes the highest cell first then claims
        /// every cell draining into a claimed cell, and a large tributary can start a new
        /// subcatchment that drains into the current one. Ids are 1, 2, … in creation order, and
        /// principalOutlets[i − 1] is the outlet of subcatchment i. targetCellSize is in cells, and
        /// 0 or below disables splitting.
        /// </summary>
        public static (int[,] catchments, List<(int row, int col)> principalOutlets)
     calculateCatchments(
    float[,] z,
    sbyte[,] drainageDirection,
    long[,] accumulation,
    List<List<(int row, int col)>> outletLines,
    long targetCellSize)
        {
            int rows = drainageDirection.GetLength(0);
            int cols = drainageDirection.GetLength(1);

            // catchments holds the owning id of every cell, while claimed marks only outlet cells.
            // When the flood meets another subcatchment's outlet, it therefore records the
            // upstream/downstream link.
            var catchments = new int[rows, cols];     // 0 = unassigned
            var claimed = new int[rows, cols];     // 0 = not yet claimed
            var principalOutlets = new List<(int row, int col)>();

            // Keys are −z, so the highest queued cell is dequeued first.
            var pq = new PriorityQueue<(int row, int col), float>();

            int nextId = 1;

            //  pick one max-accumulation cell per outlet line ,  we allow multiple independant first cells.
            foreach (var line in outletLines)           // each line is List<(row,col)>
            {
                if (line == null || line.Count == 0) continue;

                int validCount = 0;
                long bestAcc = long.MinValue;

                // Seed candidates along this line
                foreach (var (rr, cc) in line)
                {
                    // bounds
                    if ((uint)rr >= (uint)rows || (uint)cc >= (uint)cols) continue;
                    if (IsNoData(z[rr, cc])) continue;

                    // if accumulation is too small, do not treat it as an outlet
                    if (accumulation[rr, cc] < MinOutletAccumulationCells) continue;
                    if (catchments[rr, cc] == nextId) continue;   // a cell the line crosses twice is seeded once

                    validCount++;
                    if (accumulation[rr, cc] > bestAcc) bestAcc = accumulation[rr, cc];

                    catchments[rr, cc] = nextId;
                    pq.Enqueue((rr, cc), -z[rr, cc]); // process highest first
                }

                // A line with no qualifying cell creates no subcatchment and does not advance
                // nextId, which keeps ids and principal outlets aligned.
                if (bestAcc == long.MinValue)
                {
                    Console.WriteLine("Warning: No valid outlet found along an outlet line.");
                    continue;
                }

                // Record one principal outlet (tie-safe): the first cell with the max accumulation,
                // as calculateStreams pairs outlet i with subcat i
                foreach (var (rr, cc) in line)
                {
                    if ((uint)rr >= (uint)rows || (uint)cc >= (uint)cols) continue;
                    if (IsNoData(z[rr, cc])) continue;

                    // The first cell in line order with the best accumulation becomes the
                    // principal outlet. For example, accumulations 60, 400, 400 along a line pick
                    // the second cell.
                    if (accumulation[rr, cc] == bestAcc)
                    {
                        claimed[rr, cc] = nextId;
                        principalOutlets.Add((rr, cc));

                        if (validCount == 0)
                            pq.Enqueue((rr, cc), -z[rr, cc]); // enqueue maxima once
                        break;
                    }
                }

                // Make a dictionary entry (T dict) for the first catchment if no secondary catchment was ever created!
                subcats[nextId] = new Subcat { id = nextId, numCells = 0 };

                nextId++;
            }


            //  flood upstream following the D8 mapping 
            while (pq.Count > 0)
            {
                // Each dequeued cell adds one to its subcatchment's numCells, and numCells at that
                // moment drives the split test.
                var (r, c) = pq.Dequeue();
                int id = catchments[r, c];
                var accThis = accumulation[r, c];

                // Count this cell exactly once (when it is assigned)
                subcats[id].numCells++;

                for (int rr = r - 1; rr <= r + 1; rr++)
                {
                    if ((uint)rr >= (uint)rows) continue;
                    for (int cc = c - 1; cc <= c + 1; cc++)
                    {
                        if ((uint)cc >= (uint)cols) continue;
                        if (IsNoData(z[rr, cc])) continue;

                        // If neighbor flows INTO the current cell
                        if (drainageDirection[rr, cc] == d8[rr - r + 1, cc - c + 1])
                        {
                            // The neighbour is the outlet of another subcatchment, which is
                            // recorded as draining into id.
                            if (id != claimed[rr, cc] && claimed[rr, cc] != 0)
                            {
                                subcats[claimed[rr, cc]].downstream_id = id;
                                subcats[id].upstream_ids.Add(claimed[rr, cc]);
                            }

                            // Only unowned cells are taken, so the first subcatchment to reach a
                            // cell keeps it.
                            if (catchments[rr, cc] == 0)
                            {
                                catchments[rr, cc] = id;
                                pq.Enqueue((rr, cc), -z[rr, cc]);

                                // If crossing the size threshold, split into a new subcatchment
                                if (targetCellSize > 0
                                    && accumulation[rr, cc] > targetCellSize * 0.75)
                                {
                                    // && binds tighter than ||. The split happens when either the
                                    // current subcatchment already has over 2% of the target in
                                    // cells and the accumulation step into this neighbour exceeds
                                    // 75% of the target, or the current subcatchment exceeds twice
                                    // the target. For example, with target 1000, a neighbour with
                                    // 800 cells, a current cell with 1600 and a current
                                    // subcatchment of 30 cells (over 20): 1600 − 800 = 800 > 750,
                                    // so the neighbour opens a new subcatchment.
                                    if (subcats[id].numCells > 0.02 * targetCellSize
                                        && (accThis - accumulation[rr, cc]) > (targetCellSize * 0.75)
                                        || subcats[id].numCells > 2 * targetCellSize)
                                    {
                                        // The neighbour is already queued, and it is dequeued
                                        // under the new id. The flood therefore continues upstream
                                        // for the new subcatchment, with this cell as its outlet.
                                        catchments[rr, cc] = nextId;
                                        claimed[rr, cc] = nextId;
                                        principalOutlets.Add((rr, cc));

                                        subcats[nextId] = new Subcat
                                        {
                                            id = nextId,
                                            numCells = 0,
                                            downstream_id = id
                                        };
                                        subcats[id].upstream_ids.Add(nextId);

                                        nextId++;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return (catchments, principalOutlets);
        }

        /// <summary>
        /// Traces each subcatchment's main channel upstream from its principal outlet, always
        /// stepping to the inflowing neighbour with the largest accumulation, and stores slope,
        /// smoothed cells and length in subcats[i]. Returns a grid holding i on each traced
        /// channel's cells and 0 elsewhere. Subcatchment i must pair with principalOutlets[i − 1],
        /// as calculateCatchments produces them.
        /// </summary>
        public static int[,] calculateStreams(
    float[,] z,
    sbyte[,] drainageDirection,
    long[,] accumulation,
    int[,] catchments,
    float cell_m,
    List<(int row, int col)> principalOutlets)
        {
            int nsX = drainageDirection.GetLength(0);
            int nsY = drainageDirection.GetLength(1);
            var streamsMap = new int[nsX, nsY];


            for (int i = 1; i <= principalOutlets.Count; i++)
            {
                // The outlet's accumulation sets the threshold for upstream steps, which go only
                // into cells holding more than a third of it, for example more than 299.97 cells
                // for an outlet of 900. When subcatchment i has upstream subcatchments, any
                // inflowing cell qualifies.
                int targetAcc = (int)accumulation[principalOutlets[i - 1].row, principalOutlets[i - 1].col];

                float channelLength_m = 0;
                float channelSlope_w = 0;
                float minElev = z[principalOutlets[i - 1].row, principalOutlets[i - 1].col];

                var streamX = new List<(int row, int col)>
                {
                    (principalOutlets[i - 1].row, principalOutlets[i - 1].col)
                };

                int currentX, currentY;
                int nextSubID = 0;
                currentX = principalOutlets[i - 1].row;
                currentY = principalOutlets[i - 1].col;
                // The do-while also adds the first cell outside subcatchment i, so the channel
                // reaches one cell into the next subcatchment upstream. The trace also stops when
                // no neighbour qualifies.
                do
                {
                    // Find the max accumulation neighbor that flows INTO (currentX, currentY)
                    long maxAcc = long.MinValue;
                    int nextX = -1, nextY = -1;

                    for (int xk = currentX - 1; xk <= currentX + 1; xk++)
                    {
                        if (xk < 0 || xk >= nsX) continue;

                        for (int yk = currentY - 1; yk <= currentY + 1; yk++)
                        {
                            if (yk < 0 || yk >= nsY) continue;
                            if (IsNoData(z[xk, yk])) continue;

                            // If neighbor flows into current cell and has higher accumulation
                            if (drainageDirection[xk, yk] == d8[xk - currentX + 1, yk - currentY + 1] &&
                                accumulation[xk, yk] > maxAcc)
                            {
                                // We only trace a stream if the upstream cell 
                                // has reached a certain fraction of the target accumulation,
                                // or if the subbasin has "reconnected" upstream (UpstreamOf>0).
                                if (accumulation[xk, yk] > 0.3333 * targetAcc ||
                                    subcats[i].upstream_ids.Count != 0)
                                {
                                    maxAcc = accumulation[xk, yk];
                                    nextX = xk;
                                    nextY = yk;
                                }
                            }
                        }
                    }

                    // If no valid upstream cell, stop
                    if (nextX == -1)
                        break;

                    // Add the new cell to our stream path
                    streamX.Add((nextX, nextY));
                    nextSubID = catchments[nextX, nextY];

                    // Compute horizontal (planar) length between
                    // current cell → next cell. 
                    float diag_m = (float)(Sqrt((nextX - currentX) * (nextX - currentX)
                                       + (nextY - currentY) * (nextY - currentY)) * cell_m);

                    // Midpoint elevation along this link
                    float midpoint_z = (z[currentX, currentY] + z[nextX, nextY]) * 0.5f;

                    // Track the lowest elevation along the channel
                    minElev = Min(minElev, midpoint_z);

                    // Accumulate the "elevation length"
                    channelSlope_w += diag_m * midpoint_z;
                    // The length and elevation × length sums give a length-weighted mean link
                    // elevation, and the slope is then (mean − min) / (length / 2). For example,
                    // an outlet at 99 with next cells at 101 and 103 and 10 m links gives
                    // midpoints 100 and 102, mean 101 and min 99 (the outlet), so the slope is
                    // (101 − 99) / 10 = 0.2.
                    channelLength_m += diag_m;

                    currentX = nextX;
                    currentY = nextY;

                } while (nextSubID == i);

                // If the entire segment ended up length = 0 
                if (channelLength_m == 0)
                {
                    // A zero length means no upstream step was taken, so streamsMap and
                    // channelCells stay untouched for this subcatchment.
                    subcats[i].channelLength_m = 0;
                    subcats[i].channelSlope = 0;
                }
                else
                {
                    // sort of weighted-average slope from “elevation length / length” minus the outlet, etc.
                    subcats[i].channelSlope = (channelSlope_w / channelLength_m - minElev) / (channelLength_m / 2.0f);

                    // We have a multi-cell stream line
                    //  mark the rasterMap and build the array
                    var xy = new List<(double row, double col)>(streamX.Count);
                    foreach (var (rr, cc) in streamX)
                    {
                        // A cell on two traced channels ends up with the higher id, because
                        // subcatchments are processed in ascending order.
                        streamsMap[rr, cc] = i;
                        xy.Add((rr, cc));
                    }

                    // Smoothing works on fractional (row, col) points, and the raw cells remain
                    // only in streamsMap.
                    var smoothed = PolylineSmoothing.Smooth(
                        xy,
                        neighbors: 2,    // adjust window size
                        sigma: 0.5,  // match SAGA’s exp(-i²/SG)
                        half: 180.0, // stop weakening after 180 pts out (SAGA policy)
                        thrAngle: -1 // disable shortcut removal like SAGA
                    );

                    // The smoothed line's length, in cell units times cell_m, replaces the raw D8
                    // length summed above. The slope still comes from the raw path.
                    var distance = PolylineSmoothing.Length(smoothed);

                    // Convert to meters using cell size
                    double channelLength_m_smoothed = distance * cell_m;

                    subcats[i].channelCells = smoothed;
                    subcats[i].channelLength_m = (float)channelLength_m_smoothed;
                }

            }

            return streamsMap;
        }

        // Returns physical distance between D8 neighbors
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static float StepDist(int di, int dc, float cell_m)
            => (di == 0 || dc == 0) ? cell_m : (cell_m * SQRT2);    // orthogonal=1, diagonal=√2

        /// <summary>
        /// Computes distance-weighted catchment slopes and hillslope stats for each catchment.
        /// </summary>
        public static void calculateCatchSlope(
    float[,] z,
    int[,] catchments,
    long[,] accumulation,
    sbyte[,] drainageDirection,
    int[,] streamsMap,
    float cell_m)
        {
            // For every headwater cell (accumulation ≤ 1), walks the D8 path down until it leaves
            // that cell's subcatchment. It records the length and slope of the whole path and of
            // its hillslope part up to the first stream cell. Per subcatchment, these values are
            // then averaged weighted by path length. Needs streamsMap from calculateStreams and
            // subcats ids 1..N.
            int rows = z.GetLength(0);
            int cols = z.GetLength(1);
            int numCatchments = subcats.Count;

            // Store slope/length data per catchment 
            // We keep synchronized lists: length i corresponds to slope i, so duplicates are intentional.
            var catchmentLengths = new List<List<float>>(numCatchments);
            var catchmentSlopes = new List<List<float>>(numCatchments);

            var hillLengths = new List<List<float>>(numCatchments);
            var hillSlopes = new List<List<float>>(numCatchments);

            // Pre-create list slots so we can index by (catchmentId-1) safely
            for (int i = 0; i < numCatchments; i++)
            {
                catchmentLengths.Add(new List<float>());
                catchmentSlopes.Add(new List<float>());
                hillLengths.Add(new List<float>());
                hillSlopes.Add(new List<float>());
            }

            //we have threads writing to shared Lists, this prevents race conditions!
            object[] locks = new object[numCatchments];
            // One lock per catchment, so merges into different catchments do not block each other.
            for (int i = 0; i < numCatchments; i++) locks[i] = new object();

            // --- Progress 
            int rowsDone = 0;
            // Progress is redrawn about every 0.5% of rows. Rows finish out of order across
            // threads, so the counter is an Interlocked total rather than the row index.
            int progressEvery = Math.Max(1, rows / 200);

            // Thread-local accumulation to avoid coarse lock on every contribution
            Parallel.For(
                0, rows,
                localInit: () => new ThreadLocalBuckets(),
                body: (i, state, local) =>
                {

                    int done = Interlocked.Increment(ref rowsDone);
                    if (done % progressEvery == 0) DrawProgress(done, rows, 30);

                    for (int j = 0; j < cols; j++)
                    {
                        int catchId = catchments[i, j];
                        if (catchId == 0) continue;

                        // SAGA’s structure:
                        // - isSink= accumulation<=1 → start from true topographic sinks
                        // - hasStream flag controls whether upstream is “hillslope” or “channel”
                        if (accumulation[i, j] > 1) continue;  // only true sinks 

                        // Running sums for the whole path and for its hillslope part. Both minima
                        // start at the start cell's own elevation.
                        float totalDist = 0.0f;
                        float totalDistWeightedElev = 0.0f;
                        float minCatchmentElev = z[i, j];

                        float hillDist = 0.0f;
                        float hillDistWeightedElev = 0.0f;
                        float minHillElev = z[i, j];
                        bool accumulateHillslope = true;

                        // The walk starts here, and each step moves to (x − dr, y − dc) from
                        // D8_OFFSETS, which is the receiver.
                        int x = i, y = j;

                        // Walk downstream until we exit the catchment or reach a boundary/stream
                        while (true)
                        {
                            // SAGA stops if current cell isn’t part of this catchment
                            if (catchments[x, y] != catchId) break;

                            int code = drainageDirection[x, y];
                            // Code 0 marks seeds and cells the flood never routed. These have no
                            // receiver, so the path ends there.
                            if (code == 0 || code == -1) break;

                            // Lookup neighbor via offsets; code in 1..8
                            var (di, dc) = D8_OFFSETS[code];
                            int xDown = x - di;  // neighbor index toward lower elev
                            int yDown = y - dc;

                            if ((uint)xDown >= (uint)rows || (uint)yDown >= (uint)cols) break;

                            // Physical link distance: 1 or √2 * cell_m along the D8-implied neighbor
                            float distStep = StepDist(di, dc, cell_m);

                            // Link average elevation = (z[x,y] + z[xDown,yDown]) / 2
                            float linkAvgElev = (z[x, y] + z[xDown, yDown]) * 0.5f;

                            // Track min elevation along this catchment path
                            minCatchmentElev = MathF.Min(minCatchmentElev, linkAvgElev);

                            // longer weighting
                            totalDistWeightedElev += distStep * linkAvgElev;
                            // Each link contributes the mean of its two end elevations, weighted
                            // by its length (cell_m or √2·cell_m), so long diagonal links count
                            // more.
                            totalDist += distStep;

                            // Hillslope portion: everything upstream until we hit the first stream cell
                            if (accumulateHillslope)
                            {
                                // The hillslope part includes the step into the first stream cell
                                // and then stops, while the whole-path sums continue to the
                                // subcatchment boundary.
                                hillDist += distStep;
                                hillDistWeightedElev += distStep * linkAvgElev;
                                minHillElev = MathF.Min(minHillElev, linkAvgElev);

                                // If the neighbor (downstream cell) is a stream, we stop hillslope accumulation
                                if (streamsMap[xDown, yDown] != 0)
                                    accumulateHillslope = false;
                            }

                            // Move downstream
                            x = xDown;
                            y = yDown;
                        }

                        // Convert accumulation to averages (weights = distance)
                        if (totalDist > 0.0f && hillDist > 0.0f)
                        {
                            // Slope = (length-weighted mean elevation − lowest elevation) ÷ (half
                            // the path length). For example, two 10 m links with mean elevations
                            // 52 and 50, starting from a cell at 53, give a mean of 51 and a
                            // minimum of 50, so the slope is (51 − 50) × 2/20 = 0.1. Start cells
                            // that take no step have zero length and add nothing.
                            float invCatchDist = 1.0f / totalDist;
                            float invHillDist = 1.0f / hillDist;

                            float catchSlope = (totalDistWeightedElev * invCatchDist - minCatchmentElev) * (2.0f * invCatchDist);
                            float hillSlope = (hillDistWeightedElev * invHillDist - minHillElev) * (2.0f * invHillDist);

                            // stash into thread-local buckets (no global lock yet)
                            int idxCatch = catchId - 1;
                            // Ids map to slots id − 1, and an id outside 1..numCatchments is
                            // dropped.
                            if ((uint)idxCatch < (uint)numCatchments)
                                local.Add(idxCatch, totalDist, catchSlope, hillDist, hillSlope);
                        }
                    }

                    // Returning local passes the same thread-local buckets on to the next row this
                    // thread runs.
                    return local;
                },
                localFinally: (ThreadLocalBuckets local) =>
                {
                    // Coarse-merge under lock: once per thread per touched catchment
                    foreach (var idx in local.Touched)
                    {
                        // Runs once per worker after its rows. The four lists are appended
                        // together, so index n in each list still refers to the same path.
                        var srcLen = local.CatchLen[idx];
                        if (srcLen == null || srcLen.Count == 0) continue;

                        lock (locks[idx])
                        {
                            catchmentLengths[idx].AddRange(srcLen);
                            catchmentSlopes[idx].AddRange(local.CatchSlp[idx]);
                            hillLengths[idx].AddRange(local.HillLen[idx]);
                            hillSlopes[idx].AddRange(local.HillSlp[idx]);
                        }
                    }
                });

            DrawProgress(rows, rows, 30);

            // --- Compute final weighted averages per catchment ---
            for (int catchId = 1; catchId <= numCatchments; catchId++)
            {
                // catchmentSlope and hillSlope are path-length-weighted means of the per-path
                // slopes, and hillLength is the plain mean hill path length in meters. A
                // subcatchment with no headwater paths gets 0 for all three.
                var catchLen = catchmentLengths[catchId - 1];
                var catchSlp = catchmentSlopes[catchId - 1];
                var hillLen = hillLengths[catchId - 1];
                var hillSlp = hillSlopes[catchId - 1];

                //Weighted avg of catchment lengths
                float catchmentDist = 0.0f;
                for (int i = 0; i < catchLen.Count; i++) catchmentDist += catchLen[i];

                // Weighted avg of hillslope lengths
                float hillDist = 0.0f;
                for (int i = 0; i < hillLen.Count; i++) hillDist += hillLen[i];

                float catchmentWeightedSlope = 0.0f;
                for (int i = 0; i < catchLen.Count; i++)
                    catchmentWeightedSlope += catchSlp[i] * catchLen[i];

                float hillWeightedSlope = 0.0f;
                for (int i = 0; i < hillLen.Count; i++)
                    hillWeightedSlope += hillSlp[i] * hillLen[i];

                subcats[catchId].catchmentSlope = (catchmentDist > 0.0f)
                    ? (catchmentWeightedSlope / catchmentDist)
                    : 0.0f;

                subcats[catchId].hillSlope = (hillDist > 0.0f)
                    ? (hillWeightedSlope / hillDist)
                    : 0.0f;

                // Average hillslope planar length
                subcats[catchId].hillLength = (hillLen.Count > 0) ? (hillDist / hillLen.Count) : 0.0f;
            }
        }

        /// <summary>
        /// Row-major flat index; for example, ix 3 and iy 2 in a 10-wide grid give 23.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static int GridIndex(int ix, int iy, int nx) => iy * nx + ix;

        /// <summary>
        /// The uint casts turn negative indices into large values, so one comparison per axis
        /// covers both ends.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool IsDemInside(int rr, int cc, ref BreachGrid breachGrid)
            => (uint)rr < (uint)breachGrid.rows && (uint)cc < (uint)breachGrid.cols;

        /// <summary>
        /// Double-precision counterpart of IsNoData, used on the breach working copy.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static bool IsND(double vv) => double.IsNaN(vv) || double.IsInfinity(vv);

        /// <summary>
        /// A pit is a valid cell with no strictly lower valid neighbour, so flats count. Neighbours
        /// off the grid or on NoData are ignored, which makes a cell ringed by NoData a pit.
        /// breachGrid.dX and dY must be set before this is called.
        /// </summary>
        private static bool IsPit(int rr, int cc, ref BreachGrid breachGrid)
        {
            if (!IsDemInside(rr, cc, ref breachGrid)) return false;

            double zHere = breachGrid.z[rr, cc];
            if (IsND(zHere)) return false;

            for (int dk = 0; dk < 8; dk++)
            {
                int yn = rr + breachGrid.dY[dk];
                int xn = cc + breachGrid.dX[dk];
                if (!IsDemInside(yn, xn, ref breachGrid)) continue;

                double n = breachGrid.z[yn, xn];
                if (!IsND(n) && n < zHere) return false;
            }
            return true;
        }

        /// <summary>
        /// Redraws one console line by returning to its start with \r, and writes a newline once
        /// done reaches total. For example, 45 of 100 with width 30 gives round(13.5) = 14 '#'
        /// (rounding to even), 16 '-' and 45%.
        /// </summary>
        private static void DrawProgress(int done, int total, int width = 30)
        {
            if (total <= 0) return;

            double frac = (double)done / total;
            int fill = (int)Math.Round(frac * width);

            string bar = new string('#', fill) + new string('-', Math.Max(0, width - fill));
            int pct = (int)Math.Round(frac * 100.0);

            Console.Write($"\r[{bar}] {pct,3}%  Progress:{done}/{total}");
            if (done >= total) Console.WriteLine(); // newline at completion
        }

        /// <summary>
        /// Heap entry for the breach search: the window column and row, and the direction (0–7)
        /// from this slot back to the slot it was reached from. The coordinates are stored as
        /// short, so the window side gd must stay below 32768.
        /// </summary>
        private readonly struct Node
        {
            public readonly short Ix;
            public readonly short Iy;
            public readonly byte BackLink;
            public Node(int ix, int iy, int backLink)
            {
                Ix = (short)ix;
                Iy = (short)iy;
                BackLink = (byte)backLink;
            }
        }

        // Simple binary min-heap: arrays + manual sift
        private sealed class MinHeap
        {
            /// <summary>
            /// Parallel arrays in which _keys[i] is the priority of _nodes[i], kept in binary-heap
            /// order so that each parent key is ≤ its children's.
            /// </summary>
            private Node[] _nodes;
            private float[] _keys;
            private int _count;

            /// <summary>
            /// Capacity starts at no less than 4, and Push doubles it as needed.
            /// </summary>
            public MinHeap(int capacity)
            {
                _nodes = new Node[Math.Max(4, capacity)];
                _keys = new float[_nodes.Length];
                _count = 0;
            }

            public int Count => _count;

            /// <summary>
            /// Clear only resets the count, and old entries are overwritten by later pushes.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public void Clear() => _count = 0;

            /// <summary>
            /// Grows both arrays together, then moves parents down until the parent key is ≤ key.
            /// Equal keys do not pass each other, and ties come out in no guaranteed order.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public void Push(Node node, float key)
            {
                int i = _count++;
                if (i >= _nodes.Length)
                {
                    Array.Resize(ref _nodes, _nodes.Length * 2);
                    Array.Resize(ref _keys, _keys.Length * 2);
                }

                // Sift up
                while (i > 0)
                {
                    int p = (i - 1) >> 1;
                    if (_keys[p] <= key) break;
                    _nodes[i] = _nodes[p];
                    _keys[i] = _keys[p];
                    i = p;
                }
                _nodes[i] = node;
                _keys[i] = key;
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public bool TryPop(out Node node, out float key)
            {
                // Returns false when the heap is empty. Otherwise it takes the root, then sifts
                // the last element down from the top, choosing the smaller child at each level.
                if (_count <= 0) { node = default; key = 0; return false; }

                node = _nodes[0];
                key = _keys[0];

                int last = --_count;
                if (last == 0) return true;

                // Move last to root and sift down
                var v = _nodes[last];
                float vk = _keys[last];

                int i = 0;
                while (true)
                {
                    int l = (i << 1) + 1;
                    if (l >= last) break;

                    int r = l + 1;
                    int c = (r < last && _keys[r] < _keys[l]) ? r : l;
                    if (_keys[c] >= vk) break;

                    _nodes[i] = _nodes[c];
                    _keys[i] = _keys[c];
                    i = c;
                }

                _nodes[i] = v;
                _keys[i] = vk;
                return true;
            }
        }

        /// <summary>
        /// Per-thread result lists for calculateCatchSlope, indexed by subcatchment id − 1. The
        /// lists are created on first use, and Touched records which slots exist, so the merge
        /// visits only those.
        /// </summary>
        private sealed class ThreadLocalBuckets
        {
            public readonly List<float>[] CatchLen;
            public readonly List<float>[] CatchSlp;
            public readonly List<float>[] HillLen;
            public readonly List<float>[] HillSlp;
            public readonly List<int> Touched;

            public ThreadLocalBuckets()
            {
                // The arrays are sized from subcats when the thread's buckets are created, so
                // subcats must not grow while the parallel loop runs.
                int subcatCount = subcats.Count;
                CatchLen = new List<float>[subcatCount];
                CatchSlp = new List<float>[subcatCount];
                HillLen = new List<float>[subcatCount];
                HillSlp = new List<float>[subcatCount];
                Touched = new List<int>(256);
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public void Add(int idx, float totalDist, float catchSlope, float hillLength, float hillSlope)
            {
                // The four lists are always added to together, which keeps them the same length.
                var cl = CatchLen[idx];
                if (cl == null)
                {
                    Touched.Add(idx);
                    cl = new List<float>(64);
                    CatchLen[idx] = cl;
                    CatchSlp[idx] = new List<float>(64);
                    HillLen[idx] = new List<float>(64);
                    HillSlp[idx] = new List<float>(64);
                }
                cl.Add(totalDist);
                CatchSlp[idx].Add(catchSlope);
                HillLen[idx].Add(hillLength);
                HillSlp[idx].Add(hillSlope);
            }
        }

        /// <summary>
        /// Working state for the breach search: a double copy of the DEM with NaN for NoData, its
        /// size, and the neighbour offset arrays shared by IsPit and the search. The helpers take
        /// it by ref, so they all read the same instance.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct BreachGrid
        {
            public int rows;
            public int cols;
            public double[,] z;

            // 8-neighbors 
            public int[] dY;
            public int[] dX;


        }
    }
}
