/*
 * Turns Markdown-like text into stacked WPF elements. MdFill reads the text line by line and sends
 * each line to one handler: fenced code, heading, table, bullet, numbered item, blank spacer or
 * plain paragraph. Inline styling for `code` and **bold** is applied by Inline to headings, body
 * lines and table cells. Code blocks go through HighlightCodeLine, which splits each line into
 * coloured runs. Block builds a new panel, and Update refills an existing one with new text.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace NovaLauncher;

/// <summary>
/// AI 回复呈现。支持：标题、列表、表格、`代码` 强调、**粗体**、
/// ``` ... ``` 代码块（基础语法高亮）。
/// </summary>
public static class AiMarkdown
{
    /// <summary>渲染一段完整文本为可嵌入的块级面板（故障扫描/块级场景）。</summary>
    public static FrameworkElement Block(string text)
    {
        var sp = new StackPanel { Orientation = Orientation.Vertical };
        MdFill(sp, text);
        return sp;
    }

    /// <summary>仅对 StackPanel 清空并重新填充，其它控件不处理。</summary>
    public static void Update(FrameworkElement el, string text)
    {
        // An element returned by Block is a StackPanel, so it can be passed here to be rebuilt in
        // place; any other element is left unchanged.
        if (el is StackPanel sp1) { MdFill(sp1, text); }
    }

    private static void MdFill(StackPanel sp, string text)
    {
        // Clearing first makes repeated calls replace the old content instead of appending to it;
        // null, empty or whitespace text therefore leaves an empty panel.
        sp.Children.Clear();
        if (string.IsNullOrWhiteSpace(text)) return;
        var lines = text.Replace("\r\n", "\n").Split('\n');
        int i = 0;
        while (i < lines.Length)
        {
            var line = lines[i];
            var trim = line.TrimStart();
            if (trim.StartsWith("```"))
            {
                var code = new List<string>();
                i++;
                // An unclosed fence collects every remaining line as code; i then passes the end
                // and the outer loop stops.
                while (i < lines.Length && !lines[i].TrimStart().StartsWith("```")) { code.Add(lines[i]); i++; }
                // Skips the closing fence line so it is not rendered as text.
                i++;
                sp.Children.Add(CodeBlock(string.Join("\n", code)));
                continue;
            }
            if (trim.StartsWith("### ") || trim.StartsWith("## ") || trim.StartsWith("# "))
            {
                // Level 0 is "# ", 1 is "## " and 2 is "### ", giving sizes 15, 14 and 13.5. The
                // first line of the text gets no top margin.
                int lvl = trim.StartsWith("# ") && !trim.StartsWith("## ") ? 0 : trim.StartsWith("## ") && !trim.StartsWith("### ") ? 1 : 2;
                var h = new TextBlock { FontSize = lvl == 0 ? 15 : lvl == 1 ? 14 : 13.5, Foreground = Ui.Text,
                    FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, i == 0 ? 0 : 8, 0, 3) };
                // Keeps everything after the first space, so "## Setup" renders as "Setup".
                Inline(h, trim[(trim.IndexOf(' ') + 1)..], true);
                sp.Children.Add(h);
                i++;
                continue;
            }
            // 表格：连续两行及以上以 "|" 开头视作 Markdown 表格渲染
            if (trim.StartsWith("|"))
            {
                int j = i;
                while (j < lines.Length && lines[j].TrimStart().StartsWith("|")) j++;
                // A lone "|" line is not a table; it falls through to the later checks and
                // normally ends up as a plain body line.
                if (j - i >= 2)
                {
                    sp.Children.Add(Table(lines[i..j].Select(l => l.Trim()).ToList()));
                    i = j;
                    continue;
                }
            }
            if (trim.StartsWith("- ") || trim.StartsWith("* ") || trim.StartsWith("• "))
            {
                // "- item" becomes "•  item", indented 14 units; "*" and "•" markers are
                // normalised the same way.
                sp.Children.Add(Body("•  " + trim[2..], 14, true));
                i++;
                continue;
            }
            // Matches one- or two-digit numbers followed by ".", "、" or ")" and a space. The
            // number is kept as typed and only a small indent is added; "100. x" does not match.
            if (Regex.IsMatch(trim, @"^\d{1,2}[.、)] "))
            {
                sp.Children.Add(Body(trim, 2));
                i++;
                continue;
            }
            // 空行渲染为间距，而不是被吞掉（否则 AI 回复失去段落分隔）
            if (trim.Length == 0)
            {
                // Blank lines before any content are dropped. Each later blank adds its own 5-unit
                // gap, so consecutive blanks stack.
                if (sp.Children.Count > 0)
                    sp.Children.Add(new Border { Height = 5, Background = Brushes.Transparent });
                i++;
                continue;
            }
            sp.Children.Add(Body(line));
            i++;
        }
    }

    private static TextBlock Body(string text, double indent = 0, bool bullet = false)
    {
        var tb = new TextBlock { Foreground = Ui.Text, FontSize = 13, TextWrapping = TextWrapping.Wrap,
            LineHeight = 20.5, Margin = new Thickness(indent, 0, 0, 0) };
        Inline(tb, text);
        return tb;
    }

    private static FrameworkElement CodeBlock(string code)
    {
        var tb = new TextBlock { Foreground = (Brush)Application.Current.Resources["ConsoleLogBrush"],
            FontFamily = new FontFamily("Consolas, Courier New"), FontSize = 12, TextWrapping = TextWrapping.Wrap, LineHeight = 17 };
        // Drops one trailing empty line so the block does not end with an extra LineBreak.
        var lines = (code.EndsWith("\n") ? code[..^1] : code).Split('\n');
        for (int ln = 0; ln < lines.Length; ln++)
        {
            if (ln > 0) tb.Inlines.Add(new LineBreak());
            HighlightCodeLine(tb, lines[ln]);
        }
        var border = new Border { Background = Ui.InputBg, BorderBrush = Ui.Divider, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 6, 0, 6) };
        border.Child = tb;
        return border;
    }

    private static Brush ConsoleLog => (Brush)Application.Current.Resources["ConsoleLogBrush"];

    /// <summary>判断 # 起始处是否为 #RRGGBB 颜色字面量（不当作注释）。</summary>
    private static bool IsHexColorLiteral(string line, int hashPos)
    {
        // A literal needs exactly six hex digits after "#". For example, "#1e90ff" passes, "#abc"
        // is too short and "#1e90ffa" fails at the character check below.
        if (hashPos + 7 > line.Length) return false;
        for (int k = hashPos + 1; k <= hashPos + 6; k++)
            if (!Uri.IsHexDigit(line[k])) return false;
        if (hashPos + 7 < line.Length && char.IsLetterOrDigit(line[hashPos + 7])) return false;
        return true;
    }

    /// <summary>高亮一个代码碎片（// 与行首/空白后的 # 注释也要着色）。跨多行的调用由调用方逐行拼接。</summary>
    private static void HighlightCodeLine(TextBlock tb, string line)
    {
        int i = 0;
        while (i < line.Length)
        {
            char c = line[i];
            // "#" counts as a comment only at the start of the line or after whitespace, so "a#b"
            // stays code.
            bool hashComment = c == '#' && (i == 0 || char.IsWhiteSpace(line[i - 1]));
            if (hashComment && IsHexColorLiteral(line, i)) hashComment = false;
            // A comment colours the whole rest of the line in italics and ends the scan.
            if ((c == '/' && i + 1 < line.Length && line[i + 1] == '/') || hashComment) { CodeAdd(tb, line[i..], Ui.TextSub, true); return; }
            if (c == '"' || c == '\'')
            {
                int end = i + 1;
                // A backslash skips the next character, so an escaped quote does not close the
                // string. An unterminated string is coloured through the end of the line.
                while (end < line.Length && line[end] != c) { if (line[end] == '\\') end++; end++; }
                if (end < line.Length) { CodeAdd(tb, line[i..(end + 1)], Ui.Ok); i = end + 1; continue; }
                CodeAdd(tb, line[i..], Ui.Ok); i = end; continue;
            }
            if (char.IsLetter(c) || c == '_')
            {
                int word = i + 1;
                while (word < line.Length && (char.IsLetterOrDigit(line[word]) || line[word] == '_')) word++;
                var w = line[i..word];
                // The keyword lookup is case-sensitive, so "None" is highlighted but "none" is
                // not.
                CodeAdd(tb, w, CodeKeywords.Contains(w) ? Ui.Accent : ConsoleLog);
                i = word; continue;
            }
            // Gathers digits, punctuation and spaces into one run. The run stops at any character
            // that could begin a string, comment or word, so the main loop can classify that
            // character next.
            int seg = i + 1;
            while (seg < line.Length)
            {
                char cc = line[seg];
                if (cc == '"' || cc == '\'' || cc == '#') break;
                if (char.IsLetter(cc) || cc == '_') break;
                if (cc == '/' && seg + 1 < line.Length && line[seg + 1] == '/') break;
                seg++;
            }
            CodeAdd(tb, line[i..seg], ConsoleLog);
            i = seg;
        }
    }

    private static readonly HashSet<string> CodeKeywords = new(StringComparer.Ordinal)
    {
        "public","static","void","if","else","return","class","new","var","const","let","function","def","import","from",
        "for","while","try","catch","using","namespace","await","async","int","string","bool","true","false","null",
        "None","self","this","private","protected","override","virtual","readonly","enum","struct","switch","case","break",
        "continue","throw","finally","in","of","not","and","or"
    };

    private static void CodeAdd(TextBlock tb, string text, Brush fg, bool italic = false)
    {
        if (text.Length == 0) return;
        tb.Inlines.Add(new Run { Text = text, Foreground = fg, FontStyle = italic ? FontStyles.Italic : FontStyles.Normal });
    }

    private static void Inline(TextBlock tb, string text, bool bold = false)
    {
        var baseW = bold ? FontWeights.SemiBold : FontWeights.Normal;
        int i = 0;
        while (i < text.Length)
        {
            // Whichever marker comes first wins. For example, "a **b** `c`" gives "a ", bold "b",
            // " " and monospaced "c".
            int dbl = text.IndexOf("**", i, StringComparison.Ordinal);
            int bt = text.IndexOf('`', i);
            if (dbl < 0 && bt < 0) { Add(tb, text[i..], Ui.Text, baseW, false); return; }
            if (bt >= 0 && (dbl < 0 || bt < dbl))
            {
                int end = text.IndexOf('`', bt + 1);
                // An unmatched backtick, or "**" below, ends parsing; the rest, marker included,
                // is shown as plain text.
                if (end < 0) { Add(tb, text[i..], Ui.Text, baseW, false); return; }
                if (bt > i) Add(tb, text[i..bt], Ui.Text, baseW, false);
                Add(tb, text[(bt + 1)..end], Ui.Accent, FontWeights.SemiBold, true);
                i = end + 1; continue;
            }
            int dend = text.IndexOf("**", dbl + 2, StringComparison.Ordinal);
            if (dend < 0) { Add(tb, text[i..], Ui.Text, baseW, false); return; }
            if (dbl > i) Add(tb, text[i..dbl], Ui.Text, baseW, false);
            Add(tb, text[(dbl + 2)..dend], Ui.Text, FontWeights.SemiBold, false);
            i = dend + 2;
        }
    }

    private static void Add(TextBlock tb, string text, Brush fg, FontWeight weight, bool mono)
    {
        if (text.Length == 0) return;
        // Code spans switch to a 12-point monospace font, and other runs take the font family and
        // size of their TextBlock.
        tb.Inlines.Add(new Run { Text = text, Foreground = fg, FontWeight = weight,
            FontFamily = mono ? new FontFamily("Consolas, Courier New") : tb.FontFamily, FontSize = mono ? 12 : tb.FontSize });
    }

    /// <summary>渲染 Markdown 表格。首行为表头，可再以一行 ---| 分隔。</summary>
    private static FrameworkElement Table(List<string> rows)
    {
        var header = rows[0].Trim();
        // Counts cells from the header's pipes. "| a | b |" has three pipes, so 3 + 1 − 1 − 1 = 2.
        // The result is clamped to 1–8; extra cells in any row are dropped and missing ones are
        // left empty.
        int cols = header.Count(ch => ch == '|') + 1 - (header.StartsWith("|") ? 1 : 0) - (header.EndsWith("|") ? 1 : 0);
        cols = Math.Max(1, Math.Min(cols, 8));
        var grid = new Grid { Margin = new Thickness(0, 6, 0, 6) };
        for (int c = 0; c < cols; c++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // 判断是否带表头分隔行 ---|---
        bool hasHeader = rows.Count > 1 && IsTableSeparatorRow(rows[1]);
        // The separator row is only skipped when it is recognised; otherwise the second row is
        // rendered as data.
        var body = rows.Skip(hasHeader ? 2 : 1).ToList();
        int totalRows = body.Count + 1;
        // When the header is the only row, it draws the bottom border itself.
        AddTableRow(grid, 0, header, true, totalRows == 1, cols);
        for (int r = 0; r < body.Count; r++) AddTableRow(grid, r + 1, body[r], false, r == body.Count - 1, cols);
        return grid;
    }

    private static bool IsTableSeparatorRow(string line)
    {
        var t = line.Trim();
        // A row made only of spaces, pipes or colons is not a separator; at least one "-" is
        // required.
        if (t.Length == 0 || !t.Contains('-')) return false;
        foreach (var ch in t)
            if (ch != '|' && ch != '-' && ch != ':' && ch != ' ') return false;
        return true;
    }

    private static List<string> SplitTableRow(string line)
    {
        var t = line.Trim();
        if (t.StartsWith("|")) t = t[1..];
        if (t.EndsWith("|")) t = t[..^1];
        return t.Split('|').Select(c => c.Trim()).ToList();
    }

    private static void AddTableRow(Grid grid, int row, string line, bool isHeader, bool isLastRow, int cols)
    {
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var cells = SplitTableRow(line);
        for (int c = 0; c < cols; c++)
        {
            // Cells trim overflowing text with an ellipsis instead of wrapping.
            var tb = new TextBlock { FontSize = 13, LineHeight = 19, TextTrimming = TextTrimming.CharacterEllipsis };
            Inline(tb, c < cells.Count ? cells[c] : "", isHeader);
            var cell = new Border
            {
                Background = isHeader ? Ui.InputBg : Brushes.Transparent,
                BorderBrush = Ui.Divider,
                BorderThickness = new Thickness(1, 1, c == cols - 1 ? 1 : 0, isLastRow ? 1 : 0),
                Padding = new Thickness(8, 6, 8, 6),
                Child = tb
            };
            cell.SetValue(Grid.RowProperty, row);
            cell.SetValue(Grid.ColumnProperty, c);
            grid.Children.Add(cell);
        }
    }
}
