namespace JalviRio.ZalveRex.Rotator.AzimuthReader
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App
    {
    }
}
