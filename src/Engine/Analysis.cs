/*
 * Analyzes CSV logs of current, voltage, time and optional temperature samples for one current
 * pulse, and writes a trimmed, annotated copy of the data. AnalyzeMulti loads each file through
 * LoadOne into parallel lists indexed by valid-row position across all files. It finds the start,
 * trough, fall and end rows and the temperature figures from those lists. It then re-reads the
 * sources to copy the rows around the pulse after a block of "# key,value" summary lines. Column
 * roles come from RoleOf, and results come back as strings: "ERROR:" or "WARNING:" prefixes on
 * failure, otherwise a space-separated key=value summary.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace CellTool.Engine
{
    public static class Analysis
    {
        /// <summary>
        /// Current in amps that a row must strictly exceed to count as the pulse start; the
        /// amplitude argument overrides it.
        /// </summary>
        public const double DefAmplitude = 10.0;
        /// <summary>
        /// Current in amps below which the pulse counts as fallen; the fall check also lets later
        /// rows reach this plus DefAnchorTol.
        /// </summary>
        public const double DefAnchorThreshold = 1.0;
        /// <summary>
        /// Seconds after a candidate fall row during which current must stay at or below the anchor
        /// threshold plus tolerance.
        /// </summary>
        public const double DefAnchorRun = 0.01;
        public const double DefAnchorBackRows = 0.01;
        /// <summary>
        /// Amps added to the anchor threshold in the fall check; AnalyzeMulti always uses this
        /// constant, and no argument overrides it.
        /// </summary>
        public const double DefAnchorTol = 1.0;
        /// <summary>
        /// Seconds after the start that end the trough window by default. The anchor temperature
        /// always uses this constant offset, even when windowSeconds is passed, and the rise rate
        /// subtracts it from the duration.
        /// </summary>
        public const double DefWindowSeconds = 20.0;
        /// <summary>
        /// Seconds after the start before the trough search begins, so the start row itself is
        /// normally excluded.
        /// </summary>
        public const double DefPeakJitter = 0.01;
        /// <summary>
        /// Number of valid rows copied before the start row into the output file; DefPadAfterRows
        /// does the same after the end row.
        /// </summary>
        public const int DefPadRows = 100;
        public const int DefPadAfterRows = 100;

        /// <summary>
        /// Single-file form of AnalyzeMulti. A null source returns an error string without touching
        /// the disk, and every other argument passes through unchanged.
        /// </summary>
        public static string Analyze(string src, string? dst = null,
            double? amplitude = null, double? anchorThreshold = null,
            double? anchorRun = null,
            double? anchorBackRows = null, double? windowSeconds = null,
            double? peakJitter = null, int? padRows = null, int? padAfterRows = null)
        {
            if (src == null) return "ERROR: 未指定源文件";
            return AnalyzeMulti(new[] { src }, dst, amplitude, anchorThreshold, anchorRun,
                anchorBackRows, windowSeconds, peakJitter, padRows, padAfterRows);
        }

        // 多份文件按顺序拼接后分析:
        //   起峰 = 首个电流 > 阈值的行
        //   谷值 = [起峰时间 + peakJitter, 起峰时间 + windowSeconds] 内最低电压
        //   结束行 = 电流回落到锚点阈值以下前的最后一行
        //   锚点温度 = 起峰后 DefWindowSeconds 秒附近最近一行的温度
        //   升温速率 = (结束温度 - 锚点温度) / (持续时间 - DefWindowSeconds)
        public static string AnalyzeMulti(string[] srcs, string? dst = null,
            double? amplitude = null, double? anchorThreshold = null,
            double? anchorRun = null,
            double? anchorBackRows = null, double? windowSeconds = null,
            double? peakJitter = null, int? padRows = null, int? padAfterRows = null)
        {
            // Writes numbers with up to ten fixed decimals and no trailing zeros, in the invariant
            // culture so the separator is always '.'. For example, 1.5 gives "1.5000000000",
            // trimmed to "1.5", and 2.0 ends as "2".
            string Fmt(double v)
            {
                if (double.IsNaN(v)) return "NaN";
                var t = v.ToString("F10", CultureInfo.InvariantCulture).TrimEnd('0').TrimEnd('.');
                // Catches values that round to zero, e.g. -0.00000000001 becomes "-0" after
                // trimming and is written as "0".
                if (t.Length == 0 || t == "-" || t == "-0") return "0";
                return t;
            }
            // Every source is checked for existence before any is read, so a missing later file
            // fails before any work starts.
            if (srcs == null || srcs.Length == 0) return "ERROR: 未指定源文件";
            foreach (var s in srcs)
                if (!File.Exists(s)) return "ERROR: 找不到文件 " + s;

            // Each null argument falls back to its Def constant.
            double amp = amplitude ?? DefAmplitude;
            double anchorTh = anchorThreshold ?? DefAnchorThreshold;
            double aRun = anchorRun ?? DefAnchorRun;
            double win = windowSeconds ?? DefWindowSeconds;
            double aTol = DefAnchorTol;
            double pJitter = peakJitter ?? DefPeakJitter;
            int pRows = padRows ?? DefPadRows;
            int pAfterRows = padAfterRows ?? DefPadAfterRows;

            // Without a destination, output goes next to the first source as <name>_analyzed.csv;
            // a bare file name with no directory part resolves to the current directory.
            if (dst == null)
            {
                string b = Path.GetFileNameWithoutExtension(srcs[0]);
                var d = Path.GetDirectoryName(srcs[0]);
                dst = Path.Combine(string.IsNullOrEmpty(d) ? "." : d, b + "_analyzed.csv");
            }

            // These four lists stay parallel: index i in each refers to the same valid data row,
            // counted across all files in order.
            var cur = new List<double>();
            var vol = new List<double>();
            var tval = new List<double?>();      // null = Time 列空
            // A row with an empty or unparseable Time cell reads as NaN, so every comparison
            // against it is false and the forward time scans below stop at that row.
            double TimeAt(int i) => tval[i] ?? double.NaN;
            var temp = new List<double?>();      // null = 温度列空
            var headOut = new List<string>();
            var perFileHead = new List<int>();   // 每份文件的表头行数
            var perFileAdded = new List<int>();  // 每份文件的有效数据行数

            int aCol = -1, vCol = -1, tCol = -1, tmCol = -1;
            // Last known time of the files loaded so far; a file with no valid time leaves it
            // unchanged, so the order check compares against the latest file that had one.
            double? prevLastT = null;
            for (int k = 0; k < srcs.Length; k++)
            {
                // Only the first file fills headOut, so the output copies that file's header.
                // Every later file must still place current, voltage, time and temperature at the
                // same column indexes, or concatenation is refused.
                var err = LoadOne(srcs[k], k == 0 ? headOut : null, cur, vol, tval, temp,
                    out int hC, out int added, out _, out double lT,
                    out int ac, out int vc, out int tc, out int tmc, prevLastT, k + 1);
                if (err != null) return err;
                if (k == 0) { aCol = ac; vCol = vc; tCol = tc; tmCol = tmc; }
                else if (ac != aCol || vc != vCol || tc != tCol || tmc != tmCol)
                    return "ERROR: 第 " + (k + 1) + " 份文件列结构与第 1 份不一致,无法拼接";
                // Header line counts and valid-row counts are kept per file so the writer can skip
                // each header and map rows back to global indexes.
                perFileHead.Add(hC);
                perFileAdded.Add(added);
                prevLastT = double.IsNaN(lT) ? prevLastT : lT;
            }

            int N = cur.Count;
            if (N == 0) return "ERROR: 无有效数据行";

            // 起峰:首个电流 > 阈值
            int startIdx = -1;
            // The start is the first row across all files whose current is strictly above the
            // threshold; if there is none, nothing is written.
            for (int i = 0; i < N; i++) if (cur[i] > amp) { startIdx = i; break; }
            if (startIdx == -1) return "WARNING: 未检出起峰，已跳过";
            double startTime = TimeAt(startIdx);

            // Example: a start at 5.0 s with default settings searches for the trough in [5.01 s,
            // 25.0 s].
            double peakDeadline = startTime + pJitter;
            double endTWin = startTime + win;

            // ---------- 谷值电压 ----------
            int wStart = startIdx;
            while (wStart < N && TimeAt(wStart) < peakDeadline) wStart++;
            // If no row reaches the window start, the search collapses to the last row alone.
            if (wStart >= N) wStart = N - 1;
            int wEnd = wStart;
            while (wEnd + 1 < N && TimeAt(wEnd + 1) <= endTWin) wEnd++;

            // The strict comparison keeps the earliest row among equal minima.
            int vMinIdx = wStart; double vMin = vol[wStart];
            for (int i = wStart + 1; i <= wEnd; i++)
                if (vol[i] < vMin) { vMin = vol[i]; vMinIdx = i; }

            // ---------- 回落点:电流 < 锚点阈值,且之后 aRun 秒内电流不超过 阈值+容差 ----------
            int scanFrom = startIdx;
            if (scanFrom > N - 1) scanFrom = N - 1;
            int fallIdx = -1;
            // A fall candidate has current below the anchor threshold and is accepted only if no
            // row within aRun seconds after it exceeds threshold plus tolerance. With defaults, a
            // 0.5 A row at 30.000 s is rejected if any row up to 30.010 s carries more than 2 A.
            for (int i = scanFrom; i < N; i++)
            {
                if (cur[i] >= anchorTh) continue;
                bool okRun = true;
                double limit = TimeAt(i) + aRun;
                for (int j = i + 1; j < N; j++)
                {
                    // The check stops at the first row later than the limit, so it relies on rows
                    // being in time order.
                    if (TimeAt(j) > limit) break;
                    if (cur[j] > anchorTh + aTol) { okRun = false; break; }
                }
                if (okRun) { fallIdx = i; break; }
            }
            if (fallIdx == -1) return "WARNING: 未检出回落，已跳过";

            // 结束行:从回落点向前回溯到电流 ≥ 锚点阈值的行
            int endIdx = fallIdx;
            while (endIdx > startIdx && cur[endIdx] < anchorTh) endIdx--;
            // The backtrack lands on the last row before the fall whose current is at least the
            // anchor threshold, passing earlier low rows that failed the run check. For example,
            // currents 12, 0.5 (rejected), 3, 0.4 (accepted) put the end at the 3 A row. If the
            // backtrack reaches the start row, the fall row itself is used.
            if (endIdx <= startIdx) endIdx = fallIdx;

            double endVoltage = vol[endIdx];
            double endTime = TimeAt(endIdx);
            double duration = endTime - startTime;

            // Output range in 0-based global row indexes, clamped to the data; for example,
            // startIdx 50 with 100 pad rows starts at row 0.
            int outStart = startIdx - pRows; if (outStart < 0) outStart = 0;
            // 输出截止行:endIdx + padAfterRows
            int outEnd = endIdx + pAfterRows;
            if (outEnd >= N) outEnd = N - 1;

            // 最高温度
            int tMaxIdx = -1; double tMax = double.NegativeInfinity;
            // The maximum temperature is taken over all loaded rows, not just the pulse, and the
            // first of equal maxima wins.
            for (int i = 0; i < N; i++)
            {
                var t = temp[i];
                if (!t.HasValue) continue;
                if (t.Value > tMax) { tMax = t.Value; tMaxIdx = i; }
            }
            bool hasMax = tMaxIdx >= 0;
            // An empty temperature cell becomes NaN, which the has* flags turn into "N/A" in the
            // output.
            double tEnd = temp[endIdx] ?? double.NaN;
            bool hasEnd = !double.IsNaN(tEnd);

            // 锚点温度
            double tAnchor = double.NaN;
            {
                // The anchor row is whichever of the two rows around start + 20 s is closer in
                // time; ties go to the earlier row, and a NaN time counts as infinitely far. For
                // example, a start at 5.0 s with rows at 24.9 s and 25.05 s picks the 25.05 s row.
                double anchorTarget = startTime + DefWindowSeconds;
                int nearIdx = startIdx;
                while (nearIdx + 1 < N && TimeAt(nearIdx + 1) <= anchorTarget) nearIdx++;
                double d0 = Math.Abs(TimeAt(nearIdx) - anchorTarget);
                if (double.IsNaN(d0)) d0 = double.PositiveInfinity;
                if (nearIdx + 1 < N)
                {
                    double d1 = Math.Abs(TimeAt(nearIdx + 1) - anchorTarget);
                    if (double.IsNaN(d1)) d1 = double.PositiveInfinity;
                    if (d1 < d0) { nearIdx++; d0 = d1; }
                }
                tAnchor = temp[nearIdx] ?? double.NaN;
            }
            bool hasAnchor = !double.IsNaN(tAnchor);

            // 升温速率
            double windowDur = duration - DefWindowSeconds;
            // Gives °C per second over the time after the anchor point: duration 80 s, end 45 °C
            // and anchor 30 °C give (45 - 30) / 60 = 0.25. A duration of 20 s or less, or a
            // missing end or anchor temperature, gives N/A.
            double rise = (hasEnd && hasAnchor && windowDur > 0) ? ((tEnd - tAnchor) / windowDur) : double.NaN;
            bool hasRate = !double.IsNaN(rise);

            // 起始温度
            double tStart = temp[startIdx] ?? double.NaN;
            bool hasStartT = !double.IsNaN(tStart);

            // 写出
            var sb = new System.Text.StringBuilder();
            // Row numbers in this block are 1-based positions among valid data rows across all
            // files, not file line numbers.
            sb.Append("# StartThreshold_A,").Append(Fmt(amp)).Append('\n');
            sb.Append("# AnchorThreshold_A,").Append(Fmt(anchorTh)).Append('\n');
            sb.Append("# StartRow,").Append(startIdx + 1).Append('\n');
            sb.Append("# EndRow,").Append(endIdx + 1).Append('\n');
            sb.Append("# Duration_s,").Append(Fmt(duration)).Append('\n');
            sb.Append("# StartTime_s,").Append(Fmt(startTime)).Append('\n');
            sb.Append("# EndTime_s,").Append(Fmt(endTime)).Append('\n');
            sb.Append("# TroughRow,").Append(vMinIdx + 1).Append('\n');
            sb.Append("# TroughVoltage_V,").Append(Fmt(vMin)).Append('\n');
            // Trough time is written relative to the start time.
            sb.Append("# TroughTimeRel_s,").Append(Fmt(TimeAt(vMinIdx) - startTime)).Append('\n');
            sb.Append("# TroughTime_s,").Append(Fmt(TimeAt(vMinIdx) - startTime)).Append('\n');
            sb.Append("# EndVoltage_V,").Append(Fmt(endVoltage)).Append('\n');
            sb.Append("# PadRows,").Append(pRows).Append('\n');
            sb.Append("# MaxTemp_C,").Append(hasMax ? Fmt(tMax) : "N/A").Append('\n');
            sb.Append("# EndTemp_C,").Append(hasEnd ? Fmt(tEnd) : "N/A").Append('\n');
            sb.Append("# TempRiseRate_C_s,").Append(hasRate ? Fmt(rise) : "N/A").Append('\n');
            sb.Append("# StartTemp_C,").Append(hasStartT ? Fmt(tStart) : "N/A").Append('\n');
            sb.Append("# ============\n");

            // Output is UTF-8 with a byte order mark and '\n' line ends, and any existing file at
            // dst is overwritten.
            using (var w = new StreamWriter(dst, false, new System.Text.UTF8Encoding(true)))
            {
                w.NewLine = "\n";
                // All header lines but the last are copied first. The last one, the column header
                // found by LoadOne, follows the summary and gains a relative-time column.
                for (int i = 0; i < headOut.Count - 1; i++) w.WriteLine(headOut[i]);
                w.Write(sb.ToString());
                w.WriteLine(headOut[headOut.Count - 1] + ",\"时间\"");
                int kept = 0;
                bool earlyExit = false;
                for (int k = 0; k < srcs.Length && !earlyExit; k++)
                {
                    // Sources are re-read so each row's full set of cells can be copied, not only
                    // the parsed columns.
                    using var rd = new StreamReader(srcs[k], System.Text.Encoding.UTF8, true);
                    // Skipping exactly the header line count puts the reader on the first line
                    // after the column header.
                    int skip = 0;
                    while (skip < perFileHead[k] && rd.ReadLine() != null) skip++;
                    int nb = 0;
                    string? line;
                    while ((line = rd.ReadLine()) != null)
                    {
                        var cells = line.Split(',');
                        // These filters repeat LoadOne's row tests exactly, which keeps gIdx equal
                        // to the row's index in the parallel lists. Changing one without the other
                        // misaligns the copied rows and their times.
                        if (cells.Length > 0 && cells[0].Trim().Equals("DataEnd", StringComparison.OrdinalIgnoreCase)) break;
                        int need = Math.Max(aCol, vCol);
                        if (cells.Length <= need) continue;
                        var sc = Unq(cells[aCol]); var sv = Unq(cells[vCol]);
                        if (sc.Length == 0 || sv.Length == 0
                            || !double.TryParse(sc, NumberStyles.Float, CultureInfo.InvariantCulture, out _)
                            || !double.TryParse(sv, NumberStyles.Float, CultureInfo.InvariantCulture, out _)) continue;
                        // kept is the number of valid rows in earlier files, so kept + nb is the
                        // global index.
                        int gIdx = kept + (nb++);
                        if (gIdx < outStart) continue;
                        // Rows arrive in index order, so passing outEnd ends both loops.
                        if (gIdx > outEnd) { earlyExit = true; break; }
                        var sbRow = new System.Text.StringBuilder();
                        for (int ci = 0; ci < cells.Length; ci++)
                        {
                            if (ci > 0) sbRow.Append(',');
                            var cell = Unq(cells[ci]);
                            // Quotes are stripped from every cell and each numeric cell is
                            // rewritten through Fmt, so 1.50 and 1e-3 come out as 1.5 and 0.001.
                            if (cell.Length > 0 && double.TryParse(cell, NumberStyles.Float, CultureInfo.InvariantCulture, out var num))
                            {
                                sbRow.Append(Fmt(num));
                            }
                            else sbRow.Append(cell);
                        }
                        // The added column holds time relative to the start and stays empty when
                        // the row has no time.
                        sbRow.Append(',');
                        var rowT = tval[gIdx];
                        if (rowT.HasValue) sbRow.Append(Fmt(rowT.Value - startTime));
                        w.WriteLine(sbRow.ToString());
                    }
                    if (earlyExit) break;
                    kept += perFileAdded[k];
                }
            }

            string maxTStr = hasMax ? Fmt(tMax) : "N/A";
            string startTStr = hasStartT ? Fmt(tStart) : "N/A";
            string endTStr = hasEnd ? Fmt(tEnd) : "N/A";
            string anchorT = hasAnchor ? Fmt(tAnchor) : "N/A";
            string riseStr = hasRate ? Fmt(rise) : "N/A";
            // Row fields here are 1-based, as in the file summary, while outStart and outEnd are
            // 0-based indexes; temp20 carries the anchor temperature.
            string[] parts = new[] { "parts=", srcs.Length.ToString(),
                " startRow=", (startIdx + 1).ToString(),
                " startTime=", Fmt(startTime),
                " endRow=", (endIdx + 1).ToString(),
                " endTime=", Fmt(endTime),
                " duration=", Fmt(duration),
                " troughRow=", (vMinIdx + 1).ToString(),
                " troughV=", Fmt(vMin),
                " troughTime=", Fmt(TimeAt(vMinIdx) - startTime),
                " endVoltage=", Fmt(endVoltage),
                " maxTemp=", maxTStr,
                " endTemp=", endTStr,
                " temp20=", anchorT,
                " riseRate=", riseStr,
                " startTemp=", startTStr,
                " outStart=", outStart.ToString(),
                " outEnd=", outEnd.ToString(),
                " validRows=", N.ToString()
            };
            return string.Concat(parts);
        }

        // Load one file: data rows appended in file order; a file without a Time column is rejected.
        private static string? LoadOne(string path, List<string>? headOut,
            List<double> cur, List<double> vol,
            List<double?> tval, List<double?> temp,
            out int headCount, out int added,
            out double firstT, out double lastT,
            out int aCol, out int vCol, out int tCol, out int tmpCol,
            double? prevLastT, int fileNo)
        {
            // Every out value is set first because the method can return an error before any data
            // row is read.
            headCount = 0;
            added = 0;
            firstT = double.NaN;
            lastT = double.NaN;
            aCol = vCol = tCol = tmpCol = -1;
            var fileName = Path.GetFileName(path);
            var head = new List<string>();
            using (var fr = new StreamReader(path, System.Text.Encoding.UTF8, true))
            {
                bool headDone = false;
                string? line;
                while ((line = fr.ReadLine()) != null)
                {
                    var cells = line.Split(',');
                    // Header lines are collected until the first line that names both a current
                    // and a voltage column. That line ends the header, must also name a time
                    // column, and fixes the column indexes for the rest of the file.
                    if (!headDone)
                    {
                        // Every line up to and including the column header is kept, so headCount
                        // counts the column header too.
                        head.Add(line);
                        int ac = -1, vc = -1, tc = -1, cc = -1;
                        // When a role appears in more than one cell, the rightmost cell wins.
                        for (int i = 0; i < cells.Length; i++)
                        {
                            var role = RoleOf(cells[i]);
                            if (role == "A") ac = i;
                            else if (role == "V") vc = i;
                            else if (role == "T") tc = i;
                            else if (role == "C") cc = i;
                        }
                        if (ac >= 0 && vc >= 0)
                        {
                            aCol = ac; vCol = vc; tCol = tc; tmpCol = cc;
                            if (tc < 0) return $"ERROR: 第 {fileNo} 份文件({fileName})无可识别的 Time 列";
                            headDone = true;
                        }
                        continue;
                    }
                    // A first cell reading DataEnd, in any letter case, stops reading. Rows with
                    // too few cells, or with an empty or non-numeric current or voltage, are
                    // skipped.
                    if (cells.Length > 0 && cells[0].Trim().Equals("DataEnd", StringComparison.OrdinalIgnoreCase)) break;
                    int need = Math.Max(aCol, vCol);
                    if (cells.Length <= need) continue;
                    var sa = Unq(cells[aCol]);
                    var sv = Unq(cells[vCol]);
                    if (sa.Length == 0 || sv.Length == 0
                        || !double.TryParse(sa, NumberStyles.Float, CultureInfo.InvariantCulture, out double a)
                        || !double.TryParse(sv, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) continue;
                    // Missing time or temperature is stored as null rather than dropping the row,
                    // so indexes still match the writer's count.
                    double? timeV = null;
                    if (tCol < cells.Length)
                    {
                        var ts = Unq(cells[tCol]);
                        if (ts.Length > 0 && double.TryParse(ts, NumberStyles.Float, CultureInfo.InvariantCulture, out double t))
                            timeV = t;
                    }
                    double? tempV = null;
                    if (tmpCol >= 0 && tmpCol < cells.Length)
                    {
                        var temps = Unq(cells[tmpCol]);
                        if (temps.Length > 0 && double.TryParse(temps, NumberStyles.Float, CultureInfo.InvariantCulture, out double c))
                            tempV = c;
                    }
                    cur.Add(a);
                    vol.Add(v);
                    tval.Add(timeV);
                    temp.Add(tempV);
                    added++;
                    // firstT and lastT track only rows that carried a time.
                    if (timeV.HasValue)
                    {
                        double tt = timeV.Value;
                        if (double.IsNaN(firstT)) firstT = tt;
                        lastT = tt;
                    }
                }
            }
            // A file whose header never names both current and voltage also ends here, since it
            // adds no rows.
            if (added == 0) return $"ERROR: 第 {fileNo} 份文件({fileName})无有效数据行";
            // A file must not start earlier than the previous one ended, allowing 1e-9 s of
            // rounding; equal times pass.
            if (prevLastT != null && !double.IsNaN(firstT) && firstT < prevLastT.Value - 1e-9)
                return $"ERROR: 第 {fileNo} 份文件({fileName})起始时间早于上一份结尾,拼接顺序有误或存在重复段";
            // headOut is replaced only after every check passes.
            if (headOut != null) { headOut.Clear(); headOut.AddRange(head); }
            headCount = head.Count;
            return null;
        }

        /// <summary>
        /// Trims whitespace, removes one surrounding pair of double quotes, then trims again; for
        /// example, ' "3.2 " ' gives "3.2". Quotes inside the text are left alone.
        /// </summary>
        private static string Unq(string s)
        {
            var t = s.Trim();
            if (t.Length >= 2 && t[0] == '"' && t[t.Length - 1] == '"') t = t.Substring(1, t.Length - 2).Trim();
            return t;
        }
        /// <summary>
        /// Classifies a header cell first by the unit in its first [...] bracket, then by its name.
        /// The upper-cased unit is tested for A before V, so "mA" and "VA" mean current and "mV"
        /// means voltage; a degree sign, ℃ or '~' means temperature. Otherwise, names starting with
        /// "time" or "t/" in any case, or containing 时间, mean time, and 电流, 电压 and 温度 mean current,
        /// voltage and temperature. For example, "Time[s]" passes the unit test and is classed as
        /// time.
        /// </summary>
        private static string RoleOf(string cell)
        {
            var v = Unq(cell);
            if (v.Length == 0) return "";
            var m = Regex.Match(v, "\\[([^\\]]*)\\]");
            var u = m.Success ? m.Groups[1].Value.Trim().ToUpperInvariant() : "";
            if (u.Contains("A")) return "A";
            if (u.Contains("V")) return "V";
            if (u.Contains("\u00B0") || u.Contains("\u2103") || u.Contains("~")) return "C";
            var lower = v.ToLowerInvariant();
            if (lower.StartsWith("time") || lower.StartsWith("t/") || v.Contains("时间")) return "T";
            if (v.Contains("电流")) return "A";
            if (v.Contains("电压")) return "V";
            if (v.Contains("温度")) return "C";
            return "";
        }

        // Probe a file: header lines, first/last valid Time and the first time step dt.
        // Returns null on success: headText + firstT/lastT/dt out。
        public static string? Probe(string path, out double firstT, out double lastT,
            out double dt, out List<string>? headText)
        {
            // Header detection matches LoadOne but ignores temperature. Rows without a parseable
            // time are skipped here, so firstT, lastT and dt come only from timed rows. dt is the
            // second timed row's time minus the first's, and stays NaN when only one such row
            // exists.
            firstT = lastT = dt = double.NaN;
            headText = null;
            if (!File.Exists(path)) return "ERROR: 找不到文件 " + path;
            var head = new List<string>();
            int aCol = -1, vCol = -1, tCol = -1;
            using (var fr = new StreamReader(path, System.Text.Encoding.UTF8, true))
            {
                bool headDone = false;
                string? line;
                while ((line = fr.ReadLine()) != null)
                {
                    var cells = line.Split(',');
                    if (!headDone)
                    {
                        head.Add(line);
                        int ac = -1, vc = -1, tc = -1;
                        for (int i = 0; i < cells.Length; i++)
                        {
                            var role = RoleOf(cells[i]);
                            if (role == "A") ac = i;
                            else if (role == "V") vc = i;
                            else if (role == "T") tc = i;
                        }
                        if (ac >= 0 && vc >= 0)
                        {
                            if (tc < 0) return "ERROR: 无可识别的 Time 列";
                            aCol = ac; vCol = vc; tCol = tc; headDone = true;
                        }
                        continue;
                    }
                    if (cells.Length > 0 && cells[0].Trim().Equals("DataEnd", StringComparison.OrdinalIgnoreCase)) break;
                    if (cells.Length <= Math.Max(aCol, vCol)) continue;
                    var sc = Unq(cells[aCol]);
                    var sv = Unq(cells[vCol]);
                    if (sc.Length == 0 || sv.Length == 0
                        || !double.TryParse(sc, NumberStyles.Float, CultureInfo.InvariantCulture, out _)
                        || !double.TryParse(sv, NumberStyles.Float, CultureInfo.InvariantCulture, out _)) continue;
                    if (tCol >= cells.Length) continue;
                    var ts = Unq(cells[tCol]);
                    if (ts.Length == 0 || !double.TryParse(ts, NumberStyles.Float, CultureInfo.InvariantCulture, out var tV)) continue;
                    if (double.IsNaN(firstT)) firstT = tV;
                    else if (double.IsNaN(dt)) dt = tV - firstT;
                    lastT = tV;
                }
            }
            // The header list is returned only when at least one timed row was found.
            if (double.IsNaN(firstT)) return "ERROR: 文件无可用的时间数据";
            headText = head;
            return null;
        }
    }
}
