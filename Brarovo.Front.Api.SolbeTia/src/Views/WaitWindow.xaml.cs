/*
 * Shows a message with a close button, and when it loads it brings a matching window to the
 * foreground before activating itself. The matching window is either one titled like this window
 * or one owned by the host process. Pressing close runs the caller's callback, logs any exception
 * it throws and closes the window in every case.
 */
using Brarovo.Front.Api.SolbeTia;
using Brarovo.Front.Api.Plugins.Common.Logger;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;

namespace Brarovo.Front.Api.SolbeTia.Views
{
    /// <summary>
    /// Логика взаимодействия для Wait.xaml
    /// </summary>
    public partial class WaitWindow : Window
    {
        private static readonly PluginLogger _logger = new PluginLogger("WaitWindow");

        /// <summary>
        /// Laid out to match the Win32 RECT that GetWindowRect fills, so the field order Left, Top,
        /// Right, Bottom must not change.
        /// </summary>
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        private List<IDisposable> disposables = new List<IDisposable>();
        Action on_close_command;
        public WaitWindow(string message, Action on_close_command)
        {
            InitializeComponent();
            Loaded += CardWindow_Loaded;

            txtHeader.Text = message;
            this.on_close_command = on_close_command;
        }

        private void CardWindow_Loaded(object sender, RoutedEventArgs e)
        {
            TopMostWindow(this.Title);
            this.Activate();
        }

        private void closeBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                on_close_command?.Invoke();
            }
            catch (Exception ex)
            {
                _logger.Error("Error while handling wait window close", ex);
            }
            finally
            {
                // Runs in finally, so the window closes even when the callback throws; that
                // exception is logged and not rethrown.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    this.Close();
                });
            }
        }

        private void TopMostWindow(string name)
        {
            var hwnd = IntPtr.Zero;
            var processes = Process.GetProcesses();
            // Every process is disposed by the using block, and only the IntPtr value of the
            // handle is kept. The first process with a non-empty main window title wins if that
            // title equals this window's title or the process is the host.
            foreach (var p in processes)
            {
                using (p)
                {
                    if (!String.IsNullOrEmpty(p.MainWindowTitle))
                    {
                        if (p.MainWindowTitle == name || p.ProcessName == "Brarovo.Front.Api.Host")
                        {
                            hwnd = p.MainWindowHandle;
                            NativeMethods.AllowSetForegroundWindow(p.Id);
                            break;
                        }
                    }
                }
            }

            if (hwnd != IntPtr.Zero)
            {
                RECT rct;
                NativeMethods.GetWindowRect(hwnd, out rct);
                // Centre of the found window: Left 100 and Right 500 give x = 100 + 400 / 2 = 300.
                // The point is only written to the log.
                var x = rct.Left + ((rct.Right - rct.Left) / 2);
                var y = rct.Top + ((rct.Bottom - rct.Top) / 2);
                _logger.Info($"x '{x}' y '{y}'");
                NativeMethods.SetForegroundWindow(hwnd);
            }
        }
    }
}
