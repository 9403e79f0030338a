/*
 * A WPF window that shows a wait message and a close button. On load it finds the first process
 * with a non-empty main window title that either matches this window's Title or is the host
 * process. It lets that process set the foreground window and brings its main window forward. The
 * close button runs the caller's callback, then closes the window even if the callback throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using Brarovo.Front.Api.SolbeTia.Logger;

namespace Brarovo.Front.Api.SolbeTia.Views
{
    public partial class WaitWindow : Window
    {
        private readonly List<IDisposable> disposables = new List<IDisposable>();

        private Action on_close_command;
        private static readonly PluginLogger _logger = new PluginLogger(nameof(WaitWindow));

        public WaitWindow(string message, Action on_close_command)
        {
            InitializeComponent();
            Loaded += CardWindow_Loaded;

            txtHeader.Text = message;

            this.on_close_command = on_close_command;
        }

        private void CardWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Title is compared with other processes' main window titles to choose which window
            // comes forward.
            TopMostWindow(Title);
            Activate();
        }

        private void closeBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                on_close_command?.Invoke();
            }
            catch (Exception ex)
            {
                _logger.Error("Error while handling wait window close", ex, nameof(closeBtn_Click));
            }
            finally
            {
                // Close runs through the application dispatcher, so it happens on the UI thread.
                // Invoke waits until it has finished.
                Application.Current.Dispatcher.Invoke(delegate
                {
                    Close();
                });
            }
        }

        private void TopMostWindow(string name)
        {
            var intPtr = IntPtr.Zero;

            var processes = Process.GetProcesses();
            foreach (var process in processes)
            {
                // Each Process is disposed when its iteration ends, including the chosen one,
                // because only its handle and id are kept.
                using (process)
                {
                    // Processes with no visible main window have an empty title and are skipped.
                    if (string.IsNullOrEmpty(process.MainWindowTitle))
                    {
                        continue;
                    }

                    // A process is skipped only when both its title and its name fail to match, so
                    // either match selects it.
                    if (process.MainWindowTitle != name && process.ProcessName != "Brarovo.Front.Api.Host")
                    {
                        continue;
                    }

                    intPtr = process.MainWindowHandle;
                    // Win32 call that gives this process the right to set the foreground window.
                    NativeMethods.AllowSetForegroundWindow(process.Id);
                    break;
                }
            }

            if (intPtr != IntPtr.Zero)
            {
                RECT rect;
                NativeMethods.GetWindowRect(intPtr, out rect);
                // Centre of the found window, for example Left 100 and Right 500 give x 300. The
                // value is only logged.
                var x = rect.Left + (rect.Right - rect.Left) / 2;
                var y = rect.Top + (rect.Bottom - rect.Top) / 2;
                _logger.Info($"x '{x}' y '{y}'", nameof(TopMostWindow));
                NativeMethods.SetForegroundWindow(intPtr);
            }
        }

        /// <summary>
        /// Mirrors the Win32 RECT that GetWindowRect fills: the window's edges in screen
        /// coordinates.
        /// </summary>
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
    }
}
