/*
 * Builds a summary table from every *_analyzed.csv in a folder. ReadOne scans each file's header
 * comments of the form "# Key,value" for the picked keys until the "# ============" line.
 * Summarize writes one row per file, its stem followed by values in picks order, under a header
 * that turns known keys into Chinese titles. The table is saved as UTF-8 with BOM, by default as
 * 1.汇总.csv in that folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace CellTool.Engine;

/// <summary>
/// 扫描 folder 下的 xxx_analyzed.csv，从注释头提取分析指标拼成一张汇总表。
/// </summary>
public static class Summary
{
    /// <summary>
    /// Lower case because names are lower-cased before matching, so "_Analyzed.CSV" also counts.
    /// </summary>
    public const string Pat = "_analyzed.csv";

    // (键, 中文名)
    public static readonly (string Key, string Cn)[] Metrics = new[]
    {
        ("StartTime_s",     "起峰时间_s"),
        ("EndTime_s",       "回落时间_s"),
        ("Duration_s",      "放电时长_s"),
        ("TroughVoltage_V", "波谷电压_v"),
        ("TroughTimeRel_s", "波谷时间_s"),
        ("EndVoltage_V",    "截止电压_v"),
        ("EndTemp_C",       "截止温度_t"),
        ("MaxTemp_C",       "最高温度_t"),
        ("StartTemp_C",     "起始温度_t"),
        ("TempRiseRate_C_s", "温升速率_t/s"),
    };

    public static List<string> FindParts(string folder)
    {
        var files = new List<string>();
        if (!Directory.Exists(folder)) return files;
        foreach (var f in Directory.GetFiles(folder))
        {
            string name = Path.GetFileName(f);
            if (name.ToLowerInvariant().EndsWith(Pat)) files.Add(name);
        }
        // Default string sort, so rows follow file name order.
        files.Sort();
        return files;
    }

    private static string? ReadValue(string line, string prefix)
    {
        // Example: "#  MaxTemp_C, 41.2" gives "41.2"; the key match is case-sensitive and needs a
        // comma right after the key.
        string h = line.Trim();
        if (!h.StartsWith("#")) return null;
        string body = h.Substring(1).Trim();
        if (!body.StartsWith(prefix + ",")) return null;
        return body.Substring(prefix.Length + 1).Trim();
    }

    private static Dictionary<string, string> ReadOne(string path, List<string> keys)
    {
        var info = new Dictionary<string, string>();
        using var rd = new StreamReader(path, Encoding.UTF8, true);
        string? line;
        while ((line = rd.ReadLine()) != null)
        {
            // Without this line the whole file is scanned; a key seen twice keeps its last value.
            if (line.StartsWith("# ============")) break;
            foreach (string key in keys)
            {
                string? v = ReadValue(line, key);
                if (v != null) info[key] = v;
            }
        }
        return info;
    }

    /// <summary>返回 (行数组, 输出文件路径)。picks 为指标键列表。</summary>
    public static (List<List<string>> Rows, string Out) Summarize(string folder, List<string> picks,
                                                                   string? outFile)
    {
        outFile ??= Path.Combine(folder, "1.汇总.csv");

        var parts = FindParts(folder);
        var grouped = new List<List<string>>();   // [[stem, v1, v2...]]

        foreach (var name in parts)
        {
            // Strips the pattern's length, so "A_analyzed.csv" gives "A".
            string stem = name.Substring(0, name.Length - Pat.Length);
            var info = ReadOne(Path.Combine(folder, name), picks);
            var row = new List<string> { stem };
            foreach (string p in picks)
                row.Add(info.TryGetValue(p, out var v) ? v : "");
            grouped.Add(row);
        }

        var header = new List<string> { "文件" };
        foreach (string p in picks)
        {
            // Keys not in Metrics keep their own name as the title.
            string cn = p;
            foreach (var kv in Metrics)
            {
                if (kv.Key == p) { cn = kv.Cn; break; }
            }
            header.Add(cn);
        }

        var sb = new StringBuilder();
        // Cells are joined with commas without quoting.
        sb.Append(string.Join(",", header)).Append('\n');
        foreach (var row in grouped)
            sb.Append(string.Join(",", row)).Append('\n');

        // Any existing output file is replaced.
        File.WriteAllText(outFile, sb.ToString(), new UTF8Encoding(true));
        return (grouped, outFile);
    }
}
