/*
 * Renames workbooks in a folder to codes read from a sheet. ReadCodes reads from row 6 until the
 * first row that is blank in both columns, taking column A as a module name carried down over
 * blank cells and column B as the number. TargetXlsx lists the folder's .xlsx names in natural
 * order, and Plan compares the two counts. DoRename moves each given file to Module-Num.xlsx and
 * writes a GBK rename list beside them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ClosedXML.Excel;

namespace CellTool.Engine;

/// <summary>按编码表（从第6行起）批量给目录中的 xlsx 顺序改名。</summary>
public static class Renamer
{
    public const int StartRow = 6;

    /// <summary>读取编码表 (模块名, 编码值) 列表。</summary>
    public static List<CodeEntry> ReadCodes(string xlsxPath)
    {
        var codes = new List<CodeEntry>();
        using var book = new XLWorkbook(xlsxPath);
        var ws = book.Worksheets.First();
        string module = "";
        int row = StartRow;
        while (true)
        {
            string a = Str(ws, row, 1);
            string b = Str(ws, row, 2);
            if (a == "" && b == "") break;
            // A row with no number is skipped even when column A has a name, so that name is not
            // taken up.
            if (b == "") { row++; continue; }
            if (a != "") module = a;
            // Numbers above the first module name are dropped.
            if (module != "") codes.Add(new CodeEntry(module, b));
            row++;
        }
        return codes;
    }

    public static List<string> TargetXlsx(string folder)
    {
        var list = new List<string>();
        if (!Directory.Exists(folder)) return list;
        foreach (var f in Directory.GetFiles(folder))
        {
            string name = Path.GetFileName(f);
            // The extension check ignores case; bare names are returned, not paths.
            if (name.ToLowerInvariant().EndsWith(".xlsx")) list.Add(name);
        }
        // Digit runs compare by number, so "2.xlsx" sorts before "10.xlsx"; the file-to-code
        // pairing and the "ren <index>.xlsx" list rely on this order.
        return list.OrderBy(n => Regex.Replace(n, @"\d+", m => m.Value.PadLeft(20, '0'))).ToList();
    }

    /// <summary>
    /// Kind is "no_file", "ok" when counts match, "few_codes" when files outnumber codes, and
    /// otherwise "more_codes"; mismatches return the ordered names and codes as payload.
    /// </summary>
    public static (string Kind, object? Payload) Plan(string folder, List<CodeEntry> codes)
    {
        var ordered = TargetXlsx(folder);
        int n = ordered.Count;
        if (n == 0) return ("no_file", null);
        if (n == codes.Count) return ("ok", null);
        if (n > codes.Count) return ("few_codes", (ordered, codes));
        return ("more_codes", (ordered, codes));
    }

    /// <summary>实际改名；返回 (原名, 新名, 结果) 列表，并写出 GBK 编码的清单 txt。</summary>
    public static List<(string From, string To, string Result)> DoRename(string folder,
                                                                          List<(string File, CodeEntry Code)> pairs)
    {
        var results = new List<(string From, string To, string Result)>();
        foreach (var pr in pairs)
        {
            string src = pr.File;
            CodeEntry code = pr.Code;
            // Module P1 and Num 03 give "P1-03.xlsx".
            string newName = code.Module + "-" + code.Num + ".xlsx";
            string srcPath = Path.Combine(folder, src);
            string dstPath = Path.Combine(folder, newName);

            if (src == newName) { results.Add((src, newName, "same")); continue; }
            // An existing target is never overwritten; a failing File.Move throws out of the
            // method, so no list is written.
            if (File.Exists(dstPath)) { results.Add((src, newName, "exists")); continue; }

            File.Move(srcPath, dstPath);
            results.Add((src, newName, "ok"));
        }

        // 清单 txt（GBK 编码，文件名是中文）— 必须包在 try 里，
        // 即使改名全成功，写 txt 失败也绝不能弹「改名出错」的对话框。
        try
        {
            var sb = new StringBuilder();
            int idx = 0;
            foreach (var r in results)
            {
                idx++;
                // Each result, including same and exists ones, gives "ren <position>.xlsx <new
                // name>", with position counted from 1 in pair order.
                sb.Append("ren ").Append(idx).Append(".xlsx ").Append(r.To).Append('\n');
            }
            string file = Path.Combine(folder, "批量更改Excel名称.txt");
            // Registering the code-pages provider lets .NET Core resolve code page 936.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var gb = Encoding.GetEncoding(936);   // GBK
            File.WriteAllText(file, sb.ToString(), gb);
        }
        catch { }

        return results;
    }

    private static string Str(IXLWorksheet ws, int row, int col)
    {
        var v = ws.Cell(row, col).Value;
        if (v.IsBlank) return "";
        return v.ToString().Trim();
    }
}

public readonly struct CodeEntry
{
    public readonly string Module;
    public readonly string Num;
    public CodeEntry(string m, string n) { Module = m; Num = n; }
}
