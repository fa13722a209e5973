// Stand-in for GDAL's C# bindings (OSGeo.OSR), which no registry serves: only the members QMydro calls,
// each a call into Debian's libgdal32 through its OSR and OCT C API, so the real library does the work.
using System;
using System.Runtime.InteropServices;
using OSGeo.GDAL;

namespace OSGeo.OSR
{
    public enum AxisMappingStrategy { OAMS_TRADITIONAL_GIS_ORDER = 0 }

    public class SpatialReference : IDisposable
    {
        internal IntPtr h;
        readonly bool own;
        internal SpatialReference(IntPtr h, bool own) { this.h = h; this.own = own; }

        [DllImport(Gdal.Lib)] static extern IntPtr OSRNewSpatialReference(string wkt);
        [DllImport(Gdal.Lib)] static extern int OSRIsProjected(IntPtr srs);
        [DllImport(Gdal.Lib)] static extern int OSRImportFromEPSG(IntPtr srs, int code);
        [DllImport(Gdal.Lib)] static extern void OSRSetAxisMappingStrategy(IntPtr srs, AxisMappingStrategy strategy);
        [DllImport(Gdal.Lib)] static extern int OSRAutoIdentifyEPSG(IntPtr srs);
        [DllImport(Gdal.Lib)] static extern int OSRExportToProj4(IntPtr srs, out IntPtr proj4);
        [DllImport(Gdal.Lib)] static extern void VSIFree(IntPtr p);
        [DllImport(Gdal.Lib)] static extern void OSRRelease(IntPtr srs);

        // null or "" gives an empty spatial reference
        public SpatialReference(string wkt) : this(OSRNewSpatialReference(string.IsNullOrEmpty(wkt) ? null : wkt), true) { }

        public int IsProjected() => OSRIsProjected(h);
        public int ImportFromEPSG(int arg) => OSRImportFromEPSG(h, arg);
        public void SetAxisMappingStrategy(AxisMappingStrategy strategy) => OSRSetAxisMappingStrategy(h, strategy);
        public int AutoIdentifyEPSG() => OSRAutoIdentifyEPSG(h);

        public int ExportToProj4(out string argout)
        {
            int err = OSRExportToProj4(h, out IntPtr p);
            argout = Marshal.PtrToStringUTF8(p);
            VSIFree(p);
            return err;
        }

        public void Dispose()
        {
            if (own && h != IntPtr.Zero) OSRRelease(h);
            h = IntPtr.Zero;
        }
    }

    public class CoordinateTransformation : IDisposable
    {
        internal IntPtr h;

        [DllImport(Gdal.Lib)] static extern IntPtr OCTNewCoordinateTransformation(IntPtr source, IntPtr target);
        [DllImport(Gdal.Lib)] static extern void OCTDestroyCoordinateTransformation(IntPtr ct);

        public CoordinateTransformation(SpatialReference src, SpatialReference dst) { h = OCTNewCoordinateTransformation(src.h, dst.h); }

        public void Dispose()
        {
            if (h != IntPtr.Zero) OCTDestroyCoordinateTransformation(h);
            h = IntPtr.Zero;
        }
    }
}
