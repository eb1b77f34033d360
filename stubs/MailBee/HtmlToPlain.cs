// Stand-in for MailBee.NET (a commercial library that no package registry serves), written on
// MimeKit. It holds only the members this project calls; this file is an internal helper.

using System.Collections.Generic;
using System.IO;
using System.Text;
using MimeKit.Text;

namespace MailBee.Mime
{
    /// <summary>
    /// Turns HTML into plain text with MimeKit's <see cref="HtmlTokenizer"/> (MimeKit 4.18.2 has no
    /// HTML-to-text converter of its own): text is kept, whitespace collapsed, block elements and
    /// &lt;br&gt; break lines, and head, script, style and title are dropped.
    /// </summary>
    internal static class HtmlToPlain
    {
        public static string Convert(string html)
        {
            var text = new StringBuilder();
            var tokenizer = new HtmlTokenizer(new StringReader(html));
            int hidden = 0, pre = 0;

            while (tokenizer.ReadNextToken(out var token))
            {
                if (token is HtmlTagToken tag)
                {
                    switch (tag.Id)
                    {
                        case HtmlTagId.Head:
                        case HtmlTagId.Script:
                        case HtmlTagId.Style:
                        case HtmlTagId.Title:
                            if (tag.IsEndTag)
                                hidden = hidden > 0 ? hidden - 1 : 0;
                            else if (!tag.IsEmptyElement)
                                hidden++;
                            break;
                        case HtmlTagId.Br:
                            TrimEndSpaces(text);
                            text.Append('\n');
                            break;
                        case HtmlTagId.Pre:
                            pre = tag.IsEndTag ? (pre > 0 ? pre - 1 : 0) : pre + 1;
                            NewLine(text);
                            break;
                        case HtmlTagId.P:
                        case HtmlTagId.H1:
                        case HtmlTagId.H2:
                        case HtmlTagId.H3:
                        case HtmlTagId.H4:
                        case HtmlTagId.H5:
                        case HtmlTagId.H6:
                        case HtmlTagId.Table:
                        case HtmlTagId.UL:
                        case HtmlTagId.OL:
                        case HtmlTagId.BlockQuote:
                            NewLine(text);
                            if (tag.IsEndTag)
                                text.Append('\n');
                            break;
                        case HtmlTagId.Div:
                        case HtmlTagId.LI:
                        case HtmlTagId.TR:
                        case HtmlTagId.DL:
                        case HtmlTagId.DT:
                        case HtmlTagId.DD:
                        case HtmlTagId.HR:
                        case HtmlTagId.Address:
                        case HtmlTagId.Article:
                        case HtmlTagId.Aside:
                        case HtmlTagId.Center:
                        case HtmlTagId.Footer:
                        case HtmlTagId.Header:
                        case HtmlTagId.Section:
                            NewLine(text);
                            break;
                        case HtmlTagId.TD:
                        case HtmlTagId.TH:
                            if (tag.IsEndTag)
                                text.Append('\t');
                            break;
                    }
                }
                else if (token is HtmlDataToken data && token.Kind == HtmlTokenKind.Data && hidden == 0)
                {
                    if (pre > 0)
                        text.Append(data.Data);
                    else
                        AppendCollapsed(text, data.Data);
                }
            }

            // Drop the spaces at line ends, runs of blank lines, and blank lines at both ends.
            var lines = new List<string>();
            foreach (var line in text.ToString().Replace("\r\n", "\n").Split('\n'))
            {
                var trimmed = line.TrimEnd(' ', '\t');
                if (trimmed.Length > 0 || (lines.Count > 0 && lines[^1].Length > 0))
                    lines.Add(trimmed);
            }

            return string.Join("\n", lines).TrimEnd('\n');
        }

        private static void AppendCollapsed(StringBuilder text, string data)
        {
            foreach (var c in data)
            {
                if (char.IsWhiteSpace(c) && c != '\u00A0')
                {
                    if (text.Length > 0 && text[^1] != ' ' && text[^1] != '\n' && text[^1] != '\t')
                        text.Append(' ');
                }
                else
                {
                    text.Append(c);
                }
            }
        }

        private static void TrimEndSpaces(StringBuilder text)
        {
            while (text.Length > 0 && (text[^1] == ' ' || text[^1] == '\t'))
                text.Length--;
        }

        private static void NewLine(StringBuilder text)
        {
            TrimEndSpaces(text);
            if (text.Length > 0 && text[^1] != '\n')
                text.Append('\n');
        }
    }
}
