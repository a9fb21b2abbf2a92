/*
 * Runs the whole discharge-test pipeline over one folder of csv files. Source files are picked by
 * name, analysis leftovers whose source csv is gone are deleted, and each source is probed once
 * for its first and last time values, sample step and header. Sources whose times join end to
 * start, within a tolerance, and whose headers end in the same column are grouped. Each group is
 * analyzed into one file named after its earliest member: single files go through Analysis.Analyze
 * and longer groups through Analysis.AnalyzeMulti. When splitDir is given, every analyzed output
 * is then split into parts there, and all progress text goes through onFile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace CellTool.Engine;

/// <summary>一键批量：合并连续段并分析 → 拆分。</summary>
public static class Batch
{
    /// <summary>对目录中的放电检测 csv：合并时间连续的段后再分析，并按需拆分。</summary>
    public static List<string> RunFolder(string folder, string? splitDir, long chunk,
                                         double amp, double athr, double arun, double aback,
                                         double wsec, int pad, Action<string?>? onFile = null)
    {
        // Holds only outputs written in this run; groups skipped as already analyzed, and groups
        // whose analysis fails, are not listed.
        var done = new List<string>();
        if (!string.IsNullOrEmpty(splitDir)) Directory.CreateDirectory(splitDir!);

        var src = new List<string>();
        foreach (var f in Directory.GetFiles(folder, "*.csv"))
        {
            var low = Path.GetFileName(f).ToLowerInvariant();
            // Analysis outputs and summary tables are excluded by lower-cased name so they are not
            // fed back in as sources.
            if (low.Contains("_analyzed") || low.StartsWith("汇总") || low.StartsWith("summary")) continue;
            src.Add(f);
        }
        // Sorting fixes the order in which files meet the grouping loop, so the same folder yields
        // the same groups.
        src.Sort(StringComparer.OrdinalIgnoreCase);

        // 清理残留：分析产物对应的筛选文件已不在（用户手动删了）→ 删掉这条遗留的 analyzed，
        // 避免被汇总带入，也避免下一轮再去检测它
        foreach (var a in Directory.GetFiles(folder, "*_analyzed.csv"))
        {
            var an = Path.GetFileName(a);
            int idx = an.IndexOf("_analyzed", StringComparison.OrdinalIgnoreCase);
            // For "A_analyzed.csv" the source checked is "A.csv"; idx > 0 ignores a name that
            // starts with the marker. This cleanup runs before the empty-folder return below.
            if (idx > 0 && !File.Exists(Path.Combine(folder, an.Substring(0, idx) + ".csv")))
            {
                try { File.Delete(a); onFile?.Invoke($"清理残留 {an}(源文件不存在)"); }
                catch { }
            }
        }

        if (src.Count == 0) return done;

        var meta = new Dictionary<string, Meta>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in src)
        {
            var m = new Meta();
            // Probe fills the Meta fields through its out parameters; a non-null Error keeps the
            // file out of every group.
            m.Error = Analysis.Probe(f, out m.First, out m.Last, out m.Dt, out m.Head);
            meta[f] = m;
            if (m.Error != null) onFile?.Invoke($"跳过 {Path.GetFileName(f)} {Friendly(m.Error)}");
        }

        // ---------- 分组：按表头 + 时间接续 ----------
        var groups = new List<List<string>>();
        foreach (var f in src)
        {
            var m = meta[f];
            if (m.Error != null) continue;
            bool merged = false;
            foreach (var g in groups)
            {
                var lm = meta[g[^1]];
                var fm = meta[g[0]];
                // Tolerance is three times the candidate's own sample step, at least 1e-6, or
                // 0.001 when the step is NaN. With Dt = 0.01, thr = 0.03, so a gap from -0.015 to
                // 0.06 counts as continuous.
                double thr = double.IsNaN(m.Dt) ? 0.001 : Math.Max(Math.Abs(m.Dt) * 3, 1e-6);

                double gap = m.First - lm.Last;   // 接在组尾
                // Joining also needs the last header column to match; HeadCompat rejects a missing
                // or empty header, so such files stay alone.
                if (gap >= -thr * 0.5 && gap <= thr * 2 && HeadCompat(m.Head, lm.Head))
                { g.Add(f); merged = true; break; }

                double gapB = fm.First - m.Last;  // 接在组头（如系统0.csv 排在 -1.csv 之前）
                if (gapB >= -thr * 0.5 && gapB <= thr * 2 && HeadCompat(m.Head, fm.Head))
                { g.Insert(0, f); merged = true; break; }
            }
            // The first group that accepts the file wins, and groups are never joined to each
            // other later, so a file that bridges two existing groups joins only the first one.
            if (!merged) groups.Add(new List<string> { f });
        }

        // 组内按时间再排一次
        foreach (var g in groups)
            g.Sort((a, b) => meta[a].Last.CompareTo(meta[b].Last));

        // ---------- 逐组分析 ----------
        foreach (var g in groups)
        {
            // After the sort by Last, g[0] is the segment that ends earliest, so the output takes
            // its name; the stale-file cleanup below therefore starts at index 1.
            string firstSrc = g[0];
            string analyzed = Path.Combine(folder, Path.GetFileNameWithoutExtension(firstSrc) + "_analyzed.csv");

            // 这组是合并组 → 该传感器之前可能有单独的 _analyzed，它的数据已并入整体，删掉避免重复进入汇总
            if (g.Count > 1)
            {
                for (int i = 1; i < g.Count; i++)
                {
                    // Only the other members' old single analyses are removed; the first member's
                    // old output shares its path with the group output and meets the format check
                    // below.
                    var stale = Path.Combine(folder, Path.GetFileNameWithoutExtension(g[i]) + "_analyzed.csv");
                    try { if (File.Exists(stale)) { File.Delete(stale); onFile?.Invoke($"清理旧的单独分析 {Path.GetFileName(stale)}"); } }
                    catch (Exception ex) { onFile?.Invoke($"清理旧的单独分析 {Path.GetFileName(stale)} 失败: {ex.Message}"); }
                    if (!string.IsNullOrEmpty(splitDir))
                    {
                        // sib is for example "B_analyzed", matching parts "B_analyzed-1.csv" and
                        // up.
                        var sib = Path.GetFileNameWithoutExtension(stale);
                        // Split parts of former single-file analyses are named after their analyzed
                        // stem and would otherwise stay next to the merged group's parts.
                        foreach (var s in Directory.GetFiles(splitDir!, sib + "-*.csv"))
                            try { File.Delete(s); } catch { }
                    }
                }
            }

            // 显示名：单文件显示自身；合并组用 ← 连接各段文件名
            string dispName = Path.GetFileName(firstSrc);
            if (g.Count > 1)
            {
                var stems = new List<string>();
                foreach (var f in g) stems.Add(Path.GetFileNameWithoutExtension(f));
                // For members A and B the progress name reads "A ← B".
                dispName = string.Join(" ← ", stems);
            }

            // An existing output counts as done only if it carries the "# MaxTemp_C," header line;
            // any other existing output is analyzed again.
            if (File.Exists(analyzed) && IsNewFormat(analyzed))
            {
                onFile?.Invoke($"跳过 {dispName} 已分析");
            }
            else
            {
                string result;
                if (g.Count == 1)
                {
                    result = Analysis.Analyze(firstSrc, analyzed, amp, athr, arun, aback, wsec, null, pad, null);
                    // Failure is signalled by the result text prefix; continue skips both the done
                    // list and the split step for this group.
                    if (result.StartsWith("ERROR:") || result.StartsWith("WARNING:"))
                    { if (onFile != null) onFile($"分析 {Path.GetFileName(firstSrc)} 未完成: {Friendly(result)}"); continue; }
                    onFile?.Invoke($"分析 {Path.GetFileName(firstSrc)} 完成{FmtSum(result)}");
                }
                else
                {
                    // AnalyzeMulti gets the members in time order as one input, so the merged data
                    // lands in a single output.
                    result = Analysis.AnalyzeMulti(g.ToArray(), analyzed, amp, athr, arun, aback, wsec, null, pad, null);
                    if (result.StartsWith("ERROR:") || result.StartsWith("WARNING:"))
                    { if (onFile != null) onFile($"合并 {dispName} 未完成: {Friendly(result)}"); continue; }
                    onFile?.Invoke($"合并 {dispName} → 整体分析完成{FmtSum(result)}");
                }
                done.Add(analyzed);
            }

            // ---------- 拆分（重跑后产物变了，必须重拆：先删旧的） ----------
            if (!string.IsNullOrEmpty(splitDir))
            {
                // Splitting runs even for groups skipped as already analyzed, so parts are rebuilt
                // every run. Deleting first matters because a shorter output gives fewer parts,
                // and old higher-numbered parts would otherwise remain.
                var stem = Path.GetFileNameWithoutExtension(analyzed);
                foreach (var s in Directory.GetFiles(splitDir!, stem + "-*.csv"))
                    try { File.Delete(s); } catch { }
                // Parts are named stem-1.csv, stem-2.csv and so on, matching the delete pattern
                // above.
                var parts = Split.SplitFile(analyzed, splitDir!, chunk, stem);
                onFile?.Invoke($"拆分 {Path.GetFileName(analyzed)} -> {parts.Count} 份");
            }
        }
        return done;
    }

    /// <summary>
    /// Per-file Probe results: First and Last are compared as times when grouping, Dt sets the gap
    /// tolerance, and Head is compared by its last entry.
    /// </summary>
    private sealed class Meta
    {
        public double First, Last, Dt;
        public List<string>? Head;
        public string? Error;
    }

    /// <summary>去掉 ERROR:/WARNING: 前缀，进度提示只保留原因。</summary>
    private static string Friendly(string? s)
    {
        // Null becomes empty text; text without either prefix is returned unchanged.
        if (s == null) return "";
        if (s.StartsWith("ERROR:")) return s.Substring("ERROR:".Length).Trim();
        if (s.StartsWith("WARNING:")) return s.Substring("WARNING:".Length).Trim();
        return s;
    }

    /// <summary>把分析结果"k=v ..." 解读成人话（放电时长/最高温度）。</summary>
    private static string FmtSum(string result)
    {
        var d = new Dictionary<string, string>();
        // Parses space-separated key=value tokens; tokens without '=' or starting with it are
        // ignored, and a repeated key keeps its last value. "duration=12.5 maxTemp=41.2" gives "，
        // 放电时长 12.5 s， 最高温度 41.2 C", and maxTemp=N/A drops the temperature part.
        foreach (var kv in (result ?? "").Split(' '))
        {
            int i = kv.IndexOf('=');
            if (i > 0) d[kv.Substring(0, i)] = kv.Substring(i + 1);
        }
        var parts = new List<string>();
        if (d.TryGetValue("duration", out var dur)) parts.Add($"放电时长 {dur} s");
        if (d.TryGetValue("maxTemp", out var mt) && mt != "N/A") parts.Add($"最高温度 {mt} C");
        return parts.Count > 0 ? "， " + string.Join("， ", parts) : "";
    }

    /// <summary>两段表头的末列名是否一致（列名不同 → 不能并）。</summary>
    private static bool HeadCompat(List<string>? a, List<string>? b)
    {
        if (a == null || b == null || a.Count == 0 || b.Count == 0) return false;
        // Ordinal, so names that differ only by case do not merge.
        return string.Equals(a[a.Count - 1], b[b.Count - 1], StringComparison.Ordinal);
    }

    /// <summary>判断一个 csv 前 30 行内是否含 MaxTemp_C 注释头的新格式（是 → 可跳过）。</summary>
    private static bool IsNewFormat(string path)
    {
        try
        {
            // Encoding is detected from a BOM when present, otherwise UTF-8.
            using var rd = new StreamReader(path, Encoding.UTF8, true);
            for (int i = 0; i < 30; i++)
            {
                string? l = rd.ReadLine();
                if (l == null) break;
                // The match is case-sensitive and needs the comma right after the key; a read
                // error falls through to false, so the file is analyzed again.
                if (l.StartsWith("# MaxTemp_C,")) return true;   // 新格式特有
            }
        }
        catch { }
        return false;
    }
}
