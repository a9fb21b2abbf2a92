/*
 * Checks the engine's rules one branch at a time. It covers analysis errors and warnings, header
 * variants, missing temperature, short runs, DataEnd, segment joining, batch grouping and cleanup,
 * split edge cases, summary gaps, code grouping and rename conflicts.
 */
using ClosedXML.Excel;
using CellTool.Engine;
using Xunit;
using static CellTool.Tests.TestData;

namespace CellTool.Tests;

/// <summary>The rules, branches and error paths the engine jobs rest on.</summary>
public class RuleTests
{
    [Theory]
    [InlineData("Current[A],Voltage[V]\n20,3.5\n0,4\n", "ERROR:")]
    [InlineData(null, "ERROR: 找不到文件")]
    [InlineData("Time[s],Current[A],Voltage[V]\n0,5,4\n1,5,4\n", "WARNING: 未检出起峰")]
    [InlineData("Time[s],Current[A],Voltage[V]\n0,0,4\n1,20,3.5\n2,20,3.5\n", "WARNING: 未检出回落")]
    public void Analyze_RejectsOrWarns(string? text, string prefix)
    {
        var dir = Dir();
        // A null text stands for a path that is never written, which gives the missing-file error.
        // The other rows lack a Time column, keep the current flat, or rise without falling back.
        var src = text == null ? Path.Combine(dir, "gone.csv") : Write(dir, "x.csv", text);
        Assert.StartsWith(prefix, Analysis.Analyze(src));
    }

    [Fact]
    public void Analyze_RecognisesChineseHeaders()
    {
        var src = Write(Dir(), "cn.csv", Csv(0, 60, head: "时间,电流,电压,温度"));
        var kv = Kv(Analysis.Analyze(src));
        Assert.Equal("35", kv["duration"]);
        Assert.Equal("42.5", kv["maxTemp"]);
    }

    [Fact]
    public void Analyze_WithoutTemperatureColumn_GivesNA()
    {
        var src = Write(Dir(), "nt.csv", Csv(0, 60, head: "Time[s],Current[A],Voltage[V]"));
        var kv = Kv(Analysis.Analyze(src));
        Assert.Equal("35", kv["duration"]);
        Assert.Equal(new[] { "N/A", "N/A", "N/A" }, new[] { kv["maxTemp"], kv["endTemp"], kv["riseRate"] });
    }

    [Fact]
    public void Analyze_ShortDischarge_HasNoRiseRate()
    {
        // The discharge ends at 20, giving a 15 s duration. Unlike the 35 s run, it yields no rise
        // rate.
        var kv = Kv(Analysis.Analyze(Write(Dir(), "s.csv", Csv(0, 40, end: 20))));
        Assert.Equal("15", kv["duration"]);
        Assert.Equal("N/A", kv["riseRate"]);
    }

    [Fact]
    public void Analyze_StopsAtDataEnd()
    {
        var dir = Dir();
        // Rows 0 to 50 make 51 valid rows. The DataEnd line stops reading, so the row with 99
        // neither raises the maximum temperature nor reaches the output.
        var src = Write(dir, "de.csv", Csv(0, 50) + "DataEnd\n51,0,4,99\n");
        var kv = Kv(Analysis.Analyze(src));
        Assert.Equal("51", kv["validRows"]);
        Assert.Equal("42.5", kv["maxTemp"]);
        Assert.DoesNotContain(File.ReadAllLines(Path.Combine(dir, "de_analyzed.csv")), l => l.Contains("99"));
    }

    [Theory]
    [InlineData(TestData.Head, 10, "起始时间早于上一份结尾")]
    [InlineData("Time[s],Voltage[V],Current[A],Temp[°C]", 31, "列结构与第 1 份不一致")]
    public void AnalyzeMulti_RejectsSegmentsThatDoNotJoin(string head2, int from2, string reason)
    {
        var dir = Dir();
        // A second part starting at 10 overlaps a first part ending at 30. Swapped Voltage and
        // Current columns change the column layout. Either case is an error.
        var res = Analysis.AnalyzeMulti(new[] { Write(dir, "p1.csv", Csv(0, 30)), Write(dir, "p2.csv", Csv(from2, 60, head: head2)) });
        Assert.StartsWith("ERROR:", res);
        Assert.Contains(reason, res);
    }

