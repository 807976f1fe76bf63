/*
 * Shows the azimuth reported by a device client on a dial, optionally corrected by the
 * compensation settings stored for its port. The constructor loads the settings, then creates the
 * client, subscribes to its connect, azimuth and disconnect events and connects. Each azimuth
 * event either passes the raw reading to the dial or runs it through Compensate, which maps it
 * piecewise linearly between reference readings. The settings button opens DeviceConfig and
 * reloads the settings when they are saved. Closing the window, after confirmation, disconnects
 * and shows a new Main window.
 */
using System.Collections.Generic;
using System.Linq;
using JalviRio.ZalveRex.Rotator.AzimuthReader.Classes;
using JalviRio.ZalveRex.Rotator.AzimuthReader.Client;

namespace JalviRio.ZalveRex.Rotator.AzimuthReader
{
    /// <summary>
    /// Interaction logic for Rotator.xaml
    /// </summary>
    public partial class Rotator
    {
        private Client.Client Device { get; set; }
        private string ComName { get; set; }
        /// <summary>
        /// Compensate maps entry i to a true azimuth of i times 45 degrees. With four positions
        /// only the even entries are used, each mapped to a multiple of 90.
        /// </summary>
        private int[] CompTable { get; set; }
        private bool CompEnabled { get; set; }
        private int CompCount { get; set; }

        public Rotator(string comName)
        {
            ComName = comName;
            InitializeComponent();
            // The dial stays hidden until the first azimuth arrives, and connecting or
            // disconnecting hides it again.
            rotatorDial.Visibility = System.Windows.Visibility.Hidden;
            new WindowResizer(this).addResizerRightDown(resizer);
            LoadComp();

            //start device client
            this.Device = new Client.Client(comName);
            Device.OnConnected += Device_OnConnected;
            Device.OnAzimuthChanged += Device_OnAzimuthChanged;
            Device.OnDisconnected += Device_OnDisconnected;
            Device.Connect();
        }

        private void LoadComp()
        {
            try
            {
                CompEnabled = (int)Main.Registry.GetValue(ComName + ".CompEnabled", 0) == 1;
                CompTable = (from it in (string[])Main.Registry.GetValue(ComName + ".CompTable", new[] { "0", "45", "90", "135", "180", "225", "270", "315" }) select int.Parse(it)).ToArray();
                CompCount = (int)Main.Registry.GetValue(ComName + ".CompCount", 8);
            }
            catch
            {
                CompEnabled = false;
                CompTable = new[] { 0, 45, 90, 135, 180, 225, 270, 315 };
                CompCount = 8;
            }
        }

        private void Device_OnAzimuthChanged(object sender, System.EventArgs e)
        {
            // The client passes the reading as the event sender, unboxed here as a short.
            rotatorDial.Visibility = System.Windows.Visibility.Visible;
            if (CompEnabled)
                rotatorDial.SetAzimuth(Compensate((short)sender));
            else
                rotatorDial.SetAzimuth((short)sender);
        }

