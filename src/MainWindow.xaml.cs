/*
 * Converts a folder of note JSON files into plain-text files: the folder buttons fill the two text
 * boxes, and the convert button reads each top-level JSON file in the input folder. For each note,
 * it strips HTML from the body and takes the date from the note's creation timestamp. It writes
 * one text file per named label into a subfolder of that name, or one file into the output root
 * when the note has no labels. One set, shared across the whole run, keeps notes from the same day
 * from overwriting each other. A failure in one note is logged and the loop goes on to the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;

using WinForms = System.Windows.Forms;

namespace GoogleKeepテキスト変換;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    private string SelectFolder(string currentFolder)
    {
        var dialog = new WinForms.FolderBrowserDialog();

        if (dialog.ShowDialog() == WinForms.DialogResult.OK)
        {
            return dialog.SelectedPath;
        }

        // A cancelled dialog keeps the folder already in the text box.
        return currentFolder;
    }

    private void SelectInputFolder(object sender, RoutedEventArgs e)
    {
        InputFolderBox.Text = SelectFolder(InputFolderBox.Text);
    }

    private void SelectOutputFolder(object sender, RoutedEventArgs e)
    {
        OutputFolderBox.Text = SelectFolder(OutputFolderBox.Text);
    }

    /// <summary>
    /// Scrolls after each append so the newest message stays visible.
    /// </summary>
    private void Log(string message)
    {
        LogBox.AppendText(message + Environment.NewLine);
        LogBox.ScrollToEnd();
    }

    private void ConvertJson(object sender, RoutedEventArgs e)
    {
        string input = InputFolderBox.Text;
        string output = OutputFolderBox.Text;

        if (!Directory.Exists(input))
        {
            MessageBox.Show("入力フォルダが存在しません");
            return;
        }

        // Creates the output folder before any file is written; an empty or invalid output path is
        // reported instead of escaping the click handler.
        try
        {
            Directory.CreateDirectory(output);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"出力フォルダを作成できません: {ex.Message}");
            return;
        }

        // Only the top level of the input folder is searched; subfolders are not scanned.
        string[] files = Directory.GetFiles(input, "*.json");

        if (files.Length == 0)
        {
            MessageBox.Show("JSON ファイルが見つかりません");
            return;
        }

        // Output files already written in this conversion, so that notes of the same day do not
        // overwrite each other.
        var usedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var file in files)
        {
            try
            {
                string content = File.ReadAllText(file);

                // A file that is not valid JSON throws here, and the catch below logs it.
                JsonElement root = JsonSerializer.Deserialize<JsonElement>(content);

                // A note without textContentHtml still produces a file, with empty text.
                string text = "";

                if (root.TryGetProperty("textContentHtml", out JsonElement htmlElement))
                {
                    text = StripHtml(htmlElement.GetString() ?? "");
                }

                // The timestamp is required: if it is missing, GetProperty throws and the whole
                // note is logged as an error. Dividing microseconds by 1000 gives milliseconds,
                // e.g. 1700000000123456 becomes 1700000000123, and integer division drops the
                // remainder.
                long createdTimestampUsec =
                    root.GetProperty("createdTimestampUsec").GetInt64();

                DateTimeOffset createdTime =
                    DateTimeOffset.FromUnixTimeMilliseconds(
                        createdTimestampUsec / 1000);

                // The machine's local zone decides both the date in the file name and the file
                // times, so a note near midnight can fall on a different day than in UTC.
                var localTime = createdTime.LocalDateTime;

                string dateOnly =
                    localTime.ToString("yyyy-MM-dd");

                // Only a non-empty array takes this branch; a missing, non-array or empty labels
                // value writes to the output root. Each named label gets its own copy of the note.
                if (root.TryGetProperty("labels", out JsonElement labels) &&
                    labels.ValueKind == JsonValueKind.Array &&
                    labels.GetArrayLength() > 0)
                {
                    foreach (var label in labels.EnumerateArray())
                    {
                        if (label.TryGetProperty("name", out JsonElement labelNameElement))
                        {
                            // A JSON null name becomes "NoLabel"; a non-string name makes
                            // GetString throw, which ends this note after any labels already
                            // written.
                            string labelName =
                                labelNameElement.GetString() ?? "NoLabel";

                            string folder =
                                Path.Combine(output, labelName);

                            // Path.Combine yields the label itself when it is rooted, and ".."
                            // segments climb upward; either case skips just this label, e.g.
                            // "../x" resolves beside the output folder.
                            if (!IsInsideFolder(output, folder))
                            {
                                Log($"Error: {file} → 無効なラベル名: {labelName}");
                                continue;
                            }

                            Directory.CreateDirectory(folder);

                            string outputFile =
                                UniqueOutputFile(usedFiles, folder, dateOnly);

                            File.WriteAllText(outputFile, text);

                            // Both times are set to the note's creation time, so sorting files by
                            // date follows note creation.
                            File.SetCreationTime(outputFile, localTime);
                            File.SetLastWriteTime(outputFile, localTime);

                            Log($"保存: {outputFile}");
                        }
                    }
                }
                else
                {
                    string outputFile =
                        UniqueOutputFile(usedFiles, output, dateOnly);

                    File.WriteAllText(outputFile, text);

                    File.SetCreationTime(outputFile, localTime);
                    File.SetLastWriteTime(outputFile, localTime);

                    Log($"保存(ラベルなし): {outputFile}");
                }
            }
            catch (Exception ex)
            {
                Log($"Error: {file} → {ex.Message}");
            }
        }

        Log("=== 完了 ===");
    }

    // The first note of a day in a folder gets yyyy-MM-dd.txt, later ones in the same conversion
    // get yyyy-MM-dd_2.txt, yyyy-MM-dd_3.txt, and so on.
    private static string UniqueOutputFile(HashSet<string> usedFiles, string folder, string dateOnly)
    {
        string outputFile = Path.Combine(folder, $"{dateOnly}.txt");

        // Add returns false when the full path is already taken, so the loop tries the next
        // number. Full paths make differently spelled paths compare equal. Files on disk from an
        // earlier run are not checked and get overwritten.
        for (int number = 2; !usedFiles.Add(Path.GetFullPath(outputFile)); number++)
        {
            outputFile = Path.Combine(folder, $"{dateOnly}_{number}.txt");
        }

        return outputFile;
    }

    /// <summary>
    /// The appended separator stops base C:\out from accepting C:\outside\x. The
    /// EndsInDirectorySeparator case covers a root such as C:\, which trimming leaves as it is.
    /// </summary>
    private static bool IsInsideFolder(string baseFolder, string path)
    {
        string baseFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(baseFolder));
        string full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

        if (string.Equals(full, baseFull, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        string prefix = Path.EndsInDirectorySeparator(baseFull)
            ? baseFull
            : baseFull + Path.DirectorySeparatorChar;

        return full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    private static string StripHtml(string html)
    {
        if (string.IsNullOrWhiteSpace(html))
        {
            return "";
        }

        html = Regex.Replace(
            html,
            @"<br\s*/?>",
            "\n",
            RegexOptions.IgnoreCase);

        html = Regex.Replace(
            html,
            @"</p>",
            "\n",
            RegexOptions.IgnoreCase);

        // The non-greedy match removes each tag separately, so "<b>x</b>" keeps x instead of
        // dropping the whole span.
        html = Regex.Replace(
            html,
            @"<.*?>",
            string.Empty);

        // Decodes entities such as &amp; and &lt; only after the tags are gone, so that an encoded
        // "<" stays text instead of being removed as a tag.
        html = WebUtility.HtmlDecode(html);

        // Turns any run of blank lines into exactly one blank line, e.g. "a\n \n\nb" becomes
        // "a\n\nb".
        html = Regex.Replace(
            html,
            @"\n\s*\n",
            "\n\n");

        // Removes the newline that a final </p> leaves behind.
        return html.Trim();
    }
}