    private static List<string?> RunBatch(string dir, out List<string> done)
    {
        var log = new List<string?>();
        done = Batch.RunFolder(dir, dir, 1000, 10.0, 1.0, 0.01, 0.01, 20.0, 100, log.Add);
        return log;
    }

    [Fact]
    public void RunFolder_KeepsSegmentsWithATimeGapApart()
    {
        var dir = Dir();
        Write(dir, "seg-1.csv", Csv(0, 60));
        // The gap from 60 to 70 keeps the two segments apart. seg-2 is analyzed alone and then
        // skipped because no start is detected.
        Write(dir, "seg-2.csv", Csv(70, 90));
        var log = RunBatch(dir, out var done);
        Assert.Equal(new[] { "seg-1_analyzed.csv" }, done.Select(Path.GetFileName));
        Assert.Contains("分析 seg-2.csv 未完成: 未检出起峰，已跳过", log);
        Assert.DoesNotContain(log, l => l!.StartsWith("合并"));
    }

    [Fact]
    public void RunFolder_DeletesOrphansAndSkipsUnprobeableFiles()
    {
        var dir = Dir();
        // An _analyzed file with no matching source is deleted. A source without a recognisable
        // Time column is skipped before analysis.
        var orphan = Write(dir, "old_analyzed.csv", "# MaxTemp_C,1\n");
        Write(dir, "bad.csv", "Current[A],Voltage[V]\n1,2\n");
        var log = RunBatch(dir, out var done);
        Assert.False(File.Exists(orphan));
        Assert.Contains("跳过 bad.csv 无可识别的 Time 列", log);
        Assert.Empty(done);
    }

    [Fact]
    public void RunFolder_RerunSkipsAnalyzedGroups()
    {
        var dir = Dir();
        Write(dir, "a.csv", Csv(0, 60));
        RunBatch(dir, out _);
        // On the second run the existing output marks a.csv as done, so nothing new is produced
        // and the earlier parts remain.
        var log = RunBatch(dir, out var done);
        Assert.Empty(done);
        Assert.Contains("跳过 a.csv 已分析", log);
        Assert.True(File.Exists(Path.Combine(dir, "a_analyzed-1.csv")));
    }

    [Fact]
    public void RunFolder_MergedGroupDeletesOnlyItsMembersOldParts()
    {
        var dir = Dir();
        var split = Path.Combine(dir, "parts");
        Write(dir, "b.csv", Csv(31, 60));
        Batch.RunFolder(dir, split, 10, 10.0, 1.0, 0.01, 0.01, 20.0, 100);
        Assert.True(File.Exists(Path.Combine(split, "b_analyzed-1.csv")));
        var other = Write(split, "b-x_analyzed-1.csv", "");
        // a.csv (0 to 30) now runs straight into b.csv (31 to 60), so they form one group. Only
        // b's earlier parts are deleted, and b-x_analyzed-1.csv survives.
        Write(dir, "a.csv", Csv(0, 30));
        Batch.RunFolder(dir, split, 10, 10.0, 1.0, 0.01, 0.01, 20.0, 100);
        Assert.Empty(Directory.GetFiles(split, "b_analyzed-*.csv"));
        Assert.True(File.Exists(other));
    }

    [Fact]
    public void SplitFile_ChunkLargerThanFile_GivesOnePart_AndMissingSourceThrows()
    {
        var dir = Dir();
        // A chunk larger than the file yields a single part identical to the source.
        var parts = Split.SplitFile(Write(dir, "s.csv", "h\n1\n2\n"), dir, Split.DefChunk);
        Assert.Equal(new[] { "h", "1", "2" }, File.ReadAllLines(Assert.Single(parts)));
        Assert.Throws<FileNotFoundException>(() => Split.SplitFile(Path.Combine(dir, "gone.csv"), dir, 2));
    }

