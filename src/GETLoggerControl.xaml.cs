/*
 * Main part of the logger control. It holds the state shared with the other parts: parsed rows,
 * channels, resolved column names, view and data ranges, drag state and the logger process. On
 * Loaded it sets up paths, restores the saved config file and interface, and hooks saving. It also
 * handles loading and clearing the comparison log, PNG export, and the log file list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Path = System.IO.Path;

namespace ECUFlasher
{
    public partial class GETLoggerControl : UserControl
    {
        private Process _loggerProcess = null;
        private string _logsFolder;
        private string _me7LoggerExe;
        private string _me7LoggerDir;
        private string _selectedConfigFile = null;

        private List<LogChannel> _channels = new();
        private List<Dictionary<string, double>> _rows = new();
        /// <summary>
        /// Defaults until a log is loaded; LoadCsv replaces them with the names found in the file.
        /// </summary>
        private string _timeCol = "TIME", _rpmCol = "EngineSpeed";

        // Comparison log
        private List<Dictionary<string, double>> _rows2 = null;
        /// <summary>
        /// Comparison log columns, set by LoadComparisonLog_Click. Boost, AFR and load lookups on
        /// the comparison still use the primary names below.
        /// </summary>
        private string _timeCol2 = "TIME", _rpmCol2 = "EngineSpeed";
        private string _compareFileName = null;
        private string _gearCol = "SelectedGear", _boostActCol = "BoostPressureActual";
        private string _boostDesCol = "BoostPressureDesired", _baroCol = "BaroPressure";
        private string _wbafrCol = "WBAFR", _loadCol = "EngineLoad";
        /// <summary>
        /// Either 0.8 or 80, chosen by LoadCsv from the peak load.
        /// </summary>
        private double _loadThreshold = 0.8;
        /// <summary>
        /// Empty means the time axis; otherwise it holds the rpm column name.
        /// </summary>
        private string _xAxisCol = "";
        /// <summary>
        /// -1 means all gears.
        /// </summary>
        private int _gearFilter = -1;

        // Chart
        private double _viewXMin, _viewXMax, _dataXMin, _dataXMax;
        private bool _hasDrag = false;
        private System.Windows.Point _dragStart;
        private double _dragViewStart;
        private Line _crosshairLine;

        /// <summary>
        /// Pixel margins around the plot area, left wide enough for the y labels.
        /// </summary>
        private const double PAD_L = 60, PAD_R = 15, PAD_T = 15, PAD_B = 35;

        private static readonly System.Windows.Media.Color[] Palette = new[]
        {
            System.Windows.Media.Color.FromRgb(255,224,0),
            System.Windows.Media.Color.FromRgb(0,200,255),
            System.Windows.Media.Color.FromRgb(255,80,80),
            System.Windows.Media.Color.FromRgb(80,255,120),
            System.Windows.Media.Color.FromRgb(255,140,0),
            System.Windows.Media.Color.FromRgb(180,80,255),
            System.Windows.Media.Color.FromRgb(80,255,220),
            System.Windows.Media.Color.FromRgb(255,180,180),
            System.Windows.Media.Color.FromRgb(160,255,80),
            System.Windows.Media.Color.FromRgb(255,80,200),
            System.Windows.Media.Color.FromRgb(255,255,120),
            System.Windows.Media.Color.FromRgb(120,200,255),
        };

        public GETLoggerControl()
        {
            InitializeComponent();
            // Paths and settings are set up on Loaded, after the named elements exist.
            this.Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                string appDir = AppDomain.CurrentDomain.BaseDirectory;
                // The logger lives under the application's base directory.
                _me7LoggerDir = Path.Combine(appDir, "me7logger");
                _me7LoggerExe = Path.Combine(_me7LoggerDir, "bin", "ME7Logger.exe");

                // Use user's documents folder for logs - writable without admin rights
                string docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                _logsFolder = Path.Combine(docs, "GET Flasher", "Logs");
                // Creates the folder when missing and does nothing when it already exists.
                Directory.CreateDirectory(_logsFolder);

                AppendOutput(File.Exists(_me7LoggerExe) ?
                    $"[GET Logger] Ready. Logs -> {_logsFolder}\r\n" :
                    "[GET Logger] WARNING: ME7Logger.exe not found.\r\n");

                RefreshLogFiles();
                RefreshComPorts();

                // Load saved settings
                LoadSavedLoggerSettings();

                // Save settings when things change
                // Unsubscribing first keeps a repeated Loaded event from attaching the handler
                // twice.
                cmbInterface.SelectionChanged -= Interface_SelectionChanged;
                cmbInterface.SelectionChanged += Interface_SelectionChanged;
            }
            catch (Exception ex)
            {
                AppendOutput($"[GET Logger] Startup error: {ex.Message}\r\n");
            }
        }

        private void LoadSavedLoggerSettings()
        {
            try
            {
                // Restore last config file
                string lastCfg = Properties.Settings.Default.LastLogConfigFile;
                // A saved path whose file no longer exists is ignored.
                if (!string.IsNullOrEmpty(lastCfg) && File.Exists(lastCfg))
                {
                    _selectedConfigFile = lastCfg;
                    txtConfigFile.Text = Path.GetFileName(lastCfg);
                }

                // Restore interface selection
                int savedIface = Properties.Settings.Default.LastLogInterface;
                // An out-of-range saved index is ignored.
                if (savedIface >= 0 && savedIface < cmbInterface.Items.Count)
                    cmbInterface.SelectedIndex = savedIface;
            }
            catch { }
        }

        /// <summary>
        /// A null config is stored as an empty string; failures are swallowed.
        /// </summary>
        public void SaveLoggerSettings()
        {
            try
            {
                Properties.Settings.Default.LastLogConfigFile = _selectedConfigFile ?? "";
                Properties.Settings.Default.LastLogInterface = cmbInterface.SelectedIndex;
                Properties.Settings.Default.Save();
            }
            catch { }
        }

        /// <summary>
        /// Keeps the previous selection if that port still exists, otherwise selects the first.
        /// Names sort as strings, so "COM10" comes before "COM2".
        /// </summary>
        private void RefreshComPorts()
        {
            try
            {
                string current = (cmbComPort.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString();
                cmbComPort.Items.Clear();
                string[] ports = SerialPort.GetPortNames().OrderBy(x => x).ToArray();
                foreach (string port in ports)
                {
                    var item = new System.Windows.Controls.ComboBoxItem { Content = port };
                    cmbComPort.Items.Add(item);
                    if (port == current)
                        cmbComPort.SelectedItem = item;
                }
                if (cmbComPort.SelectedItem == null && cmbComPort.Items.Count > 0)
                    cmbComPort.SelectedIndex = 0;
            }
            catch { }
        }

        private void ComPort_DropDownOpened(object s, EventArgs e) => RefreshComPorts();

        private void Interface_SelectionChanged(object s, SelectionChangedEventArgs e) => SaveLoggerSettings();

        private void BrowseConfig_Click(object s, RoutedEventArgs e)
        {
            // Opens in the logger's "logs" subfolder when it exists, otherwise in the log folder.
            string start = Path.Combine(_me7LoggerDir, "logs");
            if (!Directory.Exists(start)) start = _logsFolder;

            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Select ME7Logger Config File",
                Filter = "Config files (*.cfg)|*.cfg|All files (*.*)|*.*",
                InitialDirectory = start
            };
            if (dlg.ShowDialog() == true)
            {
                _selectedConfigFile = dlg.FileName;
                txtConfigFile.Text = Path.GetFileName(_selectedConfigFile);
                SaveLoggerSettings();
            }
        }

        private void LoadComparisonLog_Click(object s, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Open Comparison Log CSV",
                Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
                InitialDirectory = _logsFolder
            };
            if (!dlg.ShowDialog().GetValueOrDefault()) return;
            try
            {
                // ParseLogCsv throws on bad files, and the catch below reports it without changing
                // the current comparison.
                var (rows, timeCol, rpmCol) = ParseLogCsv(dlg.FileName);
                _rows2 = rows;
                _timeCol2 = timeCol;
                _rpmCol2 = string.IsNullOrEmpty(rpmCol) ? timeCol : rpmCol;

                // Compute all calculated channels for comparison log - same as main log
                ComputeCalcChannelsForComparisonLog();

                _compareFileName = Path.GetFileName(dlg.FileName);
                txtCompareFileName.Text = _compareFileName;
                btnClearCompare.Visibility = Visibility.Visible;
                RunAnalysis();
                RedrawChart();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Could not load comparison log: {ex.Message}", "GET Flasher", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void ClearComparisonLog_Click(object s, RoutedEventArgs e)
        {
            _rows2 = null;
            _compareFileName = null;
            txtCompareFileName.Text = "";
            btnClearCompare.Visibility = Visibility.Collapsed;
            RunAnalysis();
            RedrawChart();
        }

        /// <summary>
        /// Applies the same derivations as AddCalcChannels to _rows2 but adds no channel entries. A
        /// comparison series is drawn only when a primary channel with the same name is visible.
        /// The target-AFR column is searched across all keys seen in the rows, in first-seen order.
        /// </summary>
        private void ComputeCalcChannelsForComparisonLog()
        {
            if (_rows2 == null || _rows2.Count == 0) return;

            if (_rows2.Any(r => r.ContainsKey(_boostActCol) && r.ContainsKey(_baroCol)))
                foreach (var r in _rows2)
                    if (r.ContainsKey(_boostActCol) && r.ContainsKey(_baroCol))
                        r["BoostActual_PSI"] = (r[_boostActCol] - r[_baroCol]) / 68.948;

            if (_rows2.Any(r => r.ContainsKey(_boostDesCol) && r.ContainsKey(_baroCol)))
                foreach (var r in _rows2)
                    if (r.ContainsKey(_boostDesCol) && r.ContainsKey(_baroCol))
                        r["BoostDesired_PSI"] = (r[_boostDesCol] - r[_baroCol]) / 68.948;

            // Only values strictly between 0 and 5 are multiplied by 14.7.
            string targetAfrCol = _rows2.SelectMany(r => r.Keys).Distinct().FirstOrDefault(h =>
                h.Equals("TargetAFRDriverRequest", StringComparison.OrdinalIgnoreCase) ||
                h.ToLower().Contains("targetafr") || h.ToLower() == "lamfa_w" || h.ToLower() == "lamfa");

            if (targetAfrCol != null)
                foreach (var r in _rows2)
                    if (r.ContainsKey(targetAfrCol) && r[targetAfrCol] > 0 && r[targetAfrCol] < 5.0)
                        r["TargetAFR"] = r[targetAfrCol] * 14.7;

            if (_rows2.Any(r => r.ContainsKey(_rpmCol2) && r.ContainsKey(_timeCol2)))
                CalcPowerChannelsFor(_rows2, _rpmCol2, _timeCol2, false);
        }

        private void ExportGraph_Click(object s, RoutedEventArgs e)
        {
            if (_rows.Count == 0) { MessageBox.Show("Load a log first."); return; }
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Export Graph",
                Filter = "PNG image (*.png)|*.png",
                FileName = "GET_Logger_Graph_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".png"
            };
            if (!dlg.ShowDialog().GetValueOrDefault()) return;
            try
            {
                // Paints the panel through a VisualBrush into a 96 dpi bitmap at its current size.
                // A zero-size panel makes the bitmap constructor throw, which the catch reports.
                var visual = graphExportPanel;
                var bounds = VisualTreeHelper.GetDescendantBounds(visual);
                double w = visual.ActualWidth, h = visual.ActualHeight;
                var rtb = new RenderTargetBitmap((int)w, (int)h, 96, 96, PixelFormats.Pbgra32);
                var dv = new DrawingVisual();
                using (var dc = dv.RenderOpen())
                {
                    var vb = new VisualBrush(visual);
                    dc.DrawRectangle(vb, null, new System.Windows.Rect(new System.Windows.Point(0, 0), new System.Windows.Size(w, h)));
                }
                rtb.Render(dv);
                var enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(rtb));
                using var fs = new FileStream(dlg.FileName, FileMode.Create);
                enc.Save(fs);
                MessageBox.Show($"Graph exported to:\n{dlg.FileName}", "GET Flasher", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) { MessageBox.Show($"Failed to export graph: {ex.Message}", "GET Flasher", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private void RefreshLogFiles()
        {
            try
            {
                lstLogFiles.Items.Clear();
                if (!Directory.Exists(_logsFolder)) return;
                // Newest files come first, by last write time.
                foreach (string f in Directory.GetFiles(_logsFolder, "*.csv")
                    .OrderByDescending(f => File.GetLastWriteTime(f)))
                    lstLogFiles.Items.Add(Path.GetFileName(f));
            }
            catch { }
        }

        private void RefreshLogs_Click(object s, RoutedEventArgs e) => RefreshLogFiles();

        private void LogFile_DoubleClick(object s, MouseButtonEventArgs e)
        {
            // The list holds bare file names, so the log folder path is added back.
            if (lstLogFiles.SelectedItem is string name)
                LoadCsv(Path.Combine(_logsFolder, name));
        }

        private void OpenLogsFolder_Click(object s, RoutedEventArgs e)
        {
            try
            {
                // The folder is created first so there is always something to open.
                Directory.CreateDirectory(_logsFolder);
                Process.Start("explorer.exe", _logsFolder);
            }
            catch { }
        }

        private void ClearOutput_Click(object s, RoutedEventArgs e) => txtOutput.Clear();

        private void OpenLogForViewing_Click(object s, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Open Log CSV",
                Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
                InitialDirectory = _logsFolder
            };
            if (dlg.ShowDialog().GetValueOrDefault())
                LoadCsv(dlg.FileName);
        }
    }
}
