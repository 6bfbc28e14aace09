/*
 * Reads CSV logs into one dictionary per row, mapping column name to value, and adds calculated
 * channels: gauge boost in PSI, target AFR, and estimated horsepower and torque. It also computes
 * the summary figures in the panel. LoadCsv fills the shared _rows, _channels and resolved column
 * names, then calls AddCalcChannels, BuildChannelList, BuildGearButtons, RunAnalysis and
 * RedrawChart in that order. GetFilteredRows applies the gear and WOT filters and feeds both the
 * analysis and the chart. The comparison log in _rows2 goes through the same power estimate with
 * its own time and rpm columns, but only the WOT filter applies to it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.IO.Path;

namespace ECUFlasher
{
    public partial class GETLoggerControl
    {
        /// <summary>
        /// Matches case-insensitively on substrings, so any name containing "retard" counts.
        /// LoadCsv uses the result to leave these channels unchecked at first; null or empty gives
        /// false.
        /// </summary>
        private static bool IsIgnitionRetardChannel(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            var n = name.ToLowerInvariant();
            // Hide by default — user can turn on manually if needed
            return n.Contains("retard") || n.Contains("zwout") || n.Contains("zwsg")
                || n.Contains("ignretard") || n.Contains("ign_retard") || n.Contains("spark retard") || n.Contains("sparkretard");
        }

        /// <summary>
        /// Parses a log for the comparison view using the same layout rules as LoadCsv. It throws
        /// instead of showing message boxes and changes no fields. It returns the rows together
        /// with the resolved time and rpm column names.
        /// </summary>
        private (List<Dictionary<string, double>> rows, string timeCol, string rpmCol) ParseLogCsv(string path)
        {
            var rows = new List<Dictionary<string, double>>();
            string[] lines = File.ReadAllLines(path);
            int headerIdx = -1;
            for (int i = 0; i < lines.Length; i++)
            {
                string ln = lines[i].Trim();
                // The header row is the first non-blank line that doesn't start with '#' and has
                // more than five comma-separated fields. For example, "a,b,c,d,e,f" has six fields
                // and qualifies.
                if (!string.IsNullOrEmpty(ln) && !ln.StartsWith("#") && ln.Split(',').Length > 5) { headerIdx = i; break; }
            }
            if (headerIdx < 0) throw new Exception("Could not find header row.");
            int nameIdx = headerIdx + 2, dataStart = headerIdx + 3;
            // At least one line must follow the names row, or there is nothing to read as data.
            if (nameIdx >= lines.Length || dataStart >= lines.Length) throw new Exception("File format not recognised.");
            var r1 = lines[headerIdx].Split(',').Select(h => h.Trim().Trim('"')).ToList();
            var r2 = lines[nameIdx].Split(',').Select(h => h.Trim().Trim('"')).ToList();
            var headers = new List<string>();
            // Column count comes from the header row. A name from the names row wins; when it is
            // blank, or that row is shorter, the header text is used. For example, a header of
            // "RPM" with an empty name stays "RPM".
            for (int j = 0; j < r1.Count; j++)
            {
                string name = j < r2.Count ? r2[j] : "";
                headers.Add(!string.IsNullOrEmpty(name) ? name : r1[j]);
            }
            // Picks an exact "TIME" or "TimeStamp" (case-insensitive) first, then the first header
            // containing "time", then the first column.
            string timeCol = headers.FirstOrDefault(h => h.Equals("TIME", StringComparison.OrdinalIgnoreCase)
                || h.Equals("TimeStamp", StringComparison.OrdinalIgnoreCase)) ?? headers.FirstOrDefault(h => h.ToLower().Contains("time")) ?? headers[0];
            for (int i = dataStart; i < lines.Length; i++)
            {
                string ln = lines[i].Trim();
                if (string.IsNullOrEmpty(ln)) continue;
                // Values are split on every comma, the same way as the headers, so field j lines
                // up with headers[j]. Extra fields beyond the header count are ignored.
                string[] vals = ln.Split(',');
                if (vals.Length < 2) continue;
                var row = new Dictionary<string, double>();
                // Only fields that parse as numbers are stored. A text or blank field leaves its
                // key absent, which is why later code checks ContainsKey before every read.
                for (int j = 0; j < Math.Min(headers.Count, vals.Length); j++)
                    if (double.TryParse(vals[j].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out double v))
                        row[headers[j]] = v;
                // A row with no numeric field at all is dropped.
                if (row.Count > 0) rows.Add(row);
            }
            if (rows.Count == 0) throw new Exception("No data rows found.");
            // FindCol falls back to "EngineSpeed" when no candidate matches, so the returned name
            // may not exist in any row.
            string rpmCol = FindCol(headers, "EngineSpeed", "nmot", "RPM", "rpm");
            return (rows, timeCol, rpmCol);
        }

        /// <summary>
        /// Checks candidates in the given order and returns the header exactly as spelled in the
        /// file. If headers hold both "rpm" and "nmot", "nmot" wins because it comes earlier in the
        /// candidate list. When nothing matches, the first candidate is returned anyway, and
        /// callers guard with ContainsKey.
        /// </summary>
        private string FindCol(List<string> headers, params string[] candidates)
        {
            foreach (string c in candidates)
                if (headers.Any(h => h.Equals(c, StringComparison.OrdinalIgnoreCase))) return headers.First(h => h.Equals(c, StringComparison.OrdinalIgnoreCase));
            return candidates[0];
        }

        /// <summary>
        /// Replaces the primary log and drops any comparison log. Format problems show a message
        /// and return, leaving _rows and _channels empty, so handlers that test _rows.Count do
        /// nothing. Any exception, such as an unreadable file, is caught and shown.
        /// </summary>
        private void LoadCsv(string path)
        {
            try
            {
                // State is cleared before parsing so a failed load leaves an empty view rather
                // than a mix of old and new data.
                _channels.Clear(); _rows.Clear();
                pnlChannels.Children.Clear();
                // Clear comparison log when loading new primary log
                _rows2 = null; _compareFileName = null;
                // The null checks let this run even when these named elements are absent.
                if (txtCompareFileName != null) txtCompareFileName.Text = "";
                if (btnClearCompare != null) btnClearCompare.Visibility = Visibility.Collapsed;
                string[] lines = File.ReadAllLines(path);
                int headerIdx = -1;
                for (int i = 0; i < lines.Length; i++)
                {
                    string ln = lines[i].Trim();
                    if (!string.IsNullOrEmpty(ln) && !ln.StartsWith("#") && ln.Split(',').Length > 5) { headerIdx = i; break; }
                }
                if (headerIdx < 0) { MessageBox.Show("Could not find header row."); return; }
                int nameIdx = headerIdx + 2, dataStart = headerIdx + 3;
                if (nameIdx >= lines.Length || dataStart >= lines.Length) { MessageBox.Show("File format not recognised."); return; }
                var r1 = lines[headerIdx].Split(',').Select(h => h.Trim().Trim('"')).ToList();
                var r2 = lines[nameIdx].Split(',').Select(h => h.Trim().Trim('"')).ToList();
                var headers = new List<string>();
                for (int j = 0; j < r1.Count; j++) { string name = j < r2.Count ? r2[j] : ""; headers.Add(!string.IsNullOrEmpty(name) ? name : r1[j]); }
                _timeCol = headers.FirstOrDefault(h => h.Equals("TIME",StringComparison.OrdinalIgnoreCase)||h.Equals("TimeStamp",StringComparison.OrdinalIgnoreCase)) ?? headers.FirstOrDefault(h => h.ToLower().Contains("time")) ?? headers[0];
                for (int i = dataStart; i < lines.Length; i++)
                {
                    string ln = lines[i].Trim(); if (string.IsNullOrEmpty(ln)) continue;
                    string[] vals = ln.Split(','); if (vals.Length < 2) continue;
                    var row = new Dictionary<string,double>();
                    for (int j = 0; j < Math.Min(headers.Count, vals.Length); j++)
                        if (double.TryParse(vals[j].Trim(),NumberStyles.Any,CultureInfo.InvariantCulture,out double v)) row[headers[j]]=v;
                    if (row.Count>0) _rows.Add(row);
                }
                if (_rows.Count==0) { MessageBox.Show("No data rows found."); return; }
                // Each column name falls back to its first candidate when absent, so a missing
                // column simply yields no values downstream.
                _rpmCol = FindCol(headers,"EngineSpeed","nmot","RPM","rpm");
                _gearCol = FindCol(headers,"SelectedGear","gangi","Gear","gear");
                _boostActCol = FindCol(headers,"BoostPressureActual","pvdkds_w","BoostActual");
                _boostDesCol = FindCol(headers,"BoostPressureDesired","plsol_w","BoostDesired","plsol");
                _baroCol = FindCol(headers,"BaroPressure","pu_w","Baro");
                _wbafrCol = FindCol(headers,"WBAFR","wbafr","AFR","afr","LambdaActual","lamsbg_w");
                _loadCol = FindCol(headers,"EngineLoad","rl_w","rl","Load");
                // Picks the load scale from the data. If the peak load is 95, the threshold
                // becomes 80; if it is 1.2, it stays 0.8. Both the WOT filter and the minimum-AFR
                // figure use it.
                _loadThreshold = 0.8;
                if (_rows.Any(r=>r.ContainsKey(_loadCol)) && _rows.Where(r=>r.ContainsKey(_loadCol)).Max(r=>r[_loadCol])>5.0)
                    _loadThreshold = 80.0;
                // ci counts channels actually added. The first six are visible unless they are
                // retard channels. Colours cycle through the 12-entry Palette, so the 13th channel
                // reuses the first colour.
                int ci = 0;
                foreach (string ch in headers.Where(h=>h!=_timeCol&&!string.IsNullOrEmpty(h)))
                {
                    var vals = _rows.Where(r=>r.ContainsKey(ch)).Select(r=>r[ch]).ToList();
                    // A column that never parsed as a number gets no channel.
                    if (vals.Count==0) continue;
                    _channels.Add(new LogChannel { Name=ch, Color=Palette[ci%Palette.Length], Visible=ci<6&&!IsIgnitionRetardChannel(ch), Min=vals.Min(), Max=vals.Max() });
                    ci++;
                }
                // Runs after the raw channels are added, because the target-AFR lookup searches
                // _channels by name and the calculated channels should come last in the list.
                AddCalcChannels();
                // If no row has the time column, Min throws here and the catch below reports it.
                var times = _rows.Where(r=>r.ContainsKey(_timeCol)).Select(r=>r[_timeCol]).ToList();
                _dataXMin=_viewXMin=times.Min(); _dataXMax=_viewXMax=times.Max();
                // Each load returns to the time axis and to all gears.
                _xAxisCol=""; _gearFilter=-1;
                if (rbXTime!=null) rbXTime.IsChecked=true;
                txtFileName.Text = Path.GetFileName(path)+"\n"+_rows.Count+" rows, "+_channels.Count+" channels";
                BuildChannelList();
                BuildGearButtons();
                // RunAnalysis comes first so the summary matches the data the chart then draws.
                RunAnalysis(); RedrawChart();
            }
            catch(Exception ex) { MessageBox.Show("Error loading CSV:\n"+ex.Message); }
        }

        /// <summary>
        /// Writes derived values into the existing row dictionaries and adds hidden channels marked
        /// IsCalc. Boost PSI is (actual - baro) / 68.948; for example, 2000 and 1000 give 1000 /
        /// 68.948 ≈ 14.5. Rows missing either input get no value.
        /// </summary>
        private void AddCalcChannels()
        {
            if (_rows.Any(r=>r.ContainsKey(_boostActCol)&&r.ContainsKey(_baroCol)))
            {
                foreach(var r in _rows) if(r.ContainsKey(_boostActCol)&&r.ContainsKey(_baroCol)) r["BoostActual_PSI"]=(r[_boostActCol]-r[_baroCol])/68.948;
                var vals=_rows.Where(r=>r.ContainsKey("BoostActual_PSI")).Select(r=>r["BoostActual_PSI"]).ToList();
                // The Any check above guarantees at least one value, so Min and Max have data.
                _channels.Add(new LogChannel{Name="BoostActual_PSI",Color=Color.FromRgb(80,255,80),Visible=false,Min=vals.Min(),Max=vals.Max(),IsCalc=true});
            }
            if (_rows.Any(r=>r.ContainsKey(_boostDesCol)&&r.ContainsKey(_baroCol)))
            {
                foreach(var r in _rows) if(r.ContainsKey(_boostDesCol)&&r.ContainsKey(_baroCol)) r["BoostDesired_PSI"]=(r[_boostDesCol]-r[_baroCol])/68.948;
                var vals=_rows.Where(r=>r.ContainsKey("BoostDesired_PSI")).Select(r=>r["BoostDesired_PSI"]).ToList();
                _channels.Add(new LogChannel{Name="BoostDesired_PSI",Color=Color.FromRgb(80,180,80),Visible=false,Min=vals.Min(),Max=vals.Max(),IsCalc=true});
            }
            // Searches channel names, not raw headers, in channel order, and takes the first
            // match.
            string targetAfrCol = _channels.Select(c=>c.Name).FirstOrDefault(h =>
                h.Equals("TargetAFRDriverRequest",StringComparison.OrdinalIgnoreCase) ||
                h.ToLower().Contains("targetafr") || h.ToLower()=="lamfa_w" || h.ToLower()=="lamfa");
            if (targetAfrCol!=null && _rows.Any(r=>r.ContainsKey(targetAfrCol)))
            {
                // Only values strictly between 0 and 5 are multiplied by 14.7; 0.85 gives 12.495.
                // If every value is 5 or more, no row gets TargetAFR, hence the count check below.
                foreach(var r in _rows) if(r.ContainsKey(targetAfrCol)&&r[targetAfrCol]>0&&r[targetAfrCol]<5.0) r["TargetAFR"]=r[targetAfrCol]*14.7;
                var vals=_rows.Where(r=>r.ContainsKey("TargetAFR")).Select(r=>r["TargetAFR"]).ToList();
                if (vals.Count>0) _channels.Add(new LogChannel{Name="TargetAFR",Color=Color.FromRgb(255,160,40),Visible=false,Min=vals.Min(),Max=vals.Max(),IsCalc=true});
            }
            // The power estimate needs both rpm and time on at least one row.
            if (_rows.Any(r=>r.ContainsKey(_rpmCol)&&r.ContainsKey(_timeCol))) CalcPowerChannels();
        }

        /// <summary>
        /// Main-log entry point; it also creates or updates the HP_Est and TQ_Est channel entries.
        /// </summary>
        private void CalcPowerChannels()
        {
            CalcPowerChannelsFor(_rows, _rpmCol, _timeCol, true);
        }

        /// <summary>
        /// Estimates power from rpm over time. Smoothed rpm is turned into road speed with the
        /// rpm-per-mph ratio. Force is mass times acceleration plus aerodynamic drag, wheel power
        /// is force times speed, and dividing by (1 - driveline loss) gives engine power. Results
        /// are written into the passed row dictionaries.
        /// </summary>
        private void CalcPowerChannelsFor(List<Dictionary<string,double>> rows, string rpmCol, string timeCol, bool updateChannelList)
        {
            foreach (var r in rows)
            {
                // Old estimates are removed first, so a rerun with new settings, or with too few
                // rows, leaves no stale values.
                r.Remove("HP_Est");
                r.Remove("TQ_Est");
            }

            // Each setting falls back to its default when its box is missing, doesn't parse in the
            // current culture, or is out of range. Driveline loss, for example, must be in [0, 1).
            double mass = 1700.0;
            if (double.TryParse(txtMass?.Text ?? "1700.0", out double m) && m > 0) mass = m;
            double cd = 0.31;
            if (double.TryParse(txtCd?.Text ?? "0.31", out double c) && c > 0) cd = c;
            double frontalArea = 2.034;
            if (double.TryParse(txtFrontalArea?.Text ?? "2.034", out double fa) && fa > 0) frontalArea = fa;
            double driveLoss = 0.25;
            if (double.TryParse(txtDrivelineLoss?.Text ?? "0.25", out double dl) && dl >= 0 && dl < 1) driveLoss = dl;
            double rpmPerMph = 72.1;
            if (double.TryParse(txtRpmPerMph?.Text ?? "72.1", out double rpm) && rpm > 0) rpmPerMph = rpm;
            double rotMassPct = 0.0;
            if (double.TryParse(txtRotatingMassPct?.Text ?? "0", out double rmp) && rmp >= 0) rotMassPct = rmp;

            // Rotating mass is added as a percentage; 1700 kg at 5% gives 1785 kg.
            double totalMass = mass * (1.0 + rotMassPct / 100.0);

            // Sorted by time. Writing into sorted[i] updates the same dictionaries held in rows.
            var sorted = rows.Where(r => r.ContainsKey(rpmCol) && r.ContainsKey(timeCol)).OrderBy(r => r[timeCol]).ToList();
            // With fewer than 30 usable rows no estimate is made, and the earlier removal leaves
            // none behind.
            if (sorted.Count < 30) return;
            int smoothWin = 15;
            var smoothedRpm = new double[sorted.Count];
            // Centred moving average over up to 31 samples, 15 on each side, narrowing at the
            // ends. At i = 0 it averages rows 0 to 15.
            for (int i = 0; i < sorted.Count; i++)
            {
                int lo = Math.Max(0, i - smoothWin), hi = Math.Min(sorted.Count - 1, i + smoothWin);
                double sum = 0; int cnt = 0;
                for (int j = lo; j <= hi; j++) { sum += sorted[j][rpmCol]; cnt++; }
                smoothedRpm[i] = sum / cnt;
            }
            var speedMps = new double[sorted.Count];
            for (int i = 0; i < sorted.Count; i++)
                speedMps[i] = smoothedRpm[i] / rpmPerMph * 0.44704;

            int halfWin = 20;
            var hpRaw = new double[sorted.Count];
            // Acceleration is the speed change across 40 samples, 20 on each side. The first and
            // last 20 rows stay 0, and so does any window where time or speed doesn't increase, so
            // decelerations produce no power.
            for (int i = halfWin; i < sorted.Count - halfWin; i++)
            {
                double dt = sorted[i + halfWin][timeCol] - sorted[i - halfWin][timeCol];
                if (dt <= 0) continue;
                double dv = speedMps[i + halfWin] - speedMps[i - halfWin];
                if (dv <= 0) continue;
                double accel = dv / dt;

                double v = speedMps[i];
                double fAccel = totalMass * accel;
                // Standard drag force, 0.5 · air density (1.225) · Cd · area · v².
                double fDrag = 0.5 * 1.225 * cd * frontalArea * v * v;
                double wheelPower = (fAccel + fDrag) * v;
                // Wheel power is scaled up by driveline loss; 100 kW at 0.25 loss gives about
                // 133.3 kW.
                double enginePower = wheelPower / (1.0 - driveLoss);

                // Converts watts to mechanical horsepower.
                hpRaw[i] = enginePower / 745.699872;
            }

            int smoothHp = 20;
            // Second smoothing pass: each positive point becomes the mean of the positive values
            // within ±20 samples. Points that are 0 stay without an estimate.
            for (int i = smoothHp; i < sorted.Count - smoothHp; i++)
            {
                if (hpRaw[i] <= 0) continue;
                double hpSum = 0; int hpCnt = 0;
                for (int j = i - smoothHp; j <= i + smoothHp; j++)
                    if (hpRaw[j] > 0) { hpSum += hpRaw[j]; hpCnt++; }
                if (hpCnt == 0) continue;
                double hp = hpSum / hpCnt;
                // Torque in lb-ft is hp · 5252 / rpm, and Math.Max keeps the divisor at least 1.
                // For example, 300 hp at 5252 rpm gives 300, stored as 342 after the 1.14 factor.
                double tq = hp * 5252.0 / Math.Max(1, smoothedRpm[i]);

                sorted[i]["HP_Est"] = hp;
                sorted[i]["TQ_Est"] = tq * 1.14;
            }

            // The comparison log stops here; its rows keep the values but get no channel entries.
            if (!updateChannelList) return;

            var hpVals = rows.Where(r => r.ContainsKey("HP_Est")).Select(r => r["HP_Est"]).ToList();
            var tqVals = rows.Where(r => r.ContainsKey("TQ_Est")).Select(r => r["TQ_Est"]).ToList();
            // A channel is only created or updated when more than 10 rows got a value. An existing
            // channel keeps its Visible setting.
            if (hpVals.Count > 10)
            {
                var hpCh = _channels.FirstOrDefault(c => c.Name == "HP_Est");
                if (hpCh != null) { hpCh.Min = hpVals.Min(); hpCh.Max = hpVals.Max(); hpCh.Color = Color.FromRgb(100,200,255); }
                else _channels.Add(new LogChannel { Name = "HP_Est", Color = Color.FromRgb(100,200,255), Visible = false, Min = hpVals.Min(), Max = hpVals.Max(), IsCalc = true });
            }
            if (tqVals.Count > 10)
            {
                var tqCh = _channels.FirstOrDefault(c => c.Name == "TQ_Est");
                if (tqCh != null) { tqCh.Min = tqVals.Min(); tqCh.Max = tqVals.Max(); tqCh.Color = Color.FromRgb(255,100,255); }
                else _channels.Add(new LogChannel { Name = "TQ_Est", Color = Color.FromRgb(255,100,255), Visible = false, Min = tqVals.Min(), Max = tqVals.Max(), IsCalc = true });
            }
        }

        /// <summary>
        /// Fills the summary cards from filtered rows limited to the current x view. Comparison
        /// figures use the comparison log's own time or rpm column. Any exception is swallowed,
        /// leaving earlier text in place.
        /// </summary>
        private void RunAnalysis()
        {
            try
            {
                string xCol = string.IsNullOrEmpty(_xAxisCol) ? _timeCol : _xAxisCol;
                var rows = GetFilteredRows();
                // When the view is empty or invalid, all filtered rows are used instead.
                var viewRows = _viewXMax > _viewXMin && rows.Count > 0
                    ? rows.Where(r => r.ContainsKey(xCol) && r[xCol] >= _viewXMin && r[xCol] <= _viewXMax).ToList()
                    : rows;
                if (viewRows.Count == 0) viewRows = rows;

                var rows2 = GetFilteredComparisonRows();
                if (rows2 != null)
                {
                    // The primary log's view limits are applied to the comparison log's own x
                    // values.
                    string xCol2 = string.IsNullOrEmpty(_xAxisCol) ? _timeCol2 : _rpmCol2;
                    var vr2 = _viewXMax > _viewXMin
                        ? rows2.Where(r => r.ContainsKey(xCol2) && r[xCol2] >= _viewXMin && r[xCol2] <= _viewXMax).ToList()
                        : rows2;
                    // If nothing from the comparison falls inside the view, the whole filtered
                    // comparison is kept.
                    if (vr2.Count > 0) rows2 = vr2;
                }

                // A missing box or text that doesn't parse falls back to the default range.
                if (!int.TryParse(txtFATSStart?.Text, out int fatsStart)) fatsStart = 4200;
                if (!int.TryParse(txtFATSEnd?.Text, out int fatsEnd)) fatsEnd = 6500;

                // CalcFATS returns -1 when no qualifying run is found, which shows as "--".
                double fats = CalcFATS(viewRows, fatsStart, fatsEnd);
                txtFATS.Text = fats > 0 ? fats.ToString("F3") + "s" : "--";
                txtFATSRange.Text = fatsStart.ToString() + "-" + fatsEnd.ToString() + " RPM";

                if (rows2 != null)
                {
                    double fats2 = CalcFATS(rows2, fatsStart, fatsEnd, _rpmCol2, _timeCol2);
                    txtFATSCompare.Text = "vs " + (fats2 > 0 ? fats2.ToString("F3") + "s" : "--");
                    txtFATSCompare.Visibility = Visibility.Visible;
                }
                else txtFATSCompare.Visibility = Visibility.Collapsed;

                // Peak HP/TQ (main)
                if (viewRows.Any(r => r.ContainsKey("HP_Est")))
                {
                    // Takes the row with the highest HP_Est that also has rpm. If none has rpm, pk
                    // is null and the text is left as it was.
                    var pk = viewRows.Where(r => r.ContainsKey("HP_Est") && r.ContainsKey(_rpmCol)).OrderByDescending(r => r["HP_Est"]).FirstOrDefault();
                    if (pk != null) { txtPeakHP.Text = pk["HP_Est"].ToString("F0") + " hp"; txtPeakHPRPM.Text = "@ " + pk[_rpmCol].ToString("F0") + " RPM"; }
                }
                else { txtPeakHP.Text = "--"; txtPeakHPRPM.Text = ""; }
                if (rows2 != null && rows2.Any(r => r.ContainsKey("HP_Est")))
                {
                    // The comparison peak shows only the value, with no rpm.
                    double pk2 = rows2.Where(r => r.ContainsKey("HP_Est")).Max(r => r["HP_Est"]);
                    txtPeakHPCompare.Text = "vs " + pk2.ToString("F0") + " hp";
                    txtPeakHPCompare.Visibility = Visibility.Visible;
                }
                else txtPeakHPCompare.Visibility = Visibility.Collapsed;

                if (viewRows.Any(r => r.ContainsKey("TQ_Est")))
                {
                    var pk = viewRows.Where(r => r.ContainsKey("TQ_Est") && r.ContainsKey(_rpmCol)).OrderByDescending(r => r["TQ_Est"]).FirstOrDefault();
                    if (pk != null) { txtPeakTQ.Text = pk["TQ_Est"].ToString("F0") + " lb-ft"; txtPeakTQRPM.Text = "@ " + pk[_rpmCol].ToString("F0") + " RPM"; }
                }
                else { txtPeakTQ.Text = "--"; txtPeakTQRPM.Text = ""; }
                if (rows2 != null && rows2.Any(r => r.ContainsKey("TQ_Est")))
                {
                    double pk2 = rows2.Where(r => r.ContainsKey("TQ_Est")).Max(r => r["TQ_Est"]);
                    txtPeakTQCompare.Text = "vs " + pk2.ToString("F0") + " lb-ft";
                    txtPeakTQCompare.Visibility = Visibility.Visible;
                }
                else txtPeakTQCompare.Visibility = Visibility.Collapsed;

                if (viewRows.Any(r => r.ContainsKey("BoostActual_PSI")))
                {
                    double pkA = viewRows.Where(r => r.ContainsKey("BoostActual_PSI")).Max(r => r["BoostActual_PSI"]);
                    // A missing desired channel gives 0, and a peak of 0 or less shows "--".
                    double pkD = viewRows.Any(r => r.ContainsKey("BoostDesired_PSI")) ? viewRows.Where(r => r.ContainsKey("BoostDesired_PSI")).Max(r => r["BoostDesired_PSI"]) : 0;
                    txtPeakBoostActual.Text = pkA.ToString("F1");
                    txtPeakBoostDesired.Text = pkD > 0 ? pkD.ToString("F1") : "--";
                }
                else { txtPeakBoostActual.Text = "--  /  --"; txtPeakBoostDesired.Text = "Act / Desired"; }
                if (rows2 != null && rows2.Any(r => r.ContainsKey("BoostActual_PSI")))
                {
                    double pk2 = rows2.Where(r => r.ContainsKey("BoostActual_PSI")).Max(r => r["BoostActual_PSI"]);
                    txtPeakBoostCompare.Text = "vs " + pk2.ToString("F1") + " PSI";
                    txtPeakBoostCompare.Visibility = Visibility.Visible;
                }
                else txtPeakBoostCompare.Visibility = Visibility.Collapsed;

                // Uses the wideband column if any view row has it, otherwise an "AFR_Calc" key if
                // present, otherwise nothing.
                string afrSrc = viewRows.Any(r => r.ContainsKey(_wbafrCol)) ? _wbafrCol : (viewRows.Any(r => r.ContainsKey("AFR_Calc")) ? "AFR_Calc" : null);
                if (afrSrc != null && viewRows.Any(r => r.ContainsKey(afrSrc) && r.ContainsKey(_loadCol) && r[_loadCol] > _loadThreshold))
                {
                    // The minimum value under load, above the load threshold, is taken as the
                    // richest point.
                    double rich = viewRows.Where(r => r.ContainsKey(afrSrc) && r.ContainsKey(_loadCol) && r[_loadCol] > _loadThreshold).Min(r => r[afrSrc]);
                    // A lambda column (values below 5, as for the target AFR) is turned into AFR.
                    if (rich < 5.0) rich *= 14.7;
                    // A lambda column reading 0.82 becomes 12.054 AFR and shows as λ 0.820.
                    double lam = rich / 14.7;
                    txtMinAFR.Text = rich.ToString("F2") + ":1";
                    txtMinAFRLambda.Text = "λ " + lam.ToString("F3");
                }
                else { txtMinAFR.Text = "--"; txtMinAFRLambda.Text = ""; }
                if (rows2 != null)
                {
                    // The comparison uses the primary log's resolved AFR and load column names and
                    // its threshold.
                    string afrSrc2 = rows2.Any(r => r.ContainsKey(_wbafrCol)) ? _wbafrCol : (rows2.Any(r => r.ContainsKey("AFR_Calc")) ? "AFR_Calc" : null);
                    if (afrSrc2 != null && rows2.Any(r => r.ContainsKey(afrSrc2) && r.ContainsKey(_loadCol) && r[_loadCol] > _loadThreshold))
                    {
                        double rich2 = rows2.Where(r => r.ContainsKey(afrSrc2) && r.ContainsKey(_loadCol) && r[_loadCol] > _loadThreshold).Min(r => r[afrSrc2]);
                        if (rich2 < 5.0) rich2 *= 14.7;
                        txtMinAFRCompare.Text = "vs " + rich2.ToString("F2") + ":1";
                        txtMinAFRCompare.Visibility = Visibility.Visible;
                    }
                    else txtMinAFRCompare.Visibility = Visibility.Collapsed;
                }
                else txtMinAFRCompare.Visibility = Visibility.Collapsed;
            }
            catch { }
        }

        /// <summary>
        /// Toggling the WOT filter changes GetFilteredRows, so both the summary and the chart are
        /// redone.
        /// </summary>
        private void WotFilter_Changed(object s, RoutedEventArgs e)
        {
            if (_rows.Count == 0) return;
            RunAnalysis();
            RedrawChart();
        }

        /// <summary>
        /// Finds the shortest time for rpm to climb from a start window to the end rpm. Any row in
        /// [start, start+200] can begin a run, and the scan moves forward in the given row order
        /// without re-sorting. For example, 4250 rpm at t = 10.0 rising without a dip to 6510 rpm
        /// at t = 13.2 gives 3.2 s. Returns -1 if no run qualifies.
        /// </summary>
        private double CalcFATS(List<Dictionary<string, double>> rows, int rpmStart, int rpmEnd,
            string rpmCol = null, string timeCol = null)
        {
            if (rpmCol == null) rpmCol = _rpmCol;
            if (timeCol == null) timeCol = _timeCol;
            try
            {
                var sorted = rows.Where(r => r.ContainsKey(rpmCol) && r.ContainsKey(timeCol)).ToList();
                double best = double.MaxValue;
                for (int i = 0; i < sorted.Count; i++)
                {
                    if (sorted[i][rpmCol] < rpmStart || sorted[i][rpmCol] > rpmStart + 200) continue;
                    double t1 = sorted[i][timeCol];
                    for (int j = i + 1; j < sorted.Count; j++)
                    {
                        // Dropping below the starting rpm ends the attempt; an equal rpm continues
                        // it.
                        if (sorted[j][rpmCol] < sorted[i][rpmCol]) break;
                        if (sorted[j][rpmCol] >= rpmEnd)
                        {
                            double e = sorted[j][timeCol] - t1;
                            // Only positive elapsed times count, so rows with equal or backward
                            // time can't win.
                            if (e > 0 && e < best) best = e;
                            break;
                        }
                    }
                }
                return best == double.MaxValue ? -1 : best;
            }
            catch { return -1; }
        }

        /// <summary>
        /// Reruns the power estimate for both logs with the current dyno settings. The channel list
        /// is rebuilt so the tooltips show the new Min and Max.
        /// </summary>
        private void Recalculate_Click(object s, RoutedEventArgs e)
        {
            if (_rows.Count == 0) return;
            CalcPowerChannels();
            if (_rows2 != null) ComputeCalcChannelsForComparisonLog();
            BuildChannelList();
            RunAnalysis();
            RedrawChart();
        }

        private void DynoSettings_Changed(object s, System.Windows.Controls.TextChangedEventArgs e)
        {
        }

        /// <summary>
        /// Rebuilds the channel panel from _channels, keeping names that contain the search text
        /// (case-insensitive). Each checkbox closure captures its LogChannel. Visibility lives on
        /// the channel, not on the control, so rebuilding keeps it.
        /// </summary>
        private void BuildChannelList()
        {
            pnlChannels.Children.Clear();
            string filter = txtSearch?.Text?.ToLower() ?? "";
            foreach (var ch in _channels)
            {
                if (!string.IsNullOrEmpty(filter) && !ch.Name.ToLower().Contains(filter)) continue;
                var sp = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new System.Windows.Thickness(0, 2, 0, 2) };
                sp.Children.Add(new Border { Width = 12, Height = 12, Background = new SolidColorBrush(ch.Color), Margin = new System.Windows.Thickness(0, 0, 4, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center, ToolTip = ch.IsCalc ? "Calculated" : "Logged" });
                var cb = new System.Windows.Controls.CheckBox { IsChecked = ch.Visible, VerticalAlignment = System.Windows.VerticalAlignment.Center, Foreground = new SolidColorBrush(ch.Color) };
                cb.Checked += (s, e) => { ch.Visible = true; RedrawChart(); };
                cb.Unchecked += (s, e) => { ch.Visible = false; RedrawChart(); };
                sp.Children.Add(cb);
                // Marks calculated channels.
                if (ch.IsCalc) sp.Children.Add(new TextBlock { Text = "⚡", Foreground = new SolidColorBrush(Color.FromRgb(180,180,0)), FontSize = 9, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new System.Windows.Thickness(0,0,2,0) });
                sp.Children.Add(new TextBlock { Text = ch.Name, Foreground = new SolidColorBrush(ch.Color), FontSize = 11, FontFamily = new System.Windows.Media.FontFamily("Consolas"), VerticalAlignment = System.Windows.VerticalAlignment.Center, ToolTip = ch.Name + "  Min:" + ch.Min.ToString("F3") + "  Max:" + ch.Max.ToString("F3") });
                pnlChannels.Children.Add(sp);
            }
        }

        private void Search_TextChanged(object s, TextChangedEventArgs e) => BuildChannelList();

        /// <summary>
        /// The list is rebuilt so the checkboxes show the new Visible values.
        /// </summary>
        private void SelectAllChannels_Click(object s, RoutedEventArgs e) { foreach (var ch in _channels) ch.Visible = true; BuildChannelList(); RedrawChart(); }
        private void SelectNoChannels_Click(object s, RoutedEventArgs e) { foreach (var ch in _channels) ch.Visible = false; BuildChannelList(); RedrawChart(); }

        /// <summary>
        /// Switches between the time and rpm axes and resets both view and data range to the new
        /// column's extent over all rows, ignoring the gear filter.
        /// </summary>
        private void XAxis_Changed(object s, RoutedEventArgs e)
        {
            if (_rows.Count == 0) return;
            _xAxisCol = rbXRPM?.IsChecked == true ? _rpmCol : "";
            string xCol = string.IsNullOrEmpty(_xAxisCol) ? _timeCol : _xAxisCol;
            var vals = _rows.Where(r => r.ContainsKey(xCol)).Select(r => r[xCol]).ToList();
            if (vals.Count == 0) return;
            _dataXMin = _viewXMin = vals.Min(); _dataXMax = _viewXMax = vals.Max();
            RedrawChart();
        }

        /// <summary>
        /// Adds an "All" button with Tag -1, then one button per distinct rounded gear from 0 to 8,
        /// with 0 shown as "N". Math.Round rounds half to even, so 2.4 and 2.5 both become gear 2.
        /// A missing base style is ignored.
        /// </summary>
        private void BuildGearButtons()
        {
            pnlGearButtons.Children.Clear();
            Style baseStyle = null;
            try { baseStyle = (Style)FindResource("BaseButtonStyle"); } catch { }
            var allBtn = new Button { Content = "All", Padding = new System.Windows.Thickness(6,2,6,2), Margin = new System.Windows.Thickness(0,0,3,3), Tag=-1, FontSize=11, FontWeight=System.Windows.FontWeights.Bold, Background=new SolidColorBrush(Color.FromRgb(50,50,0)), Foreground=new SolidColorBrush(Color.FromRgb(255,224,0)) };
            if (baseStyle != null) allBtn.Style = baseStyle;
            allBtn.Click += GearFilter_Click;
            pnlGearButtons.Children.Add(allBtn);
            // Without a gear column only "All" is shown.
            if (!_rows.Any(r=>r.ContainsKey(_gearCol))) return;
            var gears = _rows.Where(r=>r.ContainsKey(_gearCol)).Select(r=>(int)Math.Round(r[_gearCol])).Distinct().Where(g=>g>=0&&g<=8).OrderBy(g=>g).ToList();
            foreach (int g in gears)
            {
                var btn = new Button { Content=g==0?"N":g.ToString(), Padding=new System.Windows.Thickness(6,2,6,2), Margin=new System.Windows.Thickness(0,0,3,3), Tag=g, FontSize=11, Background=new SolidColorBrush(Color.FromRgb(20,20,20)), Foreground=new SolidColorBrush(Color.FromRgb(255,224,0)) };
                if (baseStyle != null) btn.Style = baseStyle;
                btn.Click += GearFilter_Click;
                pnlGearButtons.Children.Add(btn);
            }
        }

        /// <summary>
        /// The button's Tag becomes the filter, and the chosen button is highlighted. The view is
        /// then reset to the extent of the rows that pass the filters.
        /// </summary>
        private void GearFilter_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn) return;
            _gearFilter = (int)btn.Tag;
            foreach (var b in pnlGearButtons.Children.OfType<Button>())
                b.Background = (int)b.Tag == _gearFilter ? new SolidColorBrush(Color.FromRgb(100,80,0)) : new SolidColorBrush(Color.FromRgb(20,20,20));
            string xCol = string.IsNullOrEmpty(_xAxisCol) ? _timeCol : _xAxisCol;
            var rows = GetFilteredRows();
            // If no filtered row has the x column, the view range is left unchanged.
            if (rows.Any(r=>r.ContainsKey(xCol)))
            {
                var vals = rows.Where(r=>r.ContainsKey(xCol)).Select(r=>r[xCol]).ToList();
                _dataXMin=_viewXMin=vals.Min(); _dataXMax=_viewXMax=vals.Max();
            }
            RunAnalysis(); RedrawChart();
        }

        /// <summary>
        /// Returns a new list on each call. The gear filter only applies when some row has the gear
        /// column, and it then drops rows that lack it.
        /// </summary>
        private List<Dictionary<string,double>> GetFilteredRows()
        {
            IEnumerable<Dictionary<string,double>> r = _rows;
            if (_gearFilter >= 0 && _rows.Any(rr=>rr.ContainsKey(_gearCol))) r = r.Where(rr=>rr.ContainsKey(_gearCol)&&(int)Math.Round(rr[_gearCol])==_gearFilter);
            if (chkWotFilter?.IsChecked == true) r = r.Where(rr => PassesWotFilter(rr, _loadCol, _rpmCol));
            return r.ToList();
        }

        /// <summary>
        /// Requires rpm in [2500, 8000]. A row with no load value passes; a load exactly at the
        /// threshold passes too.
        /// </summary>
        private bool PassesWotFilter(Dictionary<string,double> row, string loadCol, string rpmCol)
        {
            if (!row.ContainsKey(rpmCol)) return false;
            if (row[rpmCol] < 2500 || row[rpmCol] > 8000) return false;
            if (!string.IsNullOrEmpty(loadCol) && row.ContainsKey(loadCol) && row[loadCol] < _loadThreshold) return false;
            return true;
        }

        /// <summary>
        /// Returns null when there is no comparison log. Only the WOT filter applies, using the
        /// primary log's load column and threshold with the comparison rpm column.
        /// </summary>
        private List<Dictionary<string,double>> GetFilteredComparisonRows()
        {
            if (_rows2 == null) return null;
            IEnumerable<Dictionary<string,double>> r = _rows2;
            if (chkWotFilter?.IsChecked == true) r = r.Where(rr => PassesWotFilter(rr, _loadCol, _rpmCol2));
            return r.ToList();
        }
    }
}
