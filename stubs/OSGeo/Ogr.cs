// Stand-in for GDAL's C# bindings (OSGeo.OGR), which no registry serves: only the members QMydro calls,
// each a call into Debian's libgdal32 through OGR's C API, so the real library does the work.
using System;
using System.Runtime.InteropServices;
using OSGeo.GDAL;
using OSGeo.OSR;

namespace OSGeo.OGR
{
    public enum wkbGeometryType { wkbUnknown = 0, wkbLineString = 2, wkbPolygon = 3, wkbMultiLineString = 5, wkbMultiPolygon = 6, wkbGeometryCollection = 7, wkbMultiSurface = 12,
        wkbPolygon25D = unchecked((int)0x80000003), wkbMultiPolygon25D = unchecked((int)0x80000006), wkbGeometryCollection25D = unchecked((int)0x80000007) }

    public enum FieldType { OFTInteger = 0, OFTReal = 2 }

    public static class Ogr
    {
        [DllImport(Gdal.Lib)] static extern void OGRRegisterAll();
        [DllImport(Gdal.Lib)] static extern IntPtr OGRGetDriverByName(string name);
        [DllImport(Gdal.Lib)] static extern IntPtr OGROpen(string path, int update, IntPtr driver);
        [DllImport(Gdal.Lib)] static extern wkbGeometryType OGR_GT_Flatten(wkbGeometryType type);

        public static void RegisterAll() => OGRRegisterAll();

        // GDAL before 3.11 names its in-memory driver "Memory"
        public static Driver GetDriverByName(string name)
            => Gdal.Of(OGRGetDriverByName(name), h => new Driver(h)) ?? (name == "MEM" ? GetDriverByName("Memory") : null);

        // The type without its Z or M
        public static wkbGeometryType GT_Flatten(wkbGeometryType eType) => OGR_GT_Flatten(eType);

        public static DataSource Open(string utf8_path, int update) => Gdal.Of(OGROpen(utf8_path, update, IntPtr.Zero), h => new DataSource(h));
    }

    public class Driver
    {
        readonly IntPtr h;
        internal Driver(IntPtr h) { this.h = h; }

        [DllImport(Gdal.Lib)] static extern IntPtr OGR_Dr_CreateDataSource(IntPtr driver, string name, string[] options);
        [DllImport(Gdal.Lib)] static extern int OGR_Dr_DeleteDataSource(IntPtr driver, string name);

        public DataSource CreateDataSource(string utf8_path, string[] options)
            => Gdal.Of(OGR_Dr_CreateDataSource(h, utf8_path, Gdal.Csl(options)), p => new DataSource(p));

        public int DeleteDataSource(string utf8_path) => OGR_Dr_DeleteDataSource(h, utf8_path);
    }

    public class DataSource : IDisposable
    {
        IntPtr h;
        internal DataSource(IntPtr h) { this.h = h; }

        [DllImport(Gdal.Lib)] static extern IntPtr OGR_DS_GetLayer(IntPtr ds, int index);
        [DllImport(Gdal.Lib)] static extern IntPtr OGR_DS_CreateLayer(IntPtr ds, string name, IntPtr srs, wkbGeometryType type, string[] options);
        [DllImport(Gdal.Lib)] static extern int OGR_DS_SyncToDisk(IntPtr ds);
        [DllImport(Gdal.Lib)] static extern void OGR_DS_Destroy(IntPtr ds);

        public Layer GetLayerByIndex(int index) => Gdal.Of(OGR_DS_GetLayer(h, index), p => new Layer(p));

        public Layer CreateLayer(string name, SpatialReference srs, wkbGeometryType geom_type, string[] options)
            => Gdal.Of(OGR_DS_CreateLayer(h, name, srs?.h ?? IntPtr.Zero, geom_type, Gdal.Csl(options)), p => new Layer(p));

        public int SyncToDisk() => OGR_DS_SyncToDisk(h);

        public void Dispose()
        {
            if (h != IntPtr.Zero) OGR_DS_Destroy(h);
            h = IntPtr.Zero;
        }
    }

    // A layer belongs to its data source: Dispose leaves it
    public class Layer : IDisposable
    {
        internal readonly IntPtr h;
        internal Layer(IntPtr h) { this.h = h; }

        [DllImport(Gdal.Lib)] static extern IntPtr OGR_L_GetSpatialRef(IntPtr layer);
        [DllImport(Gdal.Lib)] static extern IntPtr OGR_L_GetNextFeature(IntPtr layer);
        [DllImport(Gdal.Lib)] static extern void OGR_L_ResetReading(IntPtr layer);
        [DllImport(Gdal.Lib)] static extern int OGR_L_CreateField(IntPtr layer, IntPtr field, int approxOK);
        [DllImport(Gdal.Lib)] static extern IntPtr OGR_L_GetLayerDefn(IntPtr layer);
        [DllImport(Gdal.Lib)] static extern int OGR_L_CreateFeature(IntPtr layer, IntPtr feature);
        [DllImport(Gdal.Lib)] static extern int OGR_L_SetFeature(IntPtr layer, IntPtr feature);
        [DllImport(Gdal.Lib)] static extern int OGR_L_SyncToDisk(IntPtr layer);

