/*
 * Lays out the results of an AGS import that the caller passes in (mode, counts, elapsed seconds
 * and the files with skipped rows) as one text block with an OK button. It reads and changes no
 * other state, and it returns nothing to the caller.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using ArcGIS.Desktop.Framework.Controls;

namespace Cyvelio
{
    /// <summary>
    /// The summary shown after an AGS import: mode, counts, duration and the files whose rows with
    /// missing fields were skipped. A plain view built in code.
    /// </summary>
    public class AGSImportCompleteWindow : ProWindow
    {
        public AGSImportCompleteWindow(string mode, int files, int tables, int lines, int skippedLines, double seconds,
            List<(string File, int Lines)> skippedFiles)
        {
            Title = "AGS import complete";
            SizeToContent = SizeToContent.WidthAndHeight;
            List<string> text = new List<string>()
            {
                $"Mode: {mode}",
                $"Files: {files}",
                $"Tables: {tables}",
                $"Lines: {lines}",
                $"Skipped lines: {skippedLines}",
                $"Duration: {seconds:F1} s",
            };
            // Each file with skipped rows gets its own indented line under the totals, in list
            // order; an empty list adds no lines.
            foreach (var (file, count) in skippedFiles)
            {
                text.Add($"  {file}: {count} line(s) skipped");
            }
            // No Click handler is attached, so the button closes the window only through IsCancel,
            // which in a window shown as a dialog lets the button or Escape close it.
            Button ok = new Button() { Content = "OK", IsDefault = true, IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right };
            StackPanel panel = new StackPanel() { Margin = new Thickness(10) };
            panel.Children.Add(new TextBlock() { Text = string.Join('\n', text) });
            panel.Children.Add(ok);
            Content = panel;
        }
    }
}
