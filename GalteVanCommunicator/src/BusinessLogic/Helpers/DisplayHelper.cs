using Microsoft.Maui.Graphics;
#if WINDOWS
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.Win32;
#endif
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
#if WINDOWS
using Windows.Graphics;
#endif
using GalteVan.Communicator.BusinessLogic.Logging;
using GalteVan.Communicator.BusinessLogic.Models.Settings;
#if WINDOWS
using GalteVan.Communicator.Platforms.Windows.WinApi;
#endif
using UILogger = GalteVan.Communicator.BusinessLogic.Logging.UILogger;

namespace GalteVan.Communicator.BusinessLogic.Helpers;

/// <summary>
/// Computes and caches the union of monitor work areas with per-monitor scale factors; Info is
/// cleared by OnDisplaySettingsChanged so the next GetInfo recomputes.
/// </summary>
public static class DisplayHelper
{
   internal const double BASE_LOGICAL_DPI = 96.0;

   public static volatile DisplayInfo Info;

   public static DisplayInfo GetInfo()
   {
      StrongBox<DisplayInfo> box = new(null);
      GetInfo(box);
      return box.Value;
   }

   /// <summary>
   /// The result is written into a StrongBox so the caller receives either the cached value or a
   /// fresh one; an empty result (no monitors counted) is returned but never cached.
   /// </summary>
   private static void GetInfo(StrongBox<DisplayInfo> box)
   {
      DisplayInfo info = Info;
      if (info != null)
      {
         box.Value = info;
         return;
      }
#if WINDOWS
      int minX = int.MaxValue;
      int maxX = int.MinValue;
      int minY = int.MaxValue;
      int maxY = int.MinValue;
      var monitors = new List<MonitorInfo>(4);
      MonitorInfo mainMonitor = default;
      // The callback always returns true so enumeration continues past a monitor that throws or
      // fails GetMonitorInfo.
      MonitorEnumProc monitorEnumProc = (nint hMonitor, nint _, ref RECT _, nint _) => {
         try
         {
            MonitorPowerMode powerMode = TryGetPowerModeDDC(hMonitor);

            MONITORINFO monitorInfo = new();
            monitorInfo.cbSize = Marshal.SizeOf(typeof(MONITORINFO));
            if (User32.GetMonitorInfo(hMonitor, ref monitorInfo))
            {
               Shcore.GetDpiForMonitor(hMonitor, MonitorDpiType.MDT_EFFECTIVE_DPI, out int dpiX, out int dpiY);
               // Scale is the larger of the two DPI axes over 96, e.g. 144 dpi gives 1.5.
               double dpi = Math.Max(dpiX, dpiY);
               var bound = new Rect(monitorInfo.rcWork.Left, monitorInfo.rcWork.Top, monitorInfo.rcWork.Right - monitorInfo.rcWork.Left, monitorInfo.rcWork.Bottom - monitorInfo.rcWork.Top);
               DisplayId id = Win32Interop.GetDisplayIdFromMonitor(hMonitor);
               var monitorInfo2 = new MonitorInfo(bound, dpi / BASE_LOGICAL_DPI, id.Value);
               // The first monitor seen stands in as main until the primary one is found, even if
               // it is powered off.
               if (((monitorInfo.dwFlags & MonitorFlag.MONITORINFOF_PRIMARY) != 0) || mainMonitor.Bounds.IsEmpty)
                  mainMonitor = monitorInfo2;

               // A monitor reported Off by DDC/CI is kept as a main-monitor candidate but excluded
               // from the total bounds and the monitor list.
               if (powerMode == MonitorPowerMode.Off)
               {
                  return true;
               }
               if (monitorInfo.rcWork.Left < minX)
               {
                  minX = monitorInfo.rcWork.Left;
               }
               if (monitorInfo.rcWork.Right > maxX)
               {
                  maxX = monitorInfo.rcWork.Right;
               }
               if (monitorInfo.rcWork.Top < minY)
               {
                  minY = monitorInfo.rcWork.Top;
               }
               if (monitorInfo.rcWork.Bottom > maxY)
               {
                  maxY = monitorInfo.rcWork.Bottom;
               }
               monitors.Add(monitorInfo2);
            }
         }
         catch (Exception exc)
         {
            UILogger.LogError(exc, "Failed to enumerate monitor");
         }
         return true;
      };

      User32.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, monitorEnumProc, IntPtr.Zero);
      // With every monitor skipped or failed, the min/max values are still at their sentinels, so
      // a zero rect is returned instead of an overflowing width.
      if (monitors.Count == 0)
      {
         box.Value = new DisplayInfo(new Rect(0.0, 0.0, 0.0, 0.0), monitors, mainMonitor);
         return;
      }
      DisplayInfo displayInfo = new DisplayInfo(new Rect(minX, minY, maxX - minX, maxY - minY), monitors, mainMonitor);
#else
      // Off Windows the main display that MAUI reports stands for the whole screen.
      Microsoft.Maui.Devices.DisplayInfo display = Microsoft.Maui.Devices.DeviceDisplay.Current.MainDisplayInfo;
      var mainMonitor = new MonitorInfo(new Rect(0.0, 0.0, display.Width, display.Height), display.Density, 0);
      DisplayInfo displayInfo = new DisplayInfo(mainMonitor.Bounds, [mainMonitor], mainMonitor);
#endif
      Info = displayInfo;
      box.Value = displayInfo;
      UILogger.LogDebug(string.Format("Monitors bounds: left={0}, right={1}, top={2}, bottom={3}", new object[4]
      {
               displayInfo.TotalBound.Left,
               displayInfo.TotalBound.Right,
               displayInfo.TotalBound.Top,
               displayInfo.TotalBound.Bottom
      }));
   }

