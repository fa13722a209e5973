// Stand-in for GDAL's C# bindings (OSGeo.GDAL), which no registry serves: only the members QMydro calls,
// each a call into Debian's libgdal32 through GDAL's C API, so the real library does the work.
using System;
using System.Linq;
using System.Runtime.InteropServices;
using OSGeo.OGR;

namespace OSGeo.GDAL
{
    public enum Access { GA_ReadOnly = 0 }

    public enum DataType { GDT_Int32 = 5, GDT_Int64 = 13 }

    // GDALRasterIOExtraArg, field for field
    [StructLayout(LayoutKind.Sequential)]
    public class RasterIOExtraArg
    {
        public int nVersion;
#pragma warning disable CS0169
        int eResampleAlg;
        IntPtr pfnProgress, pProgressData;
        int bFloatingPointWindowValidity;
        double dfXOff, dfYOff, dfXSize, dfYSize;
#pragma warning restore CS0169
    }

    public static class Gdal
    {
        internal const string Lib = "libgdal.so.32";

        public delegate int GDALProgressFuncDelegate(double complete, IntPtr message, IntPtr data);

        [DllImport(Lib)] static extern void GDALAllRegister();
        [DllImport(Lib)] static extern IntPtr GDALGetDriverByName(string name);
        [DllImport(Lib)] static extern IntPtr GDALOpen(string path, Access access);
        [DllImport(Lib)] static extern int GDALPolygonize(IntPtr band, IntPtr mask, IntPtr layer, int field, string[] options, GDALProgressFuncDelegate progress, string data);

        public static void AllRegister() => GDALAllRegister();

        public static Driver GetDriverByName(string name) => Of(GDALGetDriverByName(name), h => new Driver(h));

        public static Dataset Open(string utf8_path, Access eAccess) => Of(GDALOpen(utf8_path, eAccess), h => new Dataset(h));

        public static int Polygonize(Band srcBand, Band maskBand, Layer outLayer, int iPixValField, string[] options, GDALProgressFuncDelegate callback, string callback_data)
            => GDALPolygonize(srcBand.h, maskBand?.h ?? IntPtr.Zero, outLayer.h, iPixValField, Csl(options), callback, callback_data);

        // A handle that GDAL did not give is null, as in the real bindings
        internal static T Of<T>(IntPtr h, Func<IntPtr, T> wrap) where T : class => h == IntPtr.Zero ? null : wrap(h);

        // string[] as GDAL's NULL-terminated char** list
        internal static string[] Csl(string[] list) => list?.Append(null).ToArray();
    }

    public class Driver
    {
        readonly IntPtr h;
        internal Driver(IntPtr h) { this.h = h; }

        [DllImport(Gdal.Lib)] static extern IntPtr GDALCreate(IntPtr driver, string path, int xSize, int ySize, int bands, DataType type, string[] options);

        public Dataset Create(string utf8_path, int xsize, int ysize, int bands, DataType eType, string[] options)
            => Gdal.Of(GDALCreate(h, utf8_path, xsize, ysize, bands, eType, Gdal.Csl(options)), p => new Dataset(p));
    }

    /// <summary>
    /// The real bindings have a finalizer that closes a dataset that was never disposed. This stub
    /// has none, so only Dispose closes the handle.
    /// </summary>
    public class Dataset : IDisposable
    {
        IntPtr h;
        internal Dataset(IntPtr h) { this.h = h; }

        [DllImport(Gdal.Lib)] static extern int GDALGetRasterXSize(IntPtr ds);
        [DllImport(Gdal.Lib)] static extern int GDALGetRasterYSize(IntPtr ds);
        [DllImport(Gdal.Lib)] static extern IntPtr GDALGetProjectionRef(IntPtr ds);
        [DllImport(Gdal.Lib)] static extern int GDALGetGeoTransform(IntPtr ds, double[] transform);
        [DllImport(Gdal.Lib)] static extern int GDALSetGeoTransform(IntPtr ds, double[] transform);
        [DllImport(Gdal.Lib)] static extern int GDALSetSpatialRef(IntPtr ds, IntPtr srs);
        [DllImport(Gdal.Lib)] static extern IntPtr GDALGetRasterBand(IntPtr ds, int band);
        [DllImport(Gdal.Lib)] static extern void GDALFlushCache(IntPtr ds);
        [DllImport(Gdal.Lib)] static extern void GDALClose(IntPtr ds);

