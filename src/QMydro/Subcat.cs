using System.Collections.Generic;

namespace Processing
{
    // One subcatchment: its links, its channel and the attributes written to the shapefiles
    public class Subcat
    {
        public int id;
        public int numCells;
        public int downstream_id = -1;    // -1: drains nowhere
        public List<int> upstream_ids = new List<int>();

        public List<(double row, double col)> channelCells;
        public float channelLength_m;
        public float channelSlope;

        public float area_km2;
        public float contribArea;

        public float catchmentSlope;
        public float hillSlope;
        public float hillLength;
    }
}
