/*
 * Creates the application and, for each CreateWindow call, one window titled JalraFen that hosts a
 * new MainPage and cannot shrink below 720 by 480.
 */
#pragma warning disable CS0108
using Microsoft.Maui;
using Microsoft.Maui.Controls;
namespace JalraFen.Desktop
{
    public partial class App : global::Microsoft.Maui.Controls.Application
    {
        public App()
        {
            InitializeComponent();
        }
        protected override Window CreateWindow(IActivationState? activationState)
        {
            return new Window(new MainPage())
            {
                Title = "JalraFen",
                MinimumWidth = 720,
                MinimumHeight = 480,
            };
        }
    }
}

#pragma warning restore CS0108