        public int RasterXSize => GDALGetRasterXSize(h);
        public int RasterYSize => GDALGetRasterYSize(h);
        public string GetProjectionRef() => Marshal.PtrToStringUTF8(GDALGetProjectionRef(h));
        public void GetGeoTransform(double[] argout) => GDALGetGeoTransform(h, argout);
        public int SetGeoTransform(double[] argin) => GDALSetGeoTransform(h, argin);
        /// <summary>
        /// A null srs throws NullReferenceException here, while the real bindings pass a null
        /// handle on to GDAL.
        /// </summary>
        public int SetSpatialRef(OSR.SpatialReference srs) => GDALSetSpatialRef(h, srs.h);
        public Band GetRasterBand(int nBand) => Gdal.Of(GDALGetRasterBand(h, nBand), p => new Band(p));
        public void FlushCache() => GDALFlushCache(h);

        public void Dispose()
        {
            if (h != IntPtr.Zero) GDALClose(h);
            h = IntPtr.Zero;
        }
    }

    // A band belongs to its dataset: Dispose leaves it
    public class Band : IDisposable
    {
        internal readonly IntPtr h;
        internal Band(IntPtr h) { this.h = h; }

        const int GF_Read = 0, GF_Write = 1, GDT_Float32 = 6;

        [DllImport(Gdal.Lib)] static extern int GDALGetRasterBandXSize(IntPtr band);
        [DllImport(Gdal.Lib)] static extern int GDALGetRasterBandYSize(IntPtr band);
        [DllImport(Gdal.Lib)] static extern int GDALRasterIO(IntPtr band, int rw, int x, int y, int w, int hgt, float[] buffer, int bufW, int bufH, int type, int pixelSpace, int lineSpace);
        [DllImport(Gdal.Lib)] static extern int GDALRasterIOEx(IntPtr band, int rw, int x, int y, int w, int hgt, IntPtr buffer, int bufW, int bufH, DataType type, long pixelSpace, long lineSpace, RasterIOExtraArg extra);
        [DllImport(Gdal.Lib)] static extern double GDALGetRasterNoDataValue(IntPtr band, out int hasValue);
        [DllImport(Gdal.Lib)] static extern int GDALSetRasterNoDataValue(IntPtr band, double value);
        [DllImport(Gdal.Lib)] static extern IntPtr GDALGetMaskBand(IntPtr band);
        [DllImport(Gdal.Lib)] static extern int GDALFlushRasterCache(IntPtr band);

        public int XSize => GDALGetRasterBandXSize(h);
        public int YSize => GDALGetRasterBandYSize(h);

        public int ReadRaster(int xOff, int yOff, int xSize, int ySize, float[] buffer, int buf_xSize, int buf_ySize, int pixelSpace, int lineSpace)
            => GDALRasterIO(h, GF_Read, xOff, yOff, xSize, ySize, buffer, buf_xSize, buf_ySize, GDT_Float32, pixelSpace, lineSpace);

        public int WriteRaster(int xOff, int yOff, int xSize, int ySize, IntPtr buffer, int buf_xSize, int buf_ySize, DataType buf_type, int pixelSpace, int lineSpace, RasterIOExtraArg extraArg)
            => GDALRasterIOEx(h, GF_Write, xOff, yOff, xSize, ySize, buffer, buf_xSize, buf_ySize, buf_type, pixelSpace, lineSpace, extraArg);

        public void GetNoDataValue(out double val, out int hasval) => val = GDALGetRasterNoDataValue(h, out hasval);
        public int SetNoDataValue(double d) => GDALSetRasterNoDataValue(h, d);
        /// <summary>
        /// A zero handle from GDAL still gives a Band here, where the real bindings return null.
        /// </summary>
        public Band GetMaskBand() => new Band(GDALGetMaskBand(h));
        public int FlushCache() => GDALFlushRasterCache(h);
        public void Dispose() { }
    }
}
