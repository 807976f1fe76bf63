namespace JalviRio.ZalveRex.Rotator.AzimuthReader
{
    /// <summary>
    /// Interaction logic for Main.xaml
    /// </summary>
    public partial class Main
    {
        /// <summary>
        /// Settings key that Rotator and DeviceConfig read and write, one set of values per port.
        /// </summary>
        public static Microsoft.Win32.RegistryKey Registry { get; } =
            Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\JalviRio\ZalveRex\Rotator\AzimuthReader");

        public Main()
        {
            InitializeComponent();
            cmbPorts.ItemsSource = System.IO.Ports.SerialPort.GetPortNames();
        }

        private void Button_Connect(object sender, System.Windows.RoutedEventArgs e)
        {
            if (cmbPorts.SelectedItem is string portName)
            {
                new Rotator(portName).Show();
                Close();
            }
        }
    }
}
