/*
 * Holds one snapshot of the monitor layout (the union of all bounds, the monitor list and the main
 * monitor) and answers which monitor holds a point and what scale applies there. Both lookups test
 * the main monitor first and then the list in order, so where bounds overlap the main monitor
 * wins, then the earliest entry.
 */
using Microsoft.Maui.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;


namespace GalteVan.Communicator.BusinessLogic.Helpers
{
    public class DisplayInfo
    {
        public readonly Rect TotalBound;
        public readonly IReadOnlyList<MonitorInfo> Monitors;
        public readonly MonitorInfo MainMonitor;

        public DisplayInfo(Rect totalBound, IReadOnlyList<MonitorInfo> monitors, MonitorInfo mainMonitor)
        {
            TotalBound = totalBound;
            Monitors = monitors;
            MainMonitor = mainMonitor;
        }

        public MonitorInfo GetMonitorInfo(Point point)
        {
            if (MainMonitor.Bounds.Contains(point))
                return MainMonitor;

            for (int i = 0; i < Monitors.Count; i++)
            {
                if (Monitors[i].Bounds.Contains(point))
                    return Monitors[i];
            }

            // A point outside every monitor goes to the monitor with the largest right edge only
            // when it lies past TotalBound.Right; points to the left, above or below get the main
            // monitor. With an empty list this returns a default MonitorInfo with zero bounds and
            // scale.
            if (point.X > TotalBound.Right)
            {
                var maxRightBoundMonitor = Monitors.FirstOrDefault();
                // The first monitor seeds the search, and on equal right edges the earlier one is
                // kept.
                for (int i = 1; i < Monitors.Count; i++)
                {
                    if (Monitors[i].Bounds.Right > maxRightBoundMonitor.Bounds.Right)
                        maxRightBoundMonitor = Monitors[i];
                }
                return maxRightBoundMonitor;
            }

            return MainMonitor;
        }

        public double GetDensity(Models.Settings.WindowPosition windowPosition)
        {
            return GetDensity(windowPosition.X, windowPosition.Y);
        }

        public double GetDensity(Point point)
        {
            return GetDensity(point.X, point.Y);
        }

        public double GetDensity(double x, double y)
        {
            if (MainMonitor.Bounds.Contains(x, y))
                return MainMonitor.Scale;

            for (int i = 0; i < Monitors.Count; i++)
            {
                if (Monitors[i].Bounds.Contains(x,y))
                    return Monitors[i].Scale;
            }

            // Unlike GetMonitorInfo, a point outside every monitor falls back to a scale of 1
            // rather than a nearby monitor's scale.
            return 1;
        }
    }

    public struct MonitorInfo
    {
        public readonly Rect Bounds;
        public readonly double Scale;
        public readonly ulong DisplayId;

        public MonitorInfo(Rect bounds, double scale, ulong displayId)
        {
            Bounds = bounds;
            Scale = scale;
            DisplayId = displayId;
        }
    }
}
