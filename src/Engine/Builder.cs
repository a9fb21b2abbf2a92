/*
 * Builds one sleeve workbook per named column of a code sheet. Each column's codes are split at
 * their last '-' into prefix and suffix, and runs of equal prefixes form groups. Each group is
 * written from row 6 of a template copy: suffixes go down column B and the prefix goes once in
 * column A, merged across the group's rows. Cell style is read once from the template's A6 into
 * static fields by LoadStyle, which must run before BuildOne, and copied onto every written cell.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ClosedXML.Excel;

namespace CellTool.Engine;

/// <summary>
/// A readonly struct, yet Backs is a shared list reference, so adding to Backs through a copy such
/// as groups[i] changes the stored group.
/// </summary>
public readonly struct CodeGroup
{
    public readonly string Front;
    public readonly List<string> Backs;
    public CodeGroup(string f) { Front = f; Backs = new List<string>(); }
}

/// <summary>按编码表批量新建套管 Excel（B列电芯编码逐行、A列电池包号合并成单元格）。</summary>
public static class Builder
{
    /// <summary>
    /// First data row of the template and the row of the cell whose style is copied.
    /// </summary>
    public const int DataStart = 6;

    /// <summary>返回生成的文件完整路径列表。</summary>
    public static List<string> BuildAll(string cfgPath, string templatePath, string saveDir)
    {
        var made = new List<string>();
        Directory.CreateDirectory(saveDir);
        LoadStyle(templatePath);

        using (var book = new XLWorkbook(cfgPath))
        {
            var ws = book.Worksheets.First();
            // Columns 1 to 1000 are scanned; a blank name in row 1 skips that column without
            // ending the scan.
            for (int col = 1; col <= 1000; col++)
            {
                string moduleName = Str(ws, 1, col);
                if (moduleName == "") continue;   // 跳过第1行为空的列，只取含名称的列

                var codes = new List<string>();
                // Codes run from row 2 down to the first blank cell, so a gap ends the column.
                for (int row = 2; row <= 100000; row++)
                {
                    string v = Str(ws, row, col);
                    if (v == "") break;
                    codes.Add(v);
                }
                if (codes.Count == 0) continue;

                var groups = SplitIntoGroups(codes);
                // A column whose codes all lack a usable '-' produces no workbook.
                if (groups.Count == 0) continue;
                BuildOne(templatePath, groups, moduleName, saveDir, made);
            }
        }
        return made;
    }

    /// <summary>
    /// These hold defaults until LoadStyle runs; an empty name or fill means the template's own
    /// value is left in place.
    /// </summary>
    private static string _fontName = "";
    private static double _fontSize = 12;
    private static bool _fontBold;
    private static string _fill = "";
    private static XLAlignmentHorizontalValues _hAlign;
    private static XLAlignmentVerticalValues _vAlign;

    private static void LoadStyle(string templatePath)
    {
        using var book = new XLWorkbook(templatePath);
        var ws = book.Worksheets.First();
        var cell = ws.Cell(DataStart, 1);
        _fontName = cell.Style.Font.FontName;
        _fontSize = cell.Style.Font.FontSize;
        _fontBold = cell.Style.Font.Bold;
        // Stored as "#RRGGBB", or empty when the color cannot be read.
        _fill = RgbHex(cell.Style.Fill.BackgroundColor);
        _hAlign = cell.Style.Alignment.Horizontal;
        _vAlign = cell.Style.Alignment.Vertical;
    }

    private static void BuildOne(string templatePath, List<CodeGroup> groups, string outName,
                                 string saveDir, List<string> made)
    {
        using var book = new XLWorkbook(templatePath);
        var ws = book.Worksheets.First();

        // Example: group P1 with suffixes 01, 02 and 03 fills B6:B8, puts P1 in A6 and merges
        // A6:A8, and the next group starts at row 9.
        int r = DataStart;
        foreach (var g in groups)
        {
            int cnt = g.Backs.Count;
            for (int i = 0; i < cnt; i++)
            {
                ws.Cell(r + i, 2).Value = g.Backs[i];   // B
                // Cells below the first are blanked so the merge keeps only the prefix.
                ws.Cell(r + i, 1).Value = i == 0 ? g.Front : "";   // A 只首格
            }
            // A one-row group is left unmerged.
            if (cnt > 1)
                ws.Range(r, 1, r + cnt - 1, 1).Merge();
            r += cnt;
        }

        int lastRow = r - 1;
        if (lastRow >= DataStart)
        {
            for (int i = DataStart; i <= lastRow; i++)
            {
                StyleCell(ws.Cell(i, 1));   // A
                StyleCell(ws.Cell(i, 2));   // B
            }
        }

        // Invalid file-name characters become '_', so "P1/2" saves as "P1_2.xlsx".
        string outFile = Sanitize(outName);
        string full = Path.Combine(saveDir, outFile + ".xlsx");
        // A second column with the same sanitized name gets "(2)", "(3)"... so SaveAs does not
        // overwrite a workbook this call already made.
        for (int k = 2; made.Contains(full, StringComparer.OrdinalIgnoreCase); k++)
            full = Path.Combine(saveDir, outFile + "(" + k + ").xlsx");
        book.SaveAs(full);
        made.Add(full);
    }

    private static void StyleCell(IXLCell cell)
    {
        cell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        if (_fontName.Length > 0) cell.Style.Font.FontName = _fontName;
        if (_fontSize > 0) cell.Style.Font.FontSize = _fontSize;
        // Bold and alignment are always copied; font name, size and fill are copied only when the
        // template supplied them.
        cell.Style.Font.Bold = _fontBold;
        if (_fill.Length > 0) cell.Style.Fill.BackgroundColor = XLColor.FromHtml(_fill);
        cell.Style.Alignment.Horizontal = _hAlign;
        cell.Style.Alignment.Vertical = _vAlign;
    }

    public static string Sanitize(string s)
    {
        if (string.IsNullOrEmpty(s)) return s;
        char[] invalid = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder(s.Length);
        foreach (char c in s)
            sb.Append(Array.IndexOf(invalid, c) >= 0 ? '_' : c);
        return sb.ToString();
    }

    /// <summary>
    /// Alpha is dropped; an empty color or any exception gives "", which StyleCell treats as no
    /// fill.
    /// </summary>
    private static string RgbHex(XLColor c)
    {
        try
        {
            var col = c.Color;   // 取 System.Drawing.Color
            if (col.IsEmpty) return "";
            string hex = col.R.ToString("X2") + col.G.ToString("X2") + col.B.ToString("X2");
            return "#" + hex;
        }
        catch { return ""; }
    }

    /// <summary>按最后一个 - 拆分：前部为组名、末段为后缀；前部连续相同为同组。</summary>
    private static List<CodeGroup> SplitIntoGroups(List<string> codes)
    {
        // Example: "M1-A-01" gives prefix "M1-A" and suffix "01". Codes without '-' or ending in
        // '-' are skipped, and only adjacent equal prefixes join, so X-1, Y-1, X-2 form three
        // groups.
        var groups = new List<CodeGroup>();
        foreach (var s in codes)
        {
            var parts = s.Split('-');
            if (parts.Length < 2) continue;
            string back = parts[parts.Length - 1];
            if (back == "") continue;
            string front = string.Join("-", parts, 0, parts.Length - 1);

            if (groups.Count > 0 && groups[groups.Count - 1].Front == front)
                groups[groups.Count - 1].Backs.Add(back);
            else
            {
                var g = new CodeGroup(front);
                g.Backs.Add(back);
                groups.Add(g);
            }
        }
        return groups;
    }

    private static string Str(IXLWorksheet ws, int row, int col)
    {
        // Blank cells read as empty; other values are read as trimmed text.
        var v = ws.Cell(row, col).Value;
        if (v.IsBlank) return "";
        return v.ToString().Trim();
    }
}