        /// <summary>
        /// This stub neither adds a reference nor releases one, so the SpatialReference lives only
        /// as long as the layer. The real bindings take their own reference and release it on
        /// Dispose.
        /// </summary>
        public SpatialReference GetSpatialRef() => Gdal.Of(OGR_L_GetSpatialRef(h), p => new SpatialReference(p, false));
        public Feature GetNextFeature() => Gdal.Of(OGR_L_GetNextFeature(h), p => new Feature(p));
        public void ResetReading() => OGR_L_ResetReading(h);
        public int CreateField(FieldDefn field_def, int approx_ok) => OGR_L_CreateField(h, field_def.h, approx_ok);
        public FeatureDefn GetLayerDefn() => new FeatureDefn(OGR_L_GetLayerDefn(h));
        public int CreateFeature(Feature feature) => OGR_L_CreateFeature(h, feature.h);
        public int SetFeature(Feature feature) => OGR_L_SetFeature(h, feature.h);
        public int SyncToDisk() => OGR_L_SyncToDisk(h);
        public void Dispose() { }
    }

    public class FeatureDefn
    {
        internal readonly IntPtr h;
        internal FeatureDefn(IntPtr h) { this.h = h; }

        [DllImport(Gdal.Lib)] static extern int OGR_FD_GetFieldIndex(IntPtr defn, string name);

        public int GetFieldIndex(string field_name) => OGR_FD_GetFieldIndex(h, field_name);
    }

    /// <summary>
    /// This stub's FieldDefn is not IDisposable and never frees the definition GDAL creates for it,
    /// unlike the real class, which is disposable.
    /// </summary>
    public class FieldDefn
    {
        internal readonly IntPtr h;

        [DllImport(Gdal.Lib)] static extern IntPtr OGR_Fld_Create(string name, FieldType type);
        [DllImport(Gdal.Lib)] static extern void OGR_Fld_SetWidth(IntPtr field, int width);
        [DllImport(Gdal.Lib)] static extern void OGR_Fld_SetPrecision(IntPtr field, int precision);

        public FieldDefn(string name, FieldType field_type) { h = OGR_Fld_Create(name, field_type); }
        public void SetWidth(int width) => OGR_Fld_SetWidth(h, width);
        public void SetPrecision(int precision) => OGR_Fld_SetPrecision(h, precision);
    }

    public class Feature : IDisposable
    {
        internal IntPtr h;
        internal Feature(IntPtr h) { this.h = h; }

        [DllImport(Gdal.Lib)] static extern IntPtr OGR_F_Create(IntPtr defn);
        [DllImport(Gdal.Lib)] static extern IntPtr OGR_F_GetGeometryRef(IntPtr feature);
        [DllImport(Gdal.Lib)] static extern int OGR_F_SetGeometry(IntPtr feature, IntPtr geometry);
        [DllImport(Gdal.Lib)] static extern int OGR_F_GetFieldIndex(IntPtr feature, string name);
        [DllImport(Gdal.Lib)] static extern void OGR_F_SetFieldInteger(IntPtr feature, int field, int value);
        [DllImport(Gdal.Lib)] static extern void OGR_F_SetFieldDouble(IntPtr feature, int field, double value);
        [DllImport(Gdal.Lib)] static extern int OGR_F_GetFieldAsInteger(IntPtr feature, int field);
        [DllImport(Gdal.Lib)] static extern double OGR_F_GetFieldAsDouble(IntPtr feature, int field);
        [DllImport(Gdal.Lib)] static extern void OGR_F_Destroy(IntPtr feature);

        public Feature(FeatureDefn feature_def) : this(OGR_F_Create(feature_def.h)) { }

        // The geometry belongs to the feature; SetGeometry copies its argument
        public Geometry GetGeometryRef() => Gdal.Of(OGR_F_GetGeometryRef(h), p => new Geometry(p, false));
        public int SetGeometry(Geometry geom) => OGR_F_SetGeometry(h, geom.h);
        public void SetField(string field_name, int value) => OGR_F_SetFieldInteger(h, OGR_F_GetFieldIndex(h, field_name), value);
        public void SetField(string field_name, double value) => OGR_F_SetFieldDouble(h, OGR_F_GetFieldIndex(h, field_name), value);
        public int GetFieldAsInteger(string field_name) => OGR_F_GetFieldAsInteger(h, OGR_F_GetFieldIndex(h, field_name));
        public double GetFieldAsDouble(string field_name) => OGR_F_GetFieldAsDouble(h, OGR_F_GetFieldIndex(h, field_name));    // for the tests

