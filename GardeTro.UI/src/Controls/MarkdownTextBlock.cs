/*
 * Turns a markdown string into a tree of Avalonia controls and shows it inside a vertical-only
 * ScrollViewer, rebuilding everything when the control is constructed and whenever Source changes.
 * BuildPanel walks the normalized lines with one shared cursor and sorts each line into block
 * kinds in a fixed order: rule, fenced code, quote, heading, unordered list, ordered list, and
 * finally paragraph. Each block helper returns one control. Text-bearing blocks pass through
 * AddInlineContent, which splits a line on the inline regex into separate TextBlocks, Borders and
 * link Buttons flowing in a WrapPanel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using System.Text.RegularExpressions;

namespace GardeTro.UI.Controls;

public partial class MarkdownTextBlock : UserControl
{
    /// <summary>
    /// The default value is null, which BuildPanel reads as an empty document.
    /// </summary>
    public static readonly StyledProperty<string> SourceProperty =
        AvaloniaProperty.Register<MarkdownTextBlock, string?>(nameof(Source));

    public string? Source
    {
        get => GetValue(SourceProperty);
        set => SetValue(SourceProperty, value);
    }

    public MarkdownTextBlock()
    {
        // Source is still null here, so the control starts with an empty padded panel inside a
        // ScrollViewer rather than with no content.
        UpdateContent();
    }

    static MarkdownTextBlock()
    {
        // This runs for every instance and ignores the change details, so any new Source value
        // rebuilds the whole tree from scratch.
        SourceProperty.Changed.AddClassHandler<MarkdownTextBlock>((x, _) =>
        {
            x.UpdateContent();
        });
    }

    private void UpdateContent()
    {
        // Replacing Content throws away the previous ScrollViewer, so the scroll position goes
        // back to the top on each update.
        Content = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = BuildPanel()
        };
    }

    private StackPanel BuildPanel()
    {
        StackPanel panel = new StackPanel { Spacing = 4, Margin = new Thickness(8) };
        string md = Source ?? "";

        // Normalizing CRLF first means the split leaves no trailing '\r' on Windows text; for
        // example "a\r\nb" becomes ["a", "b"].
        string[] lines = md.Replace("\r\n", "\n").Split('\n');
        // All branches share this cursor, and each must move it forward at least one line, or the
        // outer loop never ends.
        int i = 0;

        while (i < lines.Length)
        {
            string line = lines[i];

            // Blank lines only separate blocks and produce no control; they also end lists, quotes
            // and paragraphs.
            if (string.IsNullOrWhiteSpace(line)) { i++; continue; }

            // ---------- horizontal rule ----------
            if (HRuleRegex().IsMatch(line.Trim()))
            {
                panel.Children.Add(new Border
                {
                    Height = 1,
                    Background = new SolidColorBrush(Color.Parse("#33ffffff")),
                    Margin = new Thickness(0, 8)
                });
                i++;
                continue;
            }

            // ---------- code block ----------
            if (line.TrimStart().StartsWith("```"))
            {
                System.Text.StringBuilder code = new System.Text.StringBuilder();
                // Skip the opening fence, so any language tag written after the backticks is
                // dropped.
                i++;
                // Lines are kept raw, indentation included, until a closing fence; an unclosed
                // fence takes the rest of the input.
                while (i < lines.Length && !lines[i].TrimStart().StartsWith("```"))
                {
                    code.AppendLine(lines[i]);
                    i++;
                }
                // Steps past the closing fence; with no closing fence, i goes beyond Length, and
                // the outer condition still ends the loop.
                i++;
                panel.Children.Add(CreateCodeBlock(code.ToString().TrimEnd('\n')));
                continue;
            }

            // ---------- blockquote ----------
            if (line.TrimStart().StartsWith(">"))
            {
                System.Text.StringBuilder quote = new System.Text.StringBuilder();
                while (i < lines.Length && lines[i].TrimStart().StartsWith(">"))
                {
                    // Only the first '>' and the spaces after it are removed, so "> > a" keeps ">
                    // a" as text and nested quotes are not rendered.
                    quote.AppendLine(lines[i].TrimStart().Substring(1).TrimStart());
                    i++;
                }
                // CreateQuoteBlock splits this text back on '\n' so each source line becomes its
                // own row.
                panel.Children.Add(CreateQuoteBlock(quote.ToString().TrimEnd('\n')));
                continue;
            }

            // ---------- heading ----------
            Match headingM = HeadingRegex().Match(line);
            if (headingM.Success)
            {
                // Group 1 is the run of '#' characters, so "### Title" gives level 3. Because a
                // space is required, "#tag" does not match here.
                int level = headingM.Groups[1].Value.Length;
                string text = headingM.Groups[2].Value.Trim();
                panel.Children.Add(CreateHeading(level, text));
                i++;
                continue;
            }

            // ---------- unordered list ----------
            if (UnorderedListRegex().IsMatch(line.TrimStart()))
            {
                List<string> itemLines = [];
                while (i < lines.Length && UnorderedListRegex().IsMatch(lines[i].TrimStart()))
                {
                    // TrimStart removes the indentation, so nested items are flattened into one
                    // list, and each matching line becomes one item.
                    itemLines.Add(UnorderedListRegex().Match(lines[i].TrimStart()).Groups[1].Value.Trim());
                    i++;
                }
                panel.Children.Add(CreateUnorderedList(itemLines));
                continue;
            }

            // ---------- ordered list ----------
            if (OrderedListRegex().IsMatch(line.TrimStart()))
            {
                List<string> itemLines = [];
                while (i < lines.Length && OrderedListRegex().IsMatch(lines[i].TrimStart()))
                {
                    // Group 2 holds the item text and the written number in group 1 is dropped, so
                    // "5. a" followed by "7. b" shows as 1. and 2.
                    itemLines.Add(OrderedListRegex().Match(lines[i].TrimStart()).Groups[2].Value.Trim());
                    i++;
                }
                panel.Children.Add(CreateOrderedList(itemLines));
                continue;
            }

            // ---------- paragraph ----------
            System.Text.StringBuilder para = new System.Text.StringBuilder();
            // A paragraph gathers lines until one that would start another block; any line
            // beginning with '#' stops it, even one that is not a valid heading.
            while (i < lines.Length && !string.IsNullOrWhiteSpace(lines[i])
                    && !lines[i].TrimStart().StartsWith("#")
                    && !lines[i].TrimStart().StartsWith(">")
                    && !lines[i].TrimStart().StartsWith("```")
                    && !HRuleRegex().IsMatch(lines[i].Trim())
                    && !UnorderedListRegex().IsMatch(lines[i].TrimStart())
                    && !OrderedListRegex().IsMatch(lines[i].TrimStart()))
            {
                para.AppendLine(lines[i]);
                i++;
            }
            // When the first line failed every block test yet begins with '#', such as "#tag", the
            // loop above takes nothing. This fallback emits that line alone and advances i so the
            // outer loop can progress.
            if (para.Length == 0)
            {
                para.AppendLine(lines[i]);
                i++;
            }
            // Joined lines keep their inner newlines, so source line breaks stay visible inside
            // the plain text pieces.
            panel.Children.Add(CreateParagraph(para.ToString().TrimEnd('\n')));
        }

        return panel;
    }

    // ================================================================
    // block helpers
    // ================================================================
    private static Control CreateHeading(int level, string text)
    {
        (int fontSize, FontWeight weight) = level switch
        {
            1 => (28, FontWeight.Bold),
            2 => (22, FontWeight.Bold),
            3 => (18, FontWeight.SemiBold),
            4 => (16, FontWeight.SemiBold),
            _ => (14, FontWeight.Medium)
        };

        // Levels 1 and 2 get wider spacing; levels 5, 6 and any other value share the last switch
        // arm.
        Thickness margin = level <= 2 ? new Thickness(0, 16, 0, 8) : new Thickness(0, 8, 0, 4);
        return new TextBlock
        {
            Text = text,
            FontSize = fontSize,
            FontWeight = weight,
            Margin = margin,
            Foreground = new SolidColorBrush(Color.Parse("#e6edf3")),
            TextWrapping = TextWrapping.Wrap
        };
    }

    private static Control CreateParagraph(string text)
    {
        // Each inline piece is a separate child, so the WrapPanel wraps between pieces, and only
        // plain runs wrap internally.
        WrapPanel panel = new WrapPanel { Margin = new Thickness(0, 4) };
        AddInlineContent(panel, text);
        return panel;
    }

    /// <summary>
    /// SelectableTextBlock lets the user select and copy the code; no inline formatting is applied
    /// inside it.
    /// </summary>
    private static Control CreateCodeBlock(string code)
    {
        return new Border
        {
            Background = new SolidColorBrush(Color.Parse("#161b22")),
            BorderBrush = new SolidColorBrush(Color.Parse("#33ffffff")),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12),
            Margin = new Thickness(0, 4),
            Child = new SelectableTextBlock
            {
                Text = code,
                FontSize = 13,
                FontFamily = new FontFamily("Cascadia Code, Consolas, Courier New, monospace"),
                Foreground = new SolidColorBrush(Color.Parse("#79c0ff")),
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 22
            }
        };
    }

    private static Control CreateQuoteBlock(string text)
    {
        StackPanel content = new StackPanel { Spacing = 4 };
        string[] lines = text.Split('\n');
        for (int k = 0; k < lines.Length; k++)
        {
            WrapPanel row = new WrapPanel();
            // Each quote line is parsed for inline formatting on its own, so a bold or code span
            // cannot cross a line break.
            AddInlineContent(row, lines[k], fontSize: 14, fgColor: "#8b949e");
            content.Children.Add(row);
        }
        return new Border
        {
            BorderBrush = new SolidColorBrush(Color.Parse("#00d4ff")),
            BorderThickness = new Thickness(3, 0, 0, 0),
            Background = new SolidColorBrush(Color.Parse("#0d1117")),
            Padding = new Thickness(12, 8),
            Margin = new Thickness(0, 4),
            CornerRadius = new CornerRadius(0, 4, 4, 0),
            Child = content
        };
    }

    private static Control CreateUnorderedList(List<string> items)
    {
        StackPanel panel = new StackPanel { Spacing = 4, Margin = new Thickness(20, 4, 0, 4) };
        foreach (string item in items)
        {
            WrapPanel row = new WrapPanel();
            // The bullet is a separate child placed before the item's inline pieces.
            row.Children.Add(new TextBlock
            {
                Text = "•  ",
                FontSize = 14,
                Foreground = new SolidColorBrush(Color.Parse("#00d4ff")),
                VerticalAlignment = VerticalAlignment.Top
            });
            AddInlineContent(row, item);
            panel.Children.Add(row);
        }
        return panel;
    }

    private static Control CreateOrderedList(List<string> items)
    {
        StackPanel panel = new StackPanel { Spacing = 4, Margin = new Thickness(20, 4, 0, 4) };
        for (int k = 0; k < items.Count; k++)
        {
            WrapPanel row = new WrapPanel();
            row.Children.Add(new TextBlock
            {
                Text = $"{k + 1}.  ",
                FontSize = 14,
                Foreground = new SolidColorBrush(Color.Parse("#00d4ff")),
                VerticalAlignment = VerticalAlignment.Top
            });
            AddInlineContent(row, items[k]);
            panel.Children.Add(row);
        }
        return panel;
    }

    // ----------------------------------------------------------------
    // inline formatting should go into a WrapPanel
    // ----------------------------------------------------------------
    private static void AddInlineContent(WrapPanel panel, string text,
                                          double fontSize = 14, string? fgColor = null)
    {
        // An empty item or line adds no children at all.
        if (string.IsNullOrEmpty(text)) return;
        string fg = fgColor ?? "#c9d1d9";

        int lastEnd = 0;
        // Matches are non-overlapping and lazy, and '**' is tried before '*', so "x **b** y" gives
        // the plain run "x ", bold "b" and plain run " y". Unmatched markers stay as literal text.
        foreach (Match m in InlineRegex().Matches(text))
        {
            if (m.Index > lastEnd)
                panel.Children.Add(CreateInlineText(text[lastEnd..m.Index], fontSize, fg));

            // Only one alternative matches at a time, so exactly one of groups 1, 3, 4, or 2
            // succeeds for each match.
            if (m.Groups[1].Success) // **bold**
            {
                panel.Children.Add(new TextBlock
                {
                    Text = m.Groups[1].Value,
                    FontSize = fontSize,
                    FontWeight = FontWeight.Bold,
                    Foreground = new SolidColorBrush(Color.Parse(fg))
                });
            }
            else if (m.Groups[2].Success) // *italic*
            {
                panel.Children.Add(new TextBlock
                {
                    Text = m.Groups[2].Value,
                    FontSize = fontSize,
                    FontStyle = FontStyle.Italic,
                    Foreground = new SolidColorBrush(Color.Parse(fg))
                });
            }
            else if (m.Groups[3].Success) // `code`
            {
                panel.Children.Add(new Border
                {
                    Background = new SolidColorBrush(Color.Parse("#1c2128")),
                    Padding = new Thickness(4, 1),
                    CornerRadius = new CornerRadius(3),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = m.Groups[3].Value,
                        FontSize = fontSize - 1,
                        FontFamily = new FontFamily("Cascadia Code, Consolas, monospace"),
                        Foreground = new SolidColorBrush(Color.Parse("#79c0ff"))
                    }
                });
            }
            else if (m.Groups[4].Success) // [link](url)
            {
                // Group 4 is the visible text and group 5 the target inside the parentheses. The
                // target is only stored in Tag, and no click handling is attached in this method.
                string linkText = m.Groups[4].Value;
                string linkHref = m.Groups[5].Value;
                Button linkButton = new Button
                {
                    Content = new TextBlock
                    {
                        Text = linkText,
                        FontSize = fontSize,
                        Foreground = new SolidColorBrush(Color.Parse("#58a6ff")),
                        TextDecorations = TextDecorations.Underline
                    },
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Padding = new Thickness(0),
                    Cursor = new Cursor(StandardCursorType.Hand),
                    Tag = linkHref, // 保存 URL/路径
                    VerticalAlignment = VerticalAlignment.Center
                };
                panel.Children.Add(linkButton);
            }

            // Moving lastEnd past the match makes the next gap start right after this styled
            // piece.
            lastEnd = m.Index + m.Length;
        }

        // Adds any plain text left after the last match, or the whole text when nothing matched.
        if (lastEnd < text.Length)
            panel.Children.Add(CreateInlineText(text[lastEnd..], fontSize, fg));
    }

    /// <summary>
    /// Only these plain runs set wrapping; bold, italic, code and link pieces stay on one line
    /// each.
    /// </summary>
    private static TextBlock CreateInlineText(string text, double fontSize, string fg) =>
        new TextBlock
        {
            Text = text,
            FontSize = fontSize,
            Foreground = new SolidColorBrush(Color.Parse(fg)),
            TextWrapping = TextWrapping.Wrap
        };

    // ================================================================
    #region RegExp collection
    [GeneratedRegex(@"^(#{1,6})\s+(.+)$")]
    private static partial Regex HeadingRegex();

    /// <summary>
    /// The marker must be -, * or + followed by whitespace, so "-item" is a paragraph. Group 1 is
    /// the item text.
    /// </summary>
    [GeneratedRegex(@"^[-*+]\s+(.+)$")]
    private static partial Regex UnorderedListRegex();

    /// <summary>
    /// Group 1 is the digits and group 2 the text after "N. ".
    /// </summary>
    [GeneratedRegex(@"^(\d+)\.\s+(.+)$")]
    private static partial Regex OrderedListRegex();

    /// <summary>
    /// This is tested on the trimmed line. Any mix of three or more '-', '*' or '_' counts, so
    /// "-*_" is also a rule, but "* * *" is not.
    /// </summary>
    [GeneratedRegex(@"^[-*_]{3,}$")]
    private static partial Regex HRuleRegex();

    /// inline: **bold** *italic* `code` [link](url)
    [GeneratedRegex(@"\*\*(.+?)\*\*|\*(.+?)\*|`(.+?)`|\[(.+?)\]\((.+?)\)")]
    private static partial Regex InlineRegex();
    #endregion
}
