namespace JalviRio.ZalveRex.Rotator.AzimuthReader.Classes
{
    /// <summary>
    /// Resizes a window that has no border by dragging one of its elements.
    /// </summary>
    public class WindowResizer
    {
        private System.Windows.Window Window { get; set; }

        public WindowResizer(System.Windows.Window window)
        {
            Window = window;
        }

        /// <summary>
        /// Dragging the element with the left mouse button moves the window's bottom-right corner.
        /// </summary>
        public void addResizerRightDown(System.Windows.FrameworkElement element)
        {
            element.MouseLeftButtonDown += (sender, e) => element.CaptureMouse();
            element.MouseLeftButtonUp += (sender, e) => element.ReleaseMouseCapture();
            element.MouseMove += (sender, e) =>
            {
                if (element.IsMouseCaptured)
                {
                    var position = e.GetPosition(Window);
                    Window.Width = System.Math.Max(position.X, Window.MinWidth);
                    Window.Height = System.Math.Max(position.Y, Window.MinHeight);
                }
            };
        }
    }
}
