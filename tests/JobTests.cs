/*
 * Runs each engine job once, end to end, on files written into a fresh directory. The jobs are
 * one-file analysis, splitting, a folder batch with merging, summarizing, workbook building and
 * renaming. Each test checks both the returned value and the files left on disk.
 */
using System.Text;
using ClosedXML.Excel;
using CellTool.Engine;
using Xunit;
using static CellTool.Tests.TestData;

namespace CellTool.Tests;

/// <summary>One test per engine job, called as the pages call it.</summary>
public class JobTests
{
    [Fact]
    public void Analyze_FindsPulseAndWritesAnalyzedFile()
    {
        var dir = Dir();
        var src = Write(dir, "run1.csv", Csv(0, 60));

        var kv = Kv(Analysis.Analyze(src, null, 10, 1, 0.01, null, 20, 0.01, 100, 100));

        // The expectations agree with each other: endTime 40 minus startTime 5 gives the duration
        // 35.
        Assert.Equal("5", kv["startTime"]);
        Assert.Equal("40", kv["endTime"]);
        Assert.Equal("35", kv["duration"]);
        Assert.Equal("3.2", kv["troughV"]);
        Assert.Equal("5", kv["troughTime"]);
        Assert.Equal("42.5", kv["maxTemp"]);
        Assert.Equal("0.5", kv["riseRate"]);
        var lines = File.ReadAllLines(Path.Combine(dir, "run1_analyzed.csv"));
        Assert.Contains("# Duration_s,35", lines);
        Assert.Contains("# TroughVoltage_V,3.2", lines);
        // The data header is the source header plus one quoted column and sits right after the
        // separator line. Its values are time minus startTime, so row 0 carries -5 and row 60
        // carries 55.
        int h = Array.IndexOf(lines, Head + ",\"时间\"");
        Assert.Equal("# ============", lines[h - 1]);
        Assert.Equal("0,0,4,25,-5", lines[h + 1]);
        Assert.Equal("60,0,4,42.5,55", lines[^1]);
    }

    [Fact]
    public void SplitFile_CutsIntoPartsOfChunkLines()
    {
        var dir = Dir();
        var src = Write(dir, "big.csv", "h\n1\n2\n3\n4\n");

        // Five lines with chunk 2 give parts of 2, 2 and 1 lines. The header is not repeated; it
        // is just the first part's first line.
        var parts = Split.SplitFile(src, dir, 2, null);

        Assert.Equal(new[] { "big-1.csv", "big-2.csv", "big-3.csv" }, parts.Select(Path.GetFileName));
        Assert.Equal(new[] { "h", "1" }, File.ReadAllLines(parts[0]));
        Assert.Equal(new[] { "2", "3" }, File.ReadAllLines(parts[1]));
        Assert.Equal(new[] { "4" }, File.ReadAllLines(parts[2]));
    }

    [Fact]
    public void RunFolder_MergesContinuousSegmentsAnalyzesAndSplits()
    {
        var dir = Dir();
        Write(dir, "a.csv", Csv(0, 60));
        Write(dir, "seg-1.csv", Csv(0, 30));
        Write(dir, "seg-2.csv", Csv(31, 60));
        var log = new List<string?>();

        // seg-2 starts at 31, right after seg-1 ends at 30, so the two are analyzed as one series
        // named after seg-1. Its duration of 35 matches the unsplit a.csv, and seg-2 gets no
        // analyzed file of its own.
        var done = Batch.RunFolder(dir, dir, 50, 10.0, 1.0, 0.01, 0.01, 20.0, 100, log.Add);

        Assert.Equal(new[] { "a_analyzed.csv", "seg-1_analyzed.csv" }, done.Select(Path.GetFileName).Order());
        Assert.Contains(File.ReadAllLines(done.Single(d => d.Contains("seg-1"))), l => l == "# Duration_s,35");
        Assert.Contains(log, l => l!.StartsWith("合并 seg-1 ← seg-2 → 整体分析完成"));
        foreach (var stem in new[] { "a_analyzed", "seg-1_analyzed" })
        {
            Assert.True(File.Exists(Path.Combine(dir, stem + "-1.csv")));
            Assert.True(File.Exists(Path.Combine(dir, stem + "-2.csv")));
        }
        Assert.False(File.Exists(Path.Combine(dir, "seg-2_analyzed.csv")));
    }