    [Fact]
    public void Summarize_LeavesMissingKeysEmpty_AndTitlesUnknownKeysByName()
    {
        var dir = Dir();
        // Keys are read only above the separator, so Duration_s below it leaves an empty cell.
        // Custom has no display title and is headed by its own key.
        Write(dir, "a_analyzed.csv", "# StartTime_s,5\n# Custom,7\n# ============\n# Duration_s,9\n");
        var (_, outFile) = Summary.Summarize(dir, new List<string> { "StartTime_s", "Duration_s", "Custom" }, null);
        Assert.Equal(new[] { "文件,起峰时间_s,放电时长_s,Custom", "a,5,,7" }, File.ReadAllLines(outFile));
    }

    [Fact]
    public void BuildAll_GroupsOnlyAdjacentFronts_DropsBadCodes_StopsAtBlank()
    {
        var dir = Dir();
        // NODASH has no dash and W- has no back part, so both are dropped. The blank entry ends
        // the column, so Z-9 is never read. The two X codes stay unmerged because they are not
        // adjacent.
        var col = new[] { "M", "X-1", "NODASH", "W-", "Y-1", "X-2", "", "Z-9" };
        var cfg = Book(dir, "codes.xlsx", ws => { for (int i = 0; i < col.Length; i++) ws.Cell(i + 1, 1).Value = col[i]; });
        var tpl = Book(dir, "tpl.xlsx", _ => { });

        using var book = new XLWorkbook(Assert.Single(Builder.BuildAll(cfg, tpl, dir)));
        var s = book.Worksheets.First();
        Assert.Equal(new[] { "X", "Y", "X", "" }, new[] { 6, 7, 8, 9 }.Select(r => s.Cell(r, 1).GetString()));
        Assert.Equal(new[] { "1", "1", "2", "" }, new[] { 6, 7, 8, 9 }.Select(r => s.Cell(r, 2).GetString()));
        Assert.Equal("a_b", Builder.Sanitize("a/b"));
    }

    [Theory]
    [InlineData(0, 1, "no_file")]
    [InlineData(2, 1, "few_codes")]
    [InlineData(1, 2, "more_codes")]
    public void Plan_ComparesFileAndCodeCounts(int files, int codes, string kind)
    {
        var dir = Dir();
        // Zero files gives no_file, more files than codes gives few_codes, and more codes than
        // files gives more_codes.
        for (int i = 1; i <= files; i++) Write(dir, i + ".xlsx", "");
        var list = Enumerable.Range(1, codes).Select(i => new CodeEntry("M", i.ToString())).ToList();
        Assert.Equal(kind, Renamer.Plan(dir, list).Kind);
    }

    [Fact]
    public void TargetXlsx_PairsNumberedFilesByNumber()
    {
        var dir = Dir();
        for (int i = 1; i <= 12; i++) Write(dir, i + ".xlsx", i.ToString());
        var codes = Enumerable.Range(1, 12).Select(i => new CodeEntry("M", i.ToString())).ToList();
        // Files pair by their number, not by name order, so 10.xlsx gets code 10 instead of
        // following 1.xlsx.
        Renamer.DoRename(dir, Renamer.TargetXlsx(dir).Zip(codes).ToList());
        Assert.All(codes, c => Assert.Equal(c.Num, File.ReadAllText(Path.Combine(dir, "M-" + c.Num + ".xlsx"))));
        Assert.Contains("ren 10.xlsx M-10.xlsx", File.ReadAllText(Path.Combine(dir, "批量更改Excel名称.txt")));
    }

    [Fact]
    public void DoRename_ReportsSameAndExists_AndLeavesThoseFiles()
    {
        var dir = Dir();
        Write(dir, "M-1.xlsx", "same");
        Write(dir, "a.xlsx", "a");
        Write(dir, "M-2.xlsx", "taken");
        // M-1.xlsx already has its target name and reports same. a.xlsx would land on the existing
        // M-2.xlsx and reports exists. None of the three files is moved or overwritten.
        var res = Renamer.DoRename(dir, new() { ("M-1.xlsx", new CodeEntry("M", "1")), ("a.xlsx", new CodeEntry("M", "2")) });
        Assert.Equal(new[] { "same", "exists" }, res.Select(r => r.Result));
        Assert.Equal("same", File.ReadAllText(Path.Combine(dir, "M-1.xlsx")));
        Assert.Equal("a", File.ReadAllText(Path.Combine(dir, "a.xlsx")));
        Assert.Equal("taken", File.ReadAllText(Path.Combine(dir, "M-2.xlsx")));
    }
}
