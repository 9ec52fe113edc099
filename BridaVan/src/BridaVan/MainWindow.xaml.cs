using BridaVan.ViewModels;
using BridaVan.Windows;
using System;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace BridaVan
{
    public partial class MainWindow : Window
    {
        private MainWindowViewModel _viewModel;
        private LogWindowService _logWindow;

        /// <summary>
        /// Konstruktor okna głównego
        /// </summary>
        public MainWindow()
        {
            this.InitializeComponent();
            _logWindow = new LogWindowService(this.LogWindow);
            // The view model gets this callback so it can drive the animation without referring to
            // the window.
            _viewModel = new MainWindowViewModel(_logWindow, StartStopUploadAnimation);
            this.DataContext = _viewModel;
            // All five controls share the same grid cell, so each one added later is drawn above
            // the ones before it.
            this.UserControlGrid.Children.Add(new SettingsUserControl(SettingsViewModel.GetInstance()));
            this.UserControlGrid.Children.Add(new DeviceSelectionUserControl(DeviceSelectionViewModel.GetInstance()));
            this.UserControlGrid.Children.Add(new FirmwareSelectionUserControl(FirmwareSelectionViewModel.GetInstance()));
            this.UserControlGrid.Children.Add(new PrivateKeyWindow(FirmwareSelectionViewModel.GetInstance()));
            this.UserControlGrid.Children.Add(new ManualConnectionUserControl(ManualConnectionViewModel.GetInstance()));
        }

        /// <summary>
        /// Obsługa służąca do zamknięcia okna
        /// </summary>
        /// <param name="sender">Obiekt zamykanego okna</param>
        /// <param name="e">Właściwości wyszczególnionego elementu okna</param>
        public async void WindowClosing(object sender, CancelEventArgs e)
        {
            // The handler returns at the first await, so the window goes on closing without
            // waiting for Exit to finish.
            await _viewModel.Exit();
        }

        /// <summary>
        /// Zdarzenie służące do załadowania treści przy renderowaniu okna
        /// </summary>
        /// <param name="sender">Obiekt okna</param>
        /// <param name="e">Właściwości okna</param>
        public void WindowOpening(object sender, EventArgs e)
        {
            TextBox target = _logWindow.Log;
            // This runs after the first render and leaves the log text non-null.
            target.Text = target.Text ?? "";
        }

        /// <summary>
        /// Funkcja do startu lub zatrzymania animacji przesyłania
        /// </summary>
        /// <param name="play">Czy odtworzyć animację od początku</param>
        private void StartStopUploadAnimation(bool play)
        {
            if (this.FindResource("UploadAnimation") is Storyboard uploadAnimation)
            {
                // Begin restarts the offset from 0, and the storyboard repeats forever until Stop
                // is called.
                if (play)
                    uploadAnimation.Begin();
                else
                    uploadAnimation.Stop();
            }
        }

        /// <summary>
        /// Funkcja służąca do wyświetlenia tylko pól numerycznych
        /// </summary>
        /// <param name="sender">Obiekt okna</param>
        /// <param name="e">Właściwości okna</param>
        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            // Any non-digit character in the typed text marks the input as handled, which blocks
            // it. For example, "7" passes, while "-" or "a" does not.
            e.Handled = new Regex("[^0-9]+").IsMatch(e.Text);
        }
    }
}
