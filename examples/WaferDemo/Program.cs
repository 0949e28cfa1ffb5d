using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using BitWaferMap;
using VisionCore;
using WaferUltraFinal;

namespace WaferDemo
{
    /// <summary>
    /// Plays the host program: one window with the four controls side by side in a 2 x 2 grid.
    /// </summary>
    public static class Program
    {
        private const string MapName = "SORT_MAP_CORE_0";
        private const int Radius = 12;

        [STAThread]
        public static void Main()
        {
            // The vision core's stand-in owns the map that the ImageViewer reads.
            using var producer = new FrameProducer(MapName);

            var fastPanel = new FastWaferPanel { StatisticsModel = 1 };
            var waferPanel = new WaferPanel();
            var viewer = new ImageViewer();
            var waferControl = new WaferControl();

            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            UIElement[] controls = { fastPanel, waferPanel, viewer, waferControl };
            for (int i = 0; i < controls.Length; i++)
            {
                Grid.SetRow(controls[i], i / 2);
                Grid.SetColumn(controls[i], i % 2);
                grid.Children.Add(controls[i]);
            }

            var window = new Window { Title = "WaferDemo", Width = 1280, Height = 900, Content = grid };
            // The panels fit their view to the dies when Dies is set, so they need their size first.
            window.Loaded += (_, _) =>
            {
                var dies = new List<IDieInfo>();
                var items = new ObservableCollection<Die>();
                var random = new Random();
                for (int y = -Radius; y <= Radius; y++)
                {
                    for (int x = -Radius; x <= Radius; x++)
                    {
                        if (x * x + y * y > Radius * Radius)
                            continue;
                        dies.Add(new DieInfo
                        {
                            X = x,
                            Y = y,
                            Row = y + Radius,
                            Col = x + Radius,
                            BinCode = DieStatusHelper.NextBin().ToString(),
                            Status = DieStatusHelper.Random()
                        });
                        // Setting IsGood also gives the die its brush.
                        items.Add(new Die { X = x, Y = y, IsGood = random.Next(10) > 0 });
                    }
                }

                fastPanel.Dies = dies;
                waferPanel.Dies = dies;
                waferControl.Dies = items;
                viewer.DoBitPipe(MapName).AddBinarization(100, 255);
            };
            new Application().Run(window);
        }
    }
}
