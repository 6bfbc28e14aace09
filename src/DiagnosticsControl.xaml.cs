/*
 * Provides a diagnostics panel that reads and clears stored fault codes, and reads measuring
 * blocks from four user-configurable slots either once or in a continuous live loop. Button
 * handlers run on the UI thread, validate input, set App.OperationInProgress and then hand the
 * slow work to background threads, which marshal UI updates back through the Dispatcher.
 * Fault-code work dials the KWP2000 link if needed and runs an App.CurrentOperation whose
 * completion handler force-stops communication afterwards. Measuring-block work holds the shared
 * lock for its whole run, drops the KWP2000 session, polls over KWP1281 and then dials KWP2000
 * again. Status messages from the interface are filtered into an on-screen log while the control
 * is loaded.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Communication;

namespace ECUFlasher
{
    public partial class DiagnosticsControl : BaseUserControl
    {
        // Serializes all use of the shared interface between the fault-code
        // path and the measuring-block path.
        static readonly object _commLock = new object();

        /// <summary>
        /// Live-session run flag. It is written on the UI thread (start, stop button, thread
        /// cleanup) and read by the polling thread between passes and inside the session's continue
        /// callback, so it is volatile to keep those reads current.
        /// </summary>
        volatile bool _liveMvbActive;
        /// <summary>
        /// Holds the live polling thread started by LiveMVB_Click; stopping is signalled only
        /// through _liveMvbActive, not through this reference.
        /// </summary>
        System.Threading.Thread _liveMvbThread;

        /// <summary>
        /// One display collection per slot, bound to the matching ItemsControl; UpdateBlockDisplay
        /// writes into these by index.
        /// </summary>
        public ObservableCollection<MeasuringFieldDisplay> Slot1Fields { get; } = new ObservableCollection<MeasuringFieldDisplay>();
        public ObservableCollection<MeasuringFieldDisplay> Slot2Fields { get; } = new ObservableCollection<MeasuringFieldDisplay>();
        public ObservableCollection<MeasuringFieldDisplay> Slot3Fields { get; } = new ObservableCollection<MeasuringFieldDisplay>();
        public ObservableCollection<MeasuringFieldDisplay> Slot4Fields { get; } = new ObservableCollection<MeasuringFieldDisplay>();

        public DiagnosticsControl()
        {
            InitializeComponent();

            // Binding happens in code rather than XAML, so the named item controls must exist once
            // InitializeComponent has run.
            icSlot1.ItemsSource = Slot1Fields;
            icSlot2.ItemsSource = Slot2Fields;
            icSlot3.ItemsSource = Slot3Fields;
            icSlot4.ItemsSource = Slot4Fields;

            // Seeds every slot with exactly four placeholder entries so UpdateBlockDisplay can
            // assign fields[0] to fields[3] directly without adding items.
            foreach (ObservableCollection<MeasuringFieldDisplay> slot in new[] { Slot1Fields, Slot2Fields, Slot3Fields, Slot4Fields })
            {
                for (int i = 0; i < 4; i++)
                    slot.Add(new MeasuringFieldDisplay { Label = "--", DisplayValue = "--" });
            }

            // Status-message subscription is tied to Loaded and Unloaded so the interface's event
            // does not keep delivering to a control that is off screen.
            Loaded += DiagnosticsControl_Loaded;
            Unloaded += DiagnosticsControl_Unloaded;
        }

        (byte[] Blocks, Dictionary<byte, ObservableCollection<MeasuringFieldDisplay>> BlockMap, string Error) GetSelectedBlocks()
        {
            // Pairs each slot's enable checkbox and block-number box with its display collection,
            // so the result maps a block number back to the slot that shows it. Must run on the UI
            // thread because it reads control state.
            var slots = new[]
            {
                (chkSlot1Enabled, txtSlot1Block, Slot1Fields),
                (chkSlot2Enabled, txtSlot2Block, Slot2Fields),
                (chkSlot3Enabled, txtSlot3Block, Slot3Fields),
                (chkSlot4Enabled, txtSlot4Block, Slot4Fields),
            };

            var blocks = new List<byte>();
            var blockMap = new Dictionary<byte, ObservableCollection<MeasuringFieldDisplay>>();
            foreach (var (check, box, fields) in slots)
            {
                // Unchecked slots are skipped entirely, even if their text box holds an invalid
                // number.
                if (check.IsChecked != true)
                    continue;

                // byte.TryParse after Trim accepts only 0 to 255; for example " 300" or "abc"
                // fails, and the first failing checked slot aborts the whole selection with an
                // error message and an empty block array.
                if (!byte.TryParse(box.Text.Trim(), out byte blockNum))
                    return (System.Array.Empty<byte>(), blockMap, "Block number \"" + box.Text + "\" isn't valid - enter a number from 0 to 255.");

                // Duplicate numbers are both kept in the list, but the map keeps the last slot:
                // slots 1 and 3 both set to 7 give blocks [7, 7] and map 7 to Slot3Fields.
                blocks.Add(blockNum);
                blockMap[blockNum] = fields;
            }

            // Having no slots checked is reported as an error, so a non-null Error always means
            // there is nothing to read.
            if (blocks.Count == 0)
                return (System.Array.Empty<byte>(), blockMap, "Check at least one measuring block to read.");

            return (blocks.ToArray(), blockMap, null);
        }

        void DiagnosticsControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Removing before adding keeps the handler registered only once if Loaded fires again,
            // for example when the control is re-parented.
            if (App?.CommInterface != null)
            {
                App.CommInterface.mDisplayStatusMessage -= OnCommStatusMessage;
                App.CommInterface.mDisplayStatusMessage += OnCommStatusMessage;
            }
        }

        void DiagnosticsControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (App?.CommInterface != null)
                App.CommInterface.mDisplayStatusMessage -= OnCommStatusMessage;
        }

        /// <summary>
        /// Only two kinds of interface message reach the log: Trace messages mentioning KWP1281,
        /// and Log messages containing one of the listed byte-level protocol phrases. Everything
        /// else, including empty messages, is dropped.
        /// </summary>
        void OnCommStatusMessage(string message, Shared.StatusMessageType messageType)
        {
            if (string.IsNullOrEmpty(message)) return;

            bool isKwp1281Trace = message.Contains("KWP1281");
            bool isProtocolDetail = message.Contains("byte echo") || message.Contains("byte complement") || message.Contains("Failed to write byte");

            if (messageType == Shared.StatusMessageType.Trace && isKwp1281Trace)
            {
                AppendLog("[Trace] " + message);
            }
            else if (messageType == Shared.StatusMessageType.Log && isProtocolDetail)
            {
                AppendLog("[Trace/DEV] " + message);
            }
        }

        /// <summary>
        /// The view model supplies the connection method, address and baud rates used when dialling
        /// and building operations.
        /// </summary>
        KWP2000Interface_ViewModel GetKWP2000ViewModel() => App?.CommInterfaceViewModel;

        /// <summary>
        /// Gate for every button action. It checks only that an interface and view model exist and
        /// that nothing else is running; the actual link state is dealt with later by
        /// EnsureConnectedBlocking or the measuring session.
        /// </summary>
        bool CheckConnectedOrWarn()
        {
            if (App == null || App.CommInterface == null || GetKWP2000ViewModel() == null)
            {
                MessageBox.Show("No connection available.", "GET Flasher", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            // App.OperationInProgress stays true from button press until the operation's
            // completion handler or thread cleanup, which prevents overlapping fault-code and
            // measuring-block work.
            if (App.OperationInProgress)
            {
                MessageBox.Show("Another operation is already in progress.", "GET Flasher", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            return true;
        }

        // Returns true if the interface is (now) connected, dialling first if
        // it was disconnected.
        bool EnsureConnectedBlocking(Communication.KWP2000Interface ci, KWP2000Interface_ViewModel vm)
        {
            // Callers run this on a background thread inside _commLock, so the sleeps below block
            // neither the UI nor other lock users beyond their own wait.
            if (ci.ConnectionStatus == Communication.CommunicationInterface.ConnectionStatusType.Connected)
                return true;

            // While the link is in a transitional state, waits in 200 ms steps for up to 5000 ms
            // (25 polls) for it to settle to either Connected or Disconnected.
            for (int i = 0;
                 ci.ConnectionStatus != Communication.CommunicationInterface.ConnectionStatusType.Disconnected
                 && ci.ConnectionStatus != Communication.CommunicationInterface.ConnectionStatusType.Connected
                 && i < 5000;
                 i += 200)
            {
                System.Threading.Thread.Sleep(200);
            }

            if (ci.ConnectionStatus == Communication.CommunicationInterface.ConnectionStatusType.Connected)
                return true;
            // A link still in some other state after the wait is treated as unusable, and no dial
            // is attempted.
            if (ci.ConnectionStatus != Communication.CommunicationInterface.ConnectionStatusType.Disconnected)
                return false;

            Dispatcher.Invoke(() => AppendLog("[Diagnostics] Not connected - connecting automatically..."));

            // Dials with the user's chosen method: fast init passes the address mode and address,
            // slow init only the address.
            bool started = (vm.DesiredConnectionMethod == KWP2000Interface_ViewModel.ConnectionMethod.FastInit)
                ? ci.ConnectToECUFastInit(vm.ConnectAddressMode, vm.ConnectAddress)
                : ci.ConnectToECUSlowInit(vm.ConnectAddress);
            if (!started)
                return false;

            // After a successful start, waits up to 15000 ms in 200 ms steps (75 polls) for
            // Connected; the final status check decides the result, so a late connect counts.
            for (int i = 0;
                 ci.ConnectionStatus != Communication.CommunicationInterface.ConnectionStatusType.Connected && i < 15000;
                 i += 200)
            {
                System.Threading.Thread.Sleep(200);
            }
            return ci.ConnectionStatus == Communication.CommunicationInterface.ConnectionStatusType.Connected;
        }

        /// <summary>
        /// Safe to call from any thread because the text box update is queued to the UI thread with
        /// BeginInvoke; the caller does not wait for it.
        /// </summary>
        void AppendLog(string text)
        {
            Dispatcher.BeginInvoke(new System.Action(() =>
            {
                txtDiagLog.AppendText(text + "\r\n");
                // Caps the log by keeping the newest half once it grows past 200000 characters; at
                // 200010 characters, the substring starts at 100010 and keeps the last 100000.
                if (txtDiagLog.Text.Length > 200000)
                {
                    txtDiagLog.Text = txtDiagLog.Text.Substring(txtDiagLog.Text.Length - 100000);
                }
                txtDiagLog.ScrollToEnd();
            }));
        }

        /// <summary>
        /// Switches the log between Visible and Collapsed and relabels the button to match,
        /// scrolling to the newest entry when it is shown.
        /// </summary>
        void ToggleLog_Click(object sender, RoutedEventArgs e)
        {
            bool makeVisible = txtDiagLog.Visibility != Visibility.Visible;
            txtDiagLog.Visibility = makeVisible ? Visibility.Visible : Visibility.Collapsed;
            btnToggleLog.Content = makeVisible ? "Hide Log" : "Show Log";
            if (makeVisible)
                txtDiagLog.ScrollToEnd();
        }

        /// <summary>
        /// Looks the code up in the static VAG DTC table and returns "Unknown DTC" for any number
        /// not present.
        /// </summary>
        public static string GetDTCName(ushort dtcNum)
        {
            if (!KWP2000VAGDTCDictionary.DTCStrings.ContainsKey(dtcNum))
                return "Unknown DTC";
            return KWP2000VAGDTCDictionary.DTCStrings[dtcNum];
        }

        /// <summary>
        /// Row model for the fault-code list, built around the raw DTC record; the text properties
        /// are computed on each read.
        /// </summary>
        public class FaultCodeDisplay
        {
            public KWP2000DTCInfo Source;

            /// <summary>
            /// Formats the 16-bit code as four uppercase hex digits: DTC 0x0301 gives "P0301" here
            /// and "0x0301" for RawHex.
            /// </summary>
            public string VAGCode => "P" + Source.DTC.ToString("X4");
            public string RawHex => "0x" + Source.DTC.ToString("X4");
            public string Description => DiagnosticsControl.GetDTCName(Source.DTC);
            /// <summary>
            /// Tests only bit 0 of the status byte; for example a status of 0x21 is reported active
            /// and 0x20 is not.
            /// </summary>
            public bool IsCurrentlyActive => (Source.Status & 0x01) != 0;
        }

        void ReadCodes_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckConnectedOrWarn()) return;

            var vm = GetKWP2000ViewModel();
            // Cast with as, so ci is null for any interface that is not a KWP2000Interface.
            var ci = App.CommInterface as Communication.KWP2000Interface;
            btnReadCodes.IsEnabled = false;
            btnClearCodes.IsEnabled = false;
            // Both buttons are disabled and the operation flag is set on the UI thread before the
            // worker starts, so a double click cannot launch a second attempt.
            App.OperationInProgress = true;
            lblStatus.Content = "Connecting...";
            AppendLog("[Diagnostics] Reading fault codes...");

            new System.Threading.Thread(() =>
            {
                bool connected;
                // Connecting happens under _commLock so it cannot interleave with a live measuring
                // session, which holds the same lock for its whole run.
                lock (_commLock)
                {
                    connected = EnsureConnectedBlocking(ci, vm);
                }

                // On failure the UI is restored here, because no operation was created and no
                // completion handler will run to do it.
                if (!connected)
                {
                    Dispatcher.Invoke(() =>
                    {
                        AppendLog("[Diagnostics] Could not establish connection.");
                        lblStatus.Content = "Error";
                        btnReadCodes.IsEnabled = true;
                        btnClearCodes.IsEnabled = true;
                        App.OperationInProgress = false;
                    });
                    return;
                }

                // The operation is created and started on the UI thread. The buttons come back
                // immediately, but App.OperationInProgress stays true until OnReadCodesCompleted,
                // so CheckConnectedOrWarn still refuses a second start.
                Dispatcher.Invoke(() =>
                {
                    lblStatus.Content = "Reading fault codes...";
                    App.PercentOperationComplete = -1;
                    App.CurrentOperation = new Communication.ReadDiagnosticTroubleCodesOperation(ci, vm.DesiredBaudRates);
                    App.CurrentOperation.CompletedOperationEvent += OnReadCodesCompleted;
                    App.CurrentOperation.Start();
                    btnReadCodes.IsEnabled = true;
                    btnClearCodes.IsEnabled = true;
                });
            })
            { IsBackground = true, Name = "AutoConnect-ReadCodes" }.Start();
        }

        /// <summary>
        /// Runs when the read operation finishes, successful or not.
        /// </summary>
        void OnReadCodesCompleted(Shared.Operation operation, bool success)
        {
            // The force-stop runs on its own thread so this handler does not wait on _commLock,
            // which a measuring session may be holding.
            new System.Threading.Thread(() =>
            {
                lock (_commLock)
                {
                    var ci = App.CommInterface as Communication.KWP2000Interface;
                    if (ci == null) return;
                    ci.ForceStopCommunication();
                }
            })
            { IsBackground = true, Name = "DTC-PostReadDisconnect" }.Start();

            Dispatcher.Invoke(() =>
            {
                // Unsubscribing keeps handlers from piling up on operations across repeated reads.
                operation.CompletedOperationEvent -= OnReadCodesCompleted;

                var op = operation as Communication.ReadDiagnosticTroubleCodesOperation;
                lstFaultCodes.Items.Clear();
                // A failed read, or an operation of another type, leaves the list empty and shows
                // the failure text.
                if (success && op != null)
                {
                    var codes = op.DTCsRead.ToList();
                    foreach (var dtc in codes)
                        lstFaultCodes.Items.Add(new FaultCodeDisplay { Source = dtc });

                    // Reports what was read against the count the ECU announced, for example "Read
                    // 3 of 4 code(s)"; an empty result shows the no-codes text instead.
                    txtCodeSummary.Text = codes.Count == 0
                        ? "No fault codes stored."
                        : "Read " + codes.Count + " of " + op.ExpectedNumDTCs + " code(s)";
                    AppendLog("[Diagnostics] Read complete: " + codes.Count + " DTC(s).");
                    lblStatus.Content = "Ready";
                }
                else
                {
                    txtCodeSummary.Text = "Failed to read fault codes.";
                    AppendLog("[Diagnostics] Failed.");
                    lblStatus.Content = "Error";
                }
                // Clearing the operation flag here is what lets the next button action pass
                // CheckConnectedOrWarn.
                App.PercentOperationComplete = 100;
                App.OperationInProgress = false;
            });
        }

        void ClearCodes_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckConnectedOrWarn()) return;

            // Clearing is irreversible on the ECU side, so anything other than Yes aborts before
            // any state changes.
            if (MessageBox.Show("Clear all stored fault codes?\n\nContinue?", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            var vm = GetKWP2000ViewModel();
            var ci = App.CommInterface as Communication.KWP2000Interface;
            btnReadCodes.IsEnabled = false;
            btnClearCodes.IsEnabled = false;
            // Follows the same connect-then-start sequence as ReadCodes_Click, with the clear
            // operation and its own completion handler.
            App.OperationInProgress = true;
            lblStatus.Content = "Connecting...";
            AppendLog("[Diagnostics] Clearing fault codes...");

            new System.Threading.Thread(() =>
            {
                bool connected;
                lock (_commLock)
                {
                    connected = EnsureConnectedBlocking(ci, vm);
                }

                if (!connected)
                {
                    Dispatcher.Invoke(() =>
                    {
                        AppendLog("[Diagnostics] Could not establish connection.");
                        lblStatus.Content = "Error";
                        btnReadCodes.IsEnabled = true;
                        btnClearCodes.IsEnabled = true;
                        App.OperationInProgress = false;
                    });
                    return;
                }

                Dispatcher.Invoke(() =>
                {
                    lblStatus.Content = "Clearing...";
                    App.PercentOperationComplete = -1;
                    App.CurrentOperation = new Communication.ClearDiagnosticInformationOperation(ci, vm.DesiredBaudRates);
                    App.CurrentOperation.CompletedOperationEvent += OnClearCodesCompleted;
                    App.CurrentOperation.Start();
                    btnReadCodes.IsEnabled = true;
                    btnClearCodes.IsEnabled = true;
                });
            })
            { IsBackground = true, Name = "AutoConnect-ClearCodes" }.Start();
        }

        /// <summary>
        /// Mirrors OnReadCodesCompleted: force-stops the link on a background thread, then updates
        /// the UI and releases the operation flag.
        /// </summary>
        void OnClearCodesCompleted(Shared.Operation operation, bool success)
        {
            new System.Threading.Thread(() =>
            {
                lock (_commLock)
                {
                    var ci = App.CommInterface as Communication.KWP2000Interface;
                    if (ci == null) return;
                    ci.ForceStopCommunication();
                }
            })
            { IsBackground = true, Name = "DTC-PostClearDisconnect" }.Start();

            Dispatcher.Invoke(() =>
            {
                operation.CompletedOperationEvent -= OnClearCodesCompleted;

                // The displayed list is emptied only on success; after a failure the previously
                // read codes stay visible.
                if (success)
                {
                    AppendLog("[Diagnostics] Codes cleared.");
                    lblStatus.Content = "Codes Cleared";
                    lstFaultCodes.Items.Clear();
                    txtCodeSummary.Text = "Codes cleared.";
                }
                else
                {
                    AppendLog("[Diagnostics] Failed to clear.");
                    lblStatus.Content = "Error";
                }
                App.PercentOperationComplete = 100;
                App.OperationInProgress = false;
            });
        }

        (byte[] Blocks, Dictionary<byte, ObservableCollection<MeasuringFieldDisplay>> BlockMap) GetSelectedBlocksSafe()
        {
            // The polling thread cannot touch the checkboxes or text boxes, so selection parsing
            // is run synchronously on the UI thread and its result returned.
            var result = Dispatcher.Invoke(GetSelectedBlocks);
            // A validation error, such as a slot edited to an invalid number during a live
            // session, becomes an empty block array, which the session code treats as nothing to
            // read.
            if (result.Error != null)
                return (System.Array.Empty<byte>(), result.BlockMap);
            return (result.Blocks, result.BlockMap);
        }

        void ReadMVB_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckConnectedOrWarn()) return;

            // Validates up front so a bad entry shows a warning before any state changes; the
            // session itself re-reads the selection through GetSelectedBlocksSafe.
            var (blocks, blockMap, validationError) = GetSelectedBlocks();
            if (validationError != null)
            {
                MessageBox.Show(validationError, "GET Flasher", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            btnReadMVB.IsEnabled = false;
            btnLiveMVB.IsEnabled = false;
            App.OperationInProgress = true;
            lblStatus.Content = "Reading measuring blocks...";
            AppendLog("[Diagnostics] Reading measuring blocks...");

            new System.Threading.Thread(() =>
            {
                try
                {
                    // A single pass: runContinuously is false, so the session's continue callback
                    // returns false and the outer loop runs its body once.
                    RunMvbSession(false);
                }
                catch (System.Exception ex)
                {
                    Dispatcher.Invoke(() => AppendLog("[Diagnostics] Unexpected error: " + ex.Message));
                }
                finally
                {
                    // The finally block always restores the buttons and operation flag, including
                    // when RunMvbSession returns early or throws.
                    Dispatcher.Invoke(() =>
                    {
                        btnReadMVB.IsEnabled = true;
                        btnLiveMVB.IsEnabled = true;
                        App.OperationInProgress = false;
                        App.PercentOperationComplete = 100;
                    });
                }
            })
            { IsBackground = true, Name = "MVB-Read" }.Start();
        }

        void LiveMVB_Click(object sender, RoutedEventArgs e)
        {
            // One button both starts and stops the live session, depending on the flag.
            if (!_liveMvbActive)
            {
                if (!CheckConnectedOrWarn()) return;

                var (blocks, blockMap, validationError) = GetSelectedBlocks();
                if (validationError != null)
                {
                    MessageBox.Show(validationError, "GET Flasher", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Set before the thread starts, so the session's first continue check sees the
                // session as live.
                _liveMvbActive = true;
                btnLiveMVB.Content = "Stop Live MVB";
                btnReadMVB.IsEnabled = false;
                App.OperationInProgress = true;
                lblStatus.Content = "Live";
                AppendLog("[Diagnostics] Starting live measuring block session...");

                _liveMvbThread = new System.Threading.Thread(() =>
                {
                    try
                    {
                        RunMvbSession(true);
                    }
                    catch (System.Exception ex)
                    {
                        Dispatcher.Invoke(() => AppendLog("[Diagnostics] Unexpected error: " + ex.Message));
                    }
                    finally
                    {
                        Dispatcher.Invoke(() =>
                        {
                            _liveMvbActive = false;
                            btnReadMVB.IsEnabled = true;
                            btnLiveMVB.IsEnabled = true;
                            btnLiveMVB.Content = "Live MVB";
                            App.OperationInProgress = false;
                            lblStatus.Content = "Ready";
                        });
                    }
                })
                { IsBackground = true, Name = "MVB-Live" };
                _liveMvbThread.Start();
            }
            else
            {
                // Stopping only clears the flag and disables the button; the polling loop notices
                // between passes or at the next continue callback, so there is a delay before the
                // session ends.
                _liveMvbActive = false;
                btnLiveMVB.IsEnabled = false;
                btnLiveMVB.Content = "Stopping...";
                // The thread's finally block restores the button.
            }
        }

        /// <summary>
        /// Returns silently when the interface is not a KWP2000Interface; the caller's finally
        /// block still resets the UI.
        /// </summary>
        void RunMvbSession(bool runContinuously)
        {
            var ci = App.CommInterface as Communication.KWP2000Interface;
            if (ci == null) return;

            RunMvbSessionContinuous(runContinuously, ci);
        }

        /// <summary>
        /// Holds _commLock for the entire session, including the final reconnect, so fault-code
        /// connects queue behind a live session until it stops.
        /// </summary>
        void RunMvbSessionContinuous(bool runContinuously, Communication.KWP2000Interface ci)
        {
            lock (_commLock)
            {
                try
                {
                    // The KWP2000 session is stopped first so the KWP1281 polling gets the port to
                    // itself.
                    ci.ForceStopCommunication();

                    // Waits up to 3000 ms in 100 ms steps (30 polls) for either
                    // CommunicationTerminated or Disconnected.
                    for (int i = 0; ci.ConnectionStatus != Communication.CommunicationInterface.ConnectionStatusType.CommunicationTerminated
                                     && ci.ConnectionStatus != Communication.CommunicationInterface.ConnectionStatusType.Disconnected
                                     && i < 3000; i += 100)
                    {
                        System.Threading.Thread.Sleep(100);
                    }

                    AppendLog("[Diagnostics] Port state after disconnect: " + ci.ConnectionStatus.ToString());

                    bool safeToUseCom = ci.ConnectionStatus == Communication.CommunicationInterface.ConnectionStatusType.CommunicationTerminated
                                        || ci.ConnectionStatus == Communication.CommunicationInterface.ConnectionStatusType.Disconnected;
                    // If neither state is reached, no polling is done, but the finally block below
                    // still tries to dial KWP2000 again.
                    if (!safeToUseCom)
                    {
                        AppendLog("[Diagnostics] Port never reached a safe disconnected state — aborting MVB read instead of risking a crash.");
                    }
                    else
                    {
                        AppendLog("[Diagnostics] Starting continuous KWP1281 polling (staying off KWP2000 until Live stops)...");

                        do
                        {
                            try
                            {
                                // Counts how often the session asked whether to continue; it is
                                // reset for each outer pass and only used in the log line.
                                int passesSeen = 0;
                                // The three callbacks supply the block list (re-read from the UI
                                // each time, so slot edits apply to a running live session), the
                                // continue decision, and per-block data, which is parsed on this
                                // thread and shown on the UI thread.
                                var result = ci.RunKWP1281MeasuringSession(
                                    () => GetSelectedBlocksSafe().Blocks,
                                    () => { passesSeen++; return runContinuously && _liveMvbActive; },
                                    (blockNum, data) =>
                                    {
                                        var parsed = ParseData(blockNum, data);
                                        // The block map is rebuilt on the UI thread for each
                                        // update, so results go to whichever slot currently holds
                                        // that block number.
                                        Dispatcher.Invoke(() => UpdateBlockDisplay(parsed, GetSelectedBlocks().BlockMap));
                                    });

                                // A true result means the session ran; a false result leads to the
                                // per-block fallback below.
                                if (result)
                                {
                                    // Decides the wording only; the actual loop decision is made
                                    // by the while condition below.
                                    bool reopen = runContinuously && _liveMvbActive;
                                    AppendLog("[Diagnostics] KWP1281 session ended after " + passesSeen
                                              + " pass(es), " + (reopen
                                                  ? "opening a fresh KWP1281 session (still not touching KWP2000)."
                                                  : "Live stopping."));
                                }
                                else
                                {
                                    // Fallback pass: reads the selected blocks one by one; an
                                    // empty selection skips the pass instead of issuing a read.
                                    var (blocks, blockMap) = GetSelectedBlocksSafe();
                                    if (blocks.Length == 0)
                                    {
                                        AppendLog("[Diagnostics] No valid blocks selected - skipping this pass.");
                                    }
                                    else
                                    {
                                        AppendLog("[Diagnostics] Continuous session got no data — falling back to reconnect-per-block for this pass (still on KWP1281, not KWP2000).");
                                        var results = ci.ReadMeasuringBlocksKWP1281(blocks);
                                        int got = 0;
                                        if (results != null)
                                        {
                                            foreach (var item in results)
                                            {
                                                // Blocks that returned no data are logged and left
                                                // showing their previous values; only blocks with
                                                // data count toward the total.
                                                if (item.Item2 == null)
                                                {
                                                    AppendLog("[Diagnostics] Block " + item.Item1 + " returned null data.");
                                                    continue;
                                                }
                                                got++;
                                                var parsed = ParseData(item.Item1, item.Item2);
                                                // Uses the block map captured at the start of this
                                                // fallback pass, unlike the session callback, which
                                                // rebuilds it for each update.
                                                Dispatcher.Invoke(() => UpdateBlockDisplay(parsed, blockMap));
                                            }
                                        }
                                        AppendLog("[Diagnostics] Fallback read: " + got + " of " + blocks.Length + " block(s).");
                                    }
                                }
                            }
                            catch (System.Exception ex)
                            {
                                // Exceptions inside one pass are logged and the loop continues, so
                                // a live session survives a single failed pass.
                                AppendLog("[Diagnostics] Exception during continuous polling: " + ex.Message);
                            }

                            if (runContinuously && _liveMvbActive)
                            {
                                // A 300 ms pause between passes, taken only when another pass
                                // follows.
                                System.Threading.Thread.Sleep(300);
                            }
                        }
                        while (runContinuously && _liveMvbActive);
                    }
                }
                catch (System.Exception ex)
                {
                    AppendLog("[Diagnostics] Exception: " + ex.Message);
                    // The finally block runs after this and sets the label back to Ready, so the
                    // Error label does not persist.
                    Dispatcher.Invoke(() => lblStatus.Content = "Error");
                }
                finally
                {
                    AppendLog("[Diagnostics] Live session ending — reconnecting KWP2000...");
                    try
                    {
                        // Always reconnects with slow init and a fixed argument of 17 rather than
                        // the view model's connection method and address.
                        ci.ConnectToECUSlowInit(17);
                        // Waits up to 15000 ms in 200 ms steps; a link that has not settled is
                        // only logged, not treated as a failure.
                        for (int i = 0; ci.ConnectionStatus != Communication.CommunicationInterface.ConnectionStatusType.Connected && i < 15000; i += 200)
                            System.Threading.Thread.Sleep(200);

                        if (ci.ConnectionStatus != Communication.CommunicationInterface.ConnectionStatusType.Connected)
                            AppendLog("[Diagnostics] Reconnect did not fully settle (still " + ci.ConnectionStatus.ToString() + ") - if the next read fails immediately, wait a few seconds and try again.");
                        else
                            AppendLog("[Diagnostics] Reconnect settled at: " + ci.ConnectionStatus.ToString());
                    }
                    catch (System.Exception ex)
                    {
                        AppendLog("[Diagnostics] Exception reconnecting KWP2000: " + ex.Message);
                    }
                    Dispatcher.Invoke(() => lblStatus.Content = "Ready");
                }
            }
        }

        /// <summary>
        /// Delegates decoding of the raw block bytes to MeasuringBlockResult.Parse.
        /// </summary>
        Communication.MeasuringBlockResult ParseData(byte blockNum, byte[] data)
        {
            return Communication.MeasuringBlockResult.Parse(blockNum, data);
        }

        /// <summary>
        /// Must run on the UI thread because it changes bound collections. Results for block
        /// numbers that no checked slot maps to are ignored.
        /// </summary>
        void UpdateBlockDisplay(Communication.MeasuringBlockResult result, Dictionary<byte, ObservableCollection<MeasuringFieldDisplay>> blockMap)
        {
            if (blockMap == null || !blockMap.TryGetValue(result.BlockNumber, out var fields) || fields == null)
                return;

            // At most four fields are shown, matching the four placeholders per slot; null fields
            // keep their previous text. A scaled value of 812.345 with unit "rpm" displays as
            // "812.35 rpm".
            for (int i = 0; i < result.Fields.Length && i < 4; i++)
            {
                var f = result.Fields[i];
                if (f == null) continue;
                fields[i].Label = f.Label;
                fields[i].DisplayValue = f.ScaledValue.ToString("F2") + " " + f.Unit;
            }
            // Assigning each item back to its own index raises a Replace notification on the
            // ObservableCollection for every entry, which makes the bound ItemsControl redraw the
            // items.
            for (int j = 0; j < fields.Count; j++)
            {
                var f = fields[j];
                fields[j] = f;
            }
        }
    }
}
