using System;
using System.Collections.Generic;

namespace Processing
{
    // Gaussian smoothing of channel lines, as SAGA weights its neighbours: exp(-i²/SG), SG = 2·sigma²
    public static class PolylineSmoothing
    {
        public static List<(double row, double col)> Smooth(
    List<(double row, double col)> xy,
    int neighbors,
    double sigma,
    double half,
    double thrAngle)
        {
            double SG = 2.0 * sigma * sigma;
            var smoothed = new List<(double row, double col)>(xy);

            // First and last vertex stay where they are
            for (int i = 1; i < xy.Count - 1; i++)
            {
                double sumW = 0, sumRow = 0, sumCol = 0;
                for (int j = Math.Max(0, i - neighbors); j <= Math.Min(xy.Count - 1, i + neighbors); j++)
                {
                    double k = Math.Min(Math.Abs(j - i), half);   // stop weakening past half
                    double w = Math.Exp(-k * k / SG);
                    sumW += w;
                    sumRow += w * xy[j].row;
                    sumCol += w * xy[j].col;
                }
                smoothed[i] = (sumRow / sumW, sumCol / sumW);
            }

            // Shortcut removal: drop a vertex where the line turns by more than thrAngle degrees
            if (thrAngle > 0)
            {
                for (int i = smoothed.Count - 2; i > 0; i--)
                {
                    double aIn = Math.Atan2(smoothed[i].row - smoothed[i - 1].row, smoothed[i].col - smoothed[i - 1].col);
                    double aOut = Math.Atan2(smoothed[i + 1].row - smoothed[i].row, smoothed[i + 1].col - smoothed[i].col);
                    if (Math.Abs(Math.IEEERemainder(aOut - aIn, 2 * Math.PI)) * 180.0 / Math.PI > thrAngle)
                        smoothed.RemoveAt(i);
                }
            }

            return smoothed;
        }

        // Length of the polyline in cell units
        public static double Length(List<(double row, double col)> xy)
        {
            double length = 0;
            for (int i = 1; i < xy.Count; i++)
                length += Math.Sqrt((xy[i].row - xy[i - 1].row) * (xy[i].row - xy[i - 1].row)
                                  + (xy[i].col - xy[i - 1].col) * (xy[i].col - xy[i - 1].col));
            return length;
        }
    }
}
