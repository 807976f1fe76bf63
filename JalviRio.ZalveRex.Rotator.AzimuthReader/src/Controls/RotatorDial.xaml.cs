namespace JalviRio.ZalveRex.Rotator.AzimuthReader.Controls
{
    /// <summary>
    /// Interaction logic for RotatorDial.xaml
    /// </summary>
    public partial class RotatorDial
    {
        public RotatorDial()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Turns the needle to the heading (0 at the top, clockwise) and shows it in degrees.
        /// </summary>
        public void SetAzimuth(short azimuth)
        {
            needleRotation.Angle = azimuth;
            txtAzimuth.Text = azimuth + "°";
        }
    }
}
