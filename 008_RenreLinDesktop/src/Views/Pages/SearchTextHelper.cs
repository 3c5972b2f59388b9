/*
 * Provides an attached FormattedText property that turns a string with <b>…</b> markers into
 * TextBlock runs, showing marked parts in bold and the rest as plain text.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Text.RegularExpressions;

namespace RenreLin.Views.Pages;

public static class SearchTextHelper
{
    public static readonly DependencyProperty FormattedTextProperty =
        DependencyProperty.RegisterAttached("FormattedText", typeof(string), typeof(SearchTextHelper),
            new PropertyMetadata(string.Empty, OnFormattedTextChanged));

    public static string GetFormattedText(DependencyObject obj)
    {
        return (string)obj.GetValue(FormattedTextProperty);
    }

    public static void SetFormattedText(DependencyObject obj, string value)
    {
        obj.SetValue(FormattedTextProperty, value);
    }

    private static void OnFormattedTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is TextBlock textBlock)
        {
            // Existing inlines are cleared first so a new value never adds to the old runs; null
            // or empty text leaves the block empty.
            textBlock.Inlines.Clear();
            string? text = e.NewValue as string;
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            try
            {
                // Highlight format: "<b>matched</b> rest"
                string pattern = @"(<b>.*?</b>)";
                // The capturing group keeps the tags in the result: "<b>a</b> x" splits into "",
                // "<b>a</b>" and " x". The lazy match ends each bold part at its first closing
                // tag, and without Singleline a tag pair across a line break stays literal.
                var parts = Regex.Split(text, pattern, RegexOptions.IgnoreCase);

                foreach (var part in parts)
                {
                    if (part.StartsWith("<b>", System.StringComparison.OrdinalIgnoreCase) &&
                        part.EndsWith("</b>", System.StringComparison.OrdinalIgnoreCase))
                    {
                        // Cuts the 3-character opening tag and the 4-character closing tag, so
                        // "<b>a</b>" gives "a".
                        string boldPart = part.Substring(3, part.Length - 7);
                        textBlock.Inlines.Add(new Run(boldPart)
                        {
                            FontWeight = FontWeights.Bold
                        });
                    }
                    else if (!string.IsNullOrEmpty(part))
                    {
                        textBlock.Inlines.Add(new Run(part));
                    }
                }
            }
            catch
            {
                // On any failure the raw text, tags included, is shown unformatted.
                textBlock.Text = text;
            }
        }
    }
}
