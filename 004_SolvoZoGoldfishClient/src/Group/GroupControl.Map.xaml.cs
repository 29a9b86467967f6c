/*
 * Plots the positions of the control's measurements on a map shown in a web browser control,
 * driving it through script calls. RenderMapPointsAsync first scans the measurements and keeps
 * those with a position, tracking their bounding box. It then polls the page until the map reports
 * ready. If there is at least one position, it either centres and zooms on a single spot or fits
 * the view to the box. Finally it adds one marker per position.
 */
using SolvoZo.Betta;
using Newtonsoft.Json;
using System;
using System.Windows.Controls;
using SolvoZo.Betta.Data;
using System.Collections.Generic;
using SolvoZo.Goldfish.Data;
using SolvoZo.Squid.Languages;
using System.Windows;
using SolvoZo.Betta.Data.Calculation;
using SolvoZo.GUILibrary;
using SolvoZo.GUILibrary.Resources;
using System.Runtime.InteropServices;
using System.Windows.Markup;
using System.Windows.Threading;
using System.Threading.Tasks;

namespace SolvoZo.Goldfish.Client.Group
{
    /// <summary>
    /// Interaction logic for GroupControl.xaml
    /// </summary>
    public partial class GroupControl : System.Windows.Controls.UserControl
    {
        private async Task RenderMapPointsAsync()
        {
            // Bounds start at opposite extremes so the first position sets both min and max; for a
            // single point at 52.1, 4.3, minLat = maxLat = 52.1 and minLong = maxLong = 4.3.
            decimal minLat = decimal.MaxValue, maxLat = decimal.MinValue;
            decimal minLong = decimal.MaxValue, maxLong = decimal.MinValue;

            var validPoints = new List<(string Name, GpsPosition Pos)>();
            foreach (var meas in measurements)
            {
                var pos = meas.Position;
                // Measurements without a position affect neither the bounds nor the markers.
                if (pos is null) continue;

                if (pos.Latitude > maxLat) maxLat = pos.Latitude;
                if (pos.Longitude > maxLong) maxLong = pos.Longitude;
                if (pos.Latitude < minLat) minLat = pos.Latitude;
                if (pos.Longitude < minLong) minLong = pos.Longitude;

                // The marker label is the measurement's ToString text.
                validPoints.Add((meas.ToString(), pos));
            }

            // A COMException from any script call ends rendering silently, and markers already
            // added stay on the map.
            try
            {
                // wait until the basemap has loaded and the global functions are available
                while (true)
                {
                    // Polls every 100 ms until the script returns true; a false or non-boolean
                    // result waits another round.
                    var ready = webMap.InvokeScript("isMapReady");
                    // InvokeScript returns object, so the type is checked before unboxing.
                    if (ready is bool && (bool)ready)
                        break;

                    await System.Threading.Tasks.Task.Delay(100);
                }

                // With no positioned measurements, no view or marker calls are made.
                if (validPoints.Count > 0)
                {
                    // Equal min and max means the box has no extent, so the view is centred on the
                    // point with a fixed zoom of 14 instead of being fitted.
                    if (minLat == maxLat && minLong == maxLong)
                    {
                        // single marker (or all points identical)
                        webMap.InvokeScript("setCenter", (double)minLat, (double)minLong);

                        // A half-second pause separates centring from zooming.
                        await System.Threading.Tasks.Task.Delay(500);

                        webMap.InvokeScript("setZoom", 14);
                    }
                    else
                    {
                        // Decimal coordinates are cast to double for the script call; the minimum
                        // corner is passed first, then the maximum corner.
                        webMap.InvokeScript("setView", (double)minLat, (double)minLong, (double)maxLat, (double)maxLong);
                    }
                    foreach (var (name, pos) in validPoints)
                    {
                        // Markers are added only after the view has been set.
                        webMap.InvokeScript("addMarker", (double)pos.Latitude, (double)pos.Longitude, name);
                    }
                }
            }
            catch (COMException)
            {
                // WebBrowser not ready / IE engine quirks – ignore
            }
        }
    }
}