        /// <summary>
        /// Each CorrPair maps a raw range From..To onto the true range Start..Start+singleSector.
        /// The result is Start + round((azimuth - From) * singleSector / (To - From)), and negative
        /// results are raised by 360. Example with the default eight-position table: raw 100 falls
        /// in 90..135 with Start 90, giving 90 + round(10 * 45 / 45) = 100.
        /// </summary>
        private short Compensate(short azimuth)
        {
            var references = new List<int>();
            // With eight positions every entry is taken. Otherwise every second one is taken, so
            // an eight-entry table yields entries 0, 2, 4 and 6.
            for (var index = 0; index < CompTable.Length; index += CompCount == 8 ? 1 : 2)
            {
                references.Add(CompTable[index]);
            }
            var tab = references.ToArray();
            var singleSector = CompCount == 4 ? 90M : 45M;

            var corrs = new List<CorrPair>();
            // At least two references are needed. The segments from the last reading to the first
            // are built only in the index 0 pass.
            for (var index = 0; index < tab.Length - 1; index++)
            {
                if (index == 0)
                {
                    // A first reading of exactly 0 needs no shifted copy, because the last segment
                    // can run from the last reading up to 360.
                    if (tab[index] == 0)
                    {
                        corrs.Add(new CorrPair { Start = 0, From = tab[index], To = tab[index + 1] });
                        corrs.Add(new CorrPair { Start = (int)(singleSector * (tab.Length - 1)), From = tab.Last(), To = 360 });
                    }
                    else
                        if (tab[index] > tab[index + 1])
                        {
                            // Here the first reading lies above the second, so 360 falls between
                            // them. The first segment is extended to 360 plus the second reading,
                            // and a copy shifted down by 360 with Start -360 covers raw values
                            // below the second reading. Example with four positions 350, 80, 170,
                            // 260: raw 20 falls in -10..80, giving -360 + 30 = -330, which becomes
                            // 30.
                            corrs.Add(new CorrPair { Start = 0, From = tab[index], To = 360 + tab[index + 1] });
                            corrs.Add(new CorrPair { Start = -360, From = tab[index] - 360, To = tab[index + 1] });
                            // In this case the last segment ends at the first reading without
                            // crossing 360.
                            corrs.Add(new CorrPair { Start = (int)(singleSector * (tab.Length - 1)), From = tab.Last(), To = tab[index] });
                        }
                        else
                        {
                            corrs.Add(new CorrPair { Start = 0, From = tab[index], To = tab[index + 1] });
                            // When the last reading lies above the first, the last segment crosses
                            // 360 and a copy of it shifted down by 360 covers raw values below the
                            // first reading. Example with table 10, 100, 190, 280: raw 5 falls in
                            // -80..10, giving -90 + 85 = -5, which becomes 355. Otherwise the
                            // crossing lies between two later readings, the last segment ends at
                            // the first reading and its copy lies below 0, where no reading falls.
                            var wrap = tab.Last() > tab[index] ? 360 : 0;
                            corrs.Add(new CorrPair { Start = (int)(singleSector * (tab.Length - 1)) - 360, From = tab.Last() - 360, To = tab[index] - 360 + wrap });
                            corrs.Add(new CorrPair { Start = (int)(singleSector * (tab.Length - 1)), From = tab.Last(), To = wrap + tab[index] });
                        }
                }
                else
                {
                    // A segment that crosses 360 has its To raised by 360, and a copy shifted down
                    // by 360 covers the raw values below its To.
                    var wrap = tab[index] > tab[index + 1] ? 360 : 0;
                    if (wrap > 0)
                        corrs.Add(new CorrPair { Start = (int)(singleSector * index) - 360, From = tab[index] - 360, To = tab[index + 1] });
                    corrs.Add(new CorrPair { Start = (int)(singleSector * index), From = tab[index], To = wrap + tab[index + 1] });
                }
            }

            // When two ranges share an end point, the one with the lower From comes first and
            // wins. With the default table, raw 45 takes 0..45 and gives 45, the same as 45..90
            // would.
            corrs = corrs.OrderBy(it => it.From).ToList();
            var corr = GetCorr(corrs, azimuth);
            // The sector width is divided by the raw width. Because singleSector is decimal, the
            // fraction is kept until the final rounding.
            var j = singleSector / (corr.To - corr.From);
            var f = (azimuth - corr.From) / singleSector;
            var sector = (int)System.Math.Round(f * j * singleSector) + corr.Start;
            // Only the copies shifted below 0 give negative results, and adding 360 brings them
            // back to the matching positive azimuth.
            return (short)(sector + (sector < 0 ? 360 : 0));
        }

        private CorrPair GetCorr(List<CorrPair> corrs, int azimuth)
        {
            // Both ends are inclusive. If no range contains the azimuth, FirstOrDefault returns
            // null.
            return corrs.Where(it => azimuth >= it.From && azimuth <= it.To).FirstOrDefault();
        }

        private void Device_OnDisconnected(object sender, System.EventArgs e)
        {
            rotatorDial.Visibility = System.Windows.Visibility.Hidden;
        }

        private void Device_OnConnected(object sender, System.EventArgs e)
        {
            rotatorDial.Visibility = System.Windows.Visibility.Hidden;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Answering No cancels the close, so the window and the connection stay open. Yes
            // disconnects and makes a new Main window the application's main window before this
            // one closes.
            if (System.Windows.MessageBox.Show("Are u sure you want to disconnect from the azimuth sensor?", "Disconnect",
                System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question, System.Windows.MessageBoxResult.Yes) ==
                System.Windows.MessageBoxResult.Yes)
            {
                Device.Disconnect();
                System.Windows.Application.Current.MainWindow = new Main();
                System.Windows.Application.Current.MainWindow.Show();
            }
            else
                e.Cancel = true;
        }

        private void Button_Close(object sender, System.Windows.RoutedEventArgs e)
        {
            Close();
        }

        private void Button_Minimize(object sender, System.Windows.RoutedEventArgs e)
        {
            this.WindowState = System.Windows.WindowState.Minimized;
        }

        private void btnMinimum_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.Width = this.MinWidth;
            this.Height = this.MinHeight;
        }

        private void Window_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
                this.DragMove();
        }

        private void Button_ToggleOnTop(object sender, System.Windows.RoutedEventArgs e)
        {
            // The pin image's opacity also holds the on-top state: 1 means pinned and 0.2 means
            // not pinned.
            pinImage.Opacity = pinImage.Opacity == 1 ? 0.2 : 1;
            this.Topmost = pinImage.Opacity == 1;
        }

        private void Window_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {

        }

        private void Button_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var dialog = new DeviceConfig(ComName);
            var topmost = this.Topmost;
            // Topmost is cleared while the modal dialog is open and restored afterwards, whatever
            // the result.
            this.Topmost = false;
            if (dialog.ShowDialog() == true)
            {
                // The reloaded settings apply from the next azimuth event, and the dial keeps its
                // current value until then.
                LoadComp();
            }
            this.Topmost = topmost;
        }

        /// <summary>
        /// Maps raw readings From..To onto true azimuths that begin at Start and span one sector.
        /// </summary>
        public class CorrPair
        {
            public int Start { get; set; }
            public int From { get; set; }
            public int To { get; set; }
        }
    }
}