        public void Dispose()
        {
            if (h != IntPtr.Zero) OGR_F_Destroy(h);
            h = IntPtr.Zero;
        }
    }

    public class Geometry : IDisposable
    {
        internal IntPtr h;
        readonly bool own;
        internal Geometry(IntPtr h, bool own) { this.h = h; this.own = own; }

        const int wkbPoint = 1;

        [DllImport(Gdal.Lib)] static extern IntPtr OGR_G_CreateGeometry(int type);
        [DllImport(Gdal.Lib)] static extern wkbGeometryType OGR_G_GetGeometryType(IntPtr g);
        [DllImport(Gdal.Lib)] static extern int OGR_G_GetPointCount(IntPtr g);
        [DllImport(Gdal.Lib)] static extern void OGR_G_GetPoint(IntPtr g, int i, out double x, out double y, out double z);
        [DllImport(Gdal.Lib)] static extern void OGR_G_AddPoint_2D(IntPtr g, double x, double y);
        [DllImport(Gdal.Lib)] static extern int OGR_G_AddGeometry(IntPtr g, IntPtr other);
        [DllImport(Gdal.Lib)] static extern int OGR_G_GetGeometryCount(IntPtr g);
        [DllImport(Gdal.Lib)] static extern IntPtr OGR_G_GetGeometryRef(IntPtr g, int i);
        [DllImport(Gdal.Lib)] static extern IntPtr OGR_G_Clone(IntPtr g);
        [DllImport(Gdal.Lib)] static extern int OGR_G_Transform(IntPtr g, IntPtr ct);
        [DllImport(Gdal.Lib)] static extern int OGR_G_Centroid(IntPtr g, IntPtr point);
        [DllImport(Gdal.Lib)] static extern IntPtr OGR_G_PointOnSurface(IntPtr g);
        [DllImport(Gdal.Lib)] static extern int OGR_G_Contains(IntPtr g, IntPtr other);
        [DllImport(Gdal.Lib)] static extern double OGR_G_GetX(IntPtr g, int i);
        [DllImport(Gdal.Lib)] static extern double OGR_G_GetY(IntPtr g, int i);
        [DllImport(Gdal.Lib)] static extern double OGR_G_Area(IntPtr g);
        [DllImport(Gdal.Lib)] static extern IntPtr OGR_G_SimplifyPreserveTopology(IntPtr g, double tolerance);
        [DllImport(Gdal.Lib)] static extern IntPtr OGR_G_MakeValidEx(IntPtr g, string[] options);
        [DllImport(Gdal.Lib)] static extern IntPtr OGR_G_Buffer(IntPtr g, double distance, int quadSegs);
        [DllImport(Gdal.Lib)] static extern void OGR_G_DestroyGeometry(IntPtr g);

        public Geometry(wkbGeometryType type) : this(OGR_G_CreateGeometry((int)type), true) { }

        static Geometry Owned(IntPtr h) => Gdal.Of(h, p => new Geometry(p, true));

        public wkbGeometryType GetGeometryType() => OGR_G_GetGeometryType(h);
        public int GetPointCount() => OGR_G_GetPointCount(h);
        public void GetPoint(int iPoint, double[] argout) => OGR_G_GetPoint(h, iPoint, out argout[0], out argout[1], out argout[2]);
        public void AddPoint_2D(double x, double y) => OGR_G_AddPoint_2D(h, x, y);
        public int AddGeometry(Geometry other) => OGR_G_AddGeometry(h, other.h);
        public int GetGeometryCount() => OGR_G_GetGeometryCount(h);
        public Geometry GetGeometryRef(int geom) => Gdal.Of(OGR_G_GetGeometryRef(h, geom), p => new Geometry(p, false));
        public Geometry Clone() => Owned(OGR_G_Clone(h));
        public int Transform(CoordinateTransformation trans) => OGR_G_Transform(h, trans.h);

        public Geometry Centroid()
        {
            var point = Owned(OGR_G_CreateGeometry(wkbPoint));
            OGR_G_Centroid(h, point.h);
            return point;
        }

        public Geometry PointOnSurface() => Owned(OGR_G_PointOnSurface(h));
        public bool Contains(Geometry other) => OGR_G_Contains(h, other.h) != 0;
        public double GetX(int point) => OGR_G_GetX(h, point);
        public double GetY(int point) => OGR_G_GetY(h, point);
        public double GetArea() => OGR_G_Area(h);
        public Geometry SimplifyPreserveTopology(double tolerance) => Owned(OGR_G_SimplifyPreserveTopology(h, tolerance));
        public Geometry MakeValid(string[] options) => Owned(OGR_G_MakeValidEx(h, Gdal.Csl(options)));
        public Geometry Buffer(double distance, int quadsecs) => Owned(OGR_G_Buffer(h, distance, quadsecs));

        public void Dispose()
        {
            if (own && h != IntPtr.Zero) OGR_G_DestroyGeometry(h);
            h = IntPtr.Zero;
        }
    }
}