    [Fact]
    public void Summarize_WritesOneRowPerAnalyzedFile()
    {
        var dir = Dir();
        Write(dir, "a_analyzed.csv", "# StartTime_s,5\n# Duration_s,35\n# ============\nTime[s]\n1\n");
        Write(dir, "b_analyzed.csv", "# StartTime_s,7\n# Duration_s,12\n# ============\n");

        var (rows, outFile) = Summary.Summarize(dir, new List<string> { "StartTime_s", "Duration_s" }, null);

        // One row per _analyzed file, named by its stem without the suffix, with known keys given
        // their display titles in the header.
        Assert.Equal(Path.Combine(dir, "1.汇总.csv"), outFile);
        Assert.Equal(2, rows.Count);
        Assert.Equal(new[] { "文件,起峰时间_s,放电时长_s", "a,5,35", "b,7,12" }, File.ReadAllLines(outFile, Encoding.UTF8));
    }

    [Fact]
    public void BuildAll_MakesOneWorkbookPerNamedColumn()
    {
        var dir = Dir();
        var cfg = Book(dir, "codes.xlsx", ws =>
        {
            ws.Cell(1, 1).Value = "M1"; ws.Cell(2, 1).Value = "P1-01"; ws.Cell(3, 1).Value = "P1-02"; ws.Cell(4, 1).Value = "P2-01";
            ws.Cell(1, 3).Value = "M2"; ws.Cell(2, 3).Value = "Q-1";
        });
        var tpl = Book(dir, "tpl.xlsx", ws => ws.Cell(1, 1).Value = "套管");
        var outDir = Path.Combine(dir, "out");

        // Row 1 of each config column names the workbook, and the cells below hold front-back
        // codes. The empty column B makes no workbook, and the template's content is kept.
        var made = Builder.BuildAll(cfg, tpl, outDir);

        Assert.Equal(new[] { "M1.xlsx", "M2.xlsx" }, made.Select(Path.GetFileName));
        using var book = new XLWorkbook(made[0]);
        var s = book.Worksheets.First();
        Assert.Equal("套管", s.Cell(1, 1).GetString());
        // Codes start at row 6. The back parts go in column B and the fronts in column A, where
        // the adjacent P1 rows are merged as A6:A7 while the lone P2 stays unmerged.
        Assert.Equal(new[] { "01", "02", "01" }, new[] { 6, 7, 8 }.Select(r => s.Cell(r, 2).GetString()));
        Assert.Equal("P1", s.Cell(6, 1).GetString());
        Assert.True(s.Cell(7, 1).IsMerged());
        Assert.Equal("A6:A7", s.Cell(6, 1).MergedRange().RangeAddress.ToString());
        Assert.Equal("P2", s.Cell(8, 1).GetString());
        Assert.False(s.Cell(8, 1).IsMerged());
    }

    [Fact]
    public void Renamer_RenamesInOrderAndWritesGbkList()
    {
        var dir = Dir();
        var cfg = Book(Dir(), "codes.xlsx", ws => { ws.Cell(6, 1).Value = "模块"; ws.Cell(6, 2).Value = "01"; ws.Cell(7, 2).Value = "02"; });
        Write(dir, "1.xlsx", "one");
        Write(dir, "2.xlsx", "two");

        var codes = Renamer.ReadCodes(cfg);
        Assert.Equal("ok", Renamer.Plan(dir, codes).Kind);
        // Plan gives ok when the file and code counts match, and the numbered files are then
        // zipped with the codes in order.
        var res = Renamer.DoRename(dir, Renamer.TargetXlsx(dir).Zip(codes).ToList());

        Assert.All(res, r => Assert.Equal("ok", r.Result));
        Assert.Equal("one", File.ReadAllText(Path.Combine(dir, "模块-01.xlsx")));
        Assert.Equal("two", File.ReadAllText(Path.Combine(dir, "模块-02.xlsx")));
        // The rename list is read back with code page 936. It holds one "ren old new" line per
        // file, each ending in LF.
        var gbk = Encoding.GetEncoding(936);
        Assert.Equal("ren 1.xlsx 模块-01.xlsx\nren 2.xlsx 模块-02.xlsx\n",
            File.ReadAllText(Path.Combine(dir, "批量更改Excel名称.txt"), gbk));
    }
}
