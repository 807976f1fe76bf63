/*
 * Dialog that edits the compensation settings for one port, kept in Main.Registry under the port
 * name plus ".CompEnabled", ".CompTable" and ".CompCount". The constructor loads the settings and
 * copies them into the checkbox, the position combo and the grid of text boxes. Each box's edits
 * flow back into CompTable when it loses focus. Saving writes all three values and sets
 * DialogResult to true, and cancelling sets it to false. The reset button restores the defaults in
 * memory only.
 */
using System.Linq;
using System.Windows.Input;
using JalviRio.ZalveRex.Rotator.AzimuthReader.Controls;
using System.Windows.Controls;

namespace JalviRio.ZalveRex.Rotator.AzimuthReader
{
    /// <summary>
    /// Interaction logic for DeviceConfig.xaml
    /// </summary>
    public partial class DeviceConfig
    {
        /// <summary>
        /// Guards TextBox_LostFocus. It is false while RefreshControls fills the boxes, so filling
        /// them never writes into CompTable.
        /// </summary>
        private bool Initialized { get; set; }
        private string PortName { get; set; }
        /// <summary>
        /// Box i of the grid, counted in child order, shows and writes entry i, so the table needs
        /// at least as many entries as the grid has text boxes.
        /// </summary>
        private int[] CompTable { get; set; }
        private bool CompEnabled { get; set; }
        private int CompCount { get; set; }

        public DeviceConfig(string portName)
        {
            PortName = portName;
            InitializeComponent();
            LoadComp();
            RefreshControls();
        }

        private void LoadComp()
        {
            // Any failure, such as a missing or differently typed registry value or a table entry
            // that is not a number, resets all three settings to the defaults below.
            try
            {
                CompEnabled = (int)Main.Registry.GetValue(PortName + ".CompEnabled", 0) == 1;
                CompTable = (from it in (string[])Main.Registry.GetValue(PortName + ".CompTable", new[] { "0", "45", "90", "135", "180", "225", "270", "315" }) select int.Parse(it)).ToArray();
                CompCount = (int)Main.Registry.GetValue(PortName + ".CompCount", 8);
            }
            catch
            {
                CompEnabled = false;
                CompTable = new[] { 0, 45, 90, 135, 180, 225, 270, 315 };
                CompCount = 8;
            }
        }

        private void RefreshControls()
        {
            Initialized = false;
            //CorrectionEnabled
            chkActive.IsChecked = CompEnabled;

            // Combo index 1 means eight positions and index 0 means four, so any CompCount other
            // than 8 is shown as four.
            cmbPositions.SelectedIndex = CompCount == 8 ? 1 : 0;

            //RefreshCorrectionView
            var textBoxes = correctionGrid.Children.OfType<TextBox>().ToList();
            foreach (var it in textBoxes)
            {
                it.Text = CompTable[textBoxes.IndexOf(it)].ToString();
            }
            // This runs while Initialized is still false, so its LostFocus calls do nothing and
            // only visibility is set.
            ResetView();

            Initialized = true;
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        private void Button_Close(object sender, System.Windows.RoutedEventArgs e)
        {
            Close();
        }

        private void Button_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Main.Registry.SetValue(PortName + ".CompEnabled", chkActive.IsChecked == true ? 1 : 0);
            // Only 4 or 8 can be stored here. CompTable is written in full, including entries
            // whose boxes are hidden.
            Main.Registry.SetValue(PortName + ".CompCount", cmbPositions.SelectedIndex == 0 ? 4 : 8);
            Main.Registry.SetValue(PortName + ".CompTable", CompTable.Select(it => it.ToString()).ToArray());
            DialogResult = true;
        }

        private void Button_Click_1(object sender, System.Windows.RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void TextBox_LostFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            if (Initialized)
            {
                var txbx = (TextBox)sender;
                // Tag holds the box's fallback value as a string. Text that does not parse as an
                // integer, such as "4x", stores that fallback value instead.
                var originalValue = int.Parse((string)txbx.Tag);
                var textBoxes = correctionGrid.Children.OfType<TextBox>().ToList();
                CompTable[textBoxes.IndexOf(txbx)] = int.TryParse(txbx.Text, out var val) ? val : originalValue;
            }
        }

        private void TextBox_GotFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            ((TextBox)sender).SelectAll();
        }

        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Return moves focus to the next control, except on p88, where it jumps to p14.
                if (sender == p88) p14.Focus();
                else MoveToNextUIElement(e);
            }
        }

        void MoveToNextUIElement(KeyEventArgs e)
        {
            var request = new TraversalRequest(FocusNavigationDirection.Next);
            var elementWithFocus = Keyboard.FocusedElement as System.Windows.UIElement;
            if (elementWithFocus != null && elementWithFocus.MoveFocus(request))
                e.Handled = true;
        }

        private void cmbPositions_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            ResetView();
        }

        private void ResetView()
        {
            var count = cmbPositions.SelectedIndex;
            var textBoxes = correctionGrid.Children.OfType<TextBox>();
            foreach (var it in textBoxes)
            {
                // Commits each box's current text first, so values typed before switching to four
                // positions are kept in CompTable.
                TextBox_LostFocus(it, new System.Windows.RoutedEventArgs());
                // With four positions (index 0) only boxes whose Name ends in "4" stay visible.
                // With eight, every box is shown.
                it.Visibility = count == 1 || (count == 0 && it.Name.EndsWith("4")) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
                // This changes only the text. CompTable takes the new value on a later LostFocus
                // or ResetView.
                if (it.Visibility == System.Windows.Visibility.Hidden && it.Text == "0")
                {
                    var originalValue = int.Parse((string)it.Tag);
                    it.Text = originalValue.ToString();
                }
            }
        }

        private void Button_Click_2(object sender, System.Windows.RoutedEventArgs e)
        {
            // These defaults stay in memory and reach the registry only if the save button is
            // pressed.
            CompEnabled = false;
            CompTable = new[] { 0, 45, 90, 135, 180, 225, 270, 315 };
            CompCount = 8;
            RefreshControls();
        }
    }
}
