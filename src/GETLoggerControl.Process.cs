/*
 * Starts an external logger process that writes a timestamped CSV into the logs folder and streams
 * its stdout and stderr into the output box. Stop kills the process, and the Exited handler then
 * resets the buttons and refreshes the log list.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;

namespace ECUFlasher
{
    public partial class GETLoggerControl
    {
        /// <summary>
        /// Needs a selected config file and an existing executable. The sample rate is the first
        /// word of the selected item, so "500 Hz" gives 500. A parse failure lands in the catch
        /// below.
        /// </summary>
        private void StartLogging_Click(object s, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_selectedConfigFile))
            {
                MessageBox.Show("Please select a log config (.cfg) file first.",
                    "GET Logger", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!File.Exists(_me7LoggerExe))
            {
                MessageBox.Show($"ME7Logger.exe not found:\n{_me7LoggerExe}",
                    "GET Logger", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            try
            {
                bool useHW = cmbInterface.SelectedIndex == 0;
                string itemSR = (cmbSampleRate.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "500 Hz";
                int sr = int.Parse(itemSR.Split(' ')[0]);
                string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                string outFile = Path.Combine(_logsFolder, $"log_{stamp}.csv");
                string comPort = (cmbComPort.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "COM2";

                string args;
                // Interface index 0 uses the "-f" form; any other index passes the selected serial
                // port with "-p".
                if (!useHW)
                    args = "-p " + comPort + " -s " + sr + " -o \"" + outFile + "\" \"" + _selectedConfigFile + "\"";
                else
                    args = "-f -s " + sr + " -o \"" + outFile + "\" \"" + _selectedConfigFile + "\"";

                AppendOutput("\r\n[GET Logger] " + args + "\r\n");

                lblStatus.Content = "Logging...";
                var psi = new ProcessStartInfo
                {
                    FileName = _me7LoggerExe,
                    Arguments = args,
                    WorkingDirectory = _me7LoggerDir,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };

                // Only the old Process object is disposed; a previous session that is still
                // running is not stopped.
                _loggerProcess?.Dispose();
                _loggerProcess = new Process { StartInfo = psi, EnableRaisingEvents = true };
                _loggerProcess.OutputDataReceived += (o, a) =>
                {
                    // Output events arrive on worker threads, so the text is marshalled to the UI
                    // thread.
                    if (a.Data != null) Dispatcher.Invoke(new Action(() => AppendOutput(a.Data + "\r\n")));
                };
                _loggerProcess.ErrorDataReceived += (o, a) =>
                {
                    if (a.Data != null) Dispatcher.Invoke(new Action(() => AppendOutput(a.Data + "\r\n")));
                };
                // EnableRaisingEvents makes this fire. The log list refresh picks up the CSV just
                // written.
                _loggerProcess.Exited += (o, a) =>
                {
                    Dispatcher.Invoke(new Action(() =>
                    {
                        btnStartLog.IsEnabled = true;
                        btnStopLog.IsEnabled = false;
                        lblStatus.Content = "Stopped";
                        AppendOutput("\r\n[GET Logger] Session ended.\r\n");
                        RefreshLogFiles();
                    }));
                };

                _loggerProcess.Start();
                // Asynchronous reads must begin after Start, or no output events are raised.
                _loggerProcess.BeginOutputReadLine();
                _loggerProcess.BeginErrorReadLine();
                btnStartLog.IsEnabled = false;
                btnStopLog.IsEnabled = true;
            }
            catch (Exception ex)
            {
                AppendOutput($"[GET Logger] Failed: {ex.Message}\r\n");
                lblStatus.Content = "Error";
            }
        }

        private void StopLogging_Click(object s, RoutedEventArgs e)
        {
            // Errors are ignored when the process has already exited or was never started.
            try { _loggerProcess?.Kill(); } catch { }
        }

        private void AppendOutput(string t) { txtOutput.AppendText(t); txtOutput.ScrollToEnd(); }
    }
}