#if WINDOWS
   public static ulong GetDisplayIdAtPoint(WindowPosition windowPosition)
   {
      return GetDisplayIdAtPoint((int)windowPosition.X, (int)windowPosition.Y);
   }

   public static ulong GetDisplayIdAtPoint(int x, int y)
   {
      DisplayArea? fromPoint = DisplayArea.GetFromPoint(new PointInt32(x, y), DisplayAreaFallback.Nearest);
      // Nearest fallback means any point maps to some display; 0 is returned only when no display
      // area is found.
      return fromPoint?.DisplayId.Value ?? 0;
   }

   /// <summary>
   /// Reads the VCP power-mode feature of the first physical monitor; any failure yields Unknown so
   /// the monitor is still counted.
   /// </summary>
   private static MonitorPowerMode TryGetPowerModeDDC(nint hMonitor)
   {
      try
      {
         if (!Dxva2.GetNumberOfPhysicalMonitorsFromHMONITOR(hMonitor, out uint numPhysicalMonitors) || numPhysicalMonitors == 0)
         {
            return MonitorPowerMode.Unknown;
         }
         var physicalMonitors = new PHYSICAL_MONITOR[numPhysicalMonitors];
         try
         {
            if (!Dxva2.GetPhysicalMonitorsFromHMONITOR(hMonitor, numPhysicalMonitors, physicalMonitors))
            {
               return MonitorPowerMode.Unknown;
            }
            const byte MC_POWER_MODE = 0xD6;
            if (!Dxva2.GetVCPFeatureAndVCPFeatureReply(physicalMonitors[0].hPhysicalMonitor, MC_POWER_MODE, out _, out uint pvct, out _))
            {
               return MonitorPowerMode.Unknown;
            }
            switch (pvct)
            {
               case 0x01: return MonitorPowerMode.On;
               case 0x02: return MonitorPowerMode.Standby;
               case 0x03: return MonitorPowerMode.Suspend;
               case 0x04: return MonitorPowerMode.Off;
               // Both 0x04 and 0x05 are treated as Off.
               case 0x05: return MonitorPowerMode.Off;
               default: return MonitorPowerMode.Unknown;
            }
         }
         finally
         {
            // Physical monitor handles are released on every path after they were requested,
            // including early returns.
            Dxva2.DestroyPhysicalMonitors(numPhysicalMonitors, physicalMonitors);
         }
      }
      catch
      {
         UILogger.LogError("Failed to get monitor power mode using DDC/CI");
         return MonitorPowerMode.Unknown;
      }
   }

   private static void SystemEvents_UserPreferenceChanging(object sender, UserPreferenceChangingEventArgs e)
   {
   }

#endif

   private static void SystemEvents_DisplaySettingsChanging(object sender, EventArgs e)
   {
   }

   private static void OnDisplaySettingsChanged(object sender, EventArgs e)
   {
      Info = null;
   }
}
