/*
 * Reads metadata from one model file and shows it in a modal dialog. Main picks the file path and
 * the mode from the command line, asks RvtMetadataReader.ExtractMetadata for a text report, and
 * passes that text to one of two forms: a short summary with a clickable link, or a scrollable
 * monospaced view of the detailed report. TestDebugMode runs both modes on one file and prints the
 * two reports to the console instead.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace RevitFileInfo
{
    internal static class Program
    {
        /// <summary>
        /// Static flag that Main reads once; only the debug arguments change it, and it then sets
        /// both how detailed the report is and which form shows it.
        /// </summary>
        private static bool DEBUG_MODE = false; // Set to false to hide the analysis results

        /// <summary>
        /// Windows Forms dialogs need the single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Both calls must run before any form is created; passing false makes controls draw
            // text with GDI rather than GDI+.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Default path used when no argument names an existing file; it is not checked here,
            // so if it is missing the reader's 'File does not exist.' message is what gets shown.
            string filePath = @"C:\Program Files\Autodesk\Revit 2025\Samples\Snowdon Towers Sample HVAC.rvt";
            
            // Check if file path is provided as argument
            if (args.Length > 0 && File.Exists(args[0]))
            {
                // Only the first argument is tried as a path, and only if that file exists; a path
                // given after '--debug' is therefore ignored and the default is kept.
                filePath = args[0];
            }

            // Check for debug mode argument
            if (args.Contains("--debug") || args.Contains("-d"))
            {
                // The flags are matched anywhere in the argument list, so '-d' still works after a
                // file path, and '--debug' on its own keeps the default path.
                DEBUG_MODE = true;
            }

            // Extract Revit info
            string analysisResult;
            if (DEBUG_MODE)
            {
                analysisResult = RvtMetadataReader.ExtractMetadata(filePath, true);
                // The window title uses only the file name, e.g. 'C:\a\b.rvt' gives 'b.rvt'.
                ShowAnalysisResults(analysisResult, Path.GetFileName(filePath));
            }
            else
            {
                analysisResult = RvtMetadataReader.ExtractMetadata(filePath, false);
                // Basic mode shows the three-line summary (file name, version, build); any error
                // text from the reader appears in the same label.
                ShowInfoWithLink(analysisResult, "https://vendor.example/");
            }
        }

        /// <summary>
        /// Builds a fixed-size, centered dialog that stacks the report text, a link label and an OK
        /// button top to bottom, and blocks until the dialog closes.
        /// </summary>
        private static void ShowInfoWithLink(string info, string websiteUrl)
        {
            // Create a custom form with both info and clickable link
            var infoForm = new Form
            {
                Text = "Revit File Inspector",
                Width = 300,
                Height = 180,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                StartPosition = FormStartPosition.CenterScreen
            };

            // A top-down flow with no wrapping keeps the three controls in one column; AutoScroll
            // adds a scroll bar when long text overflows the 300 by 180 window.
            var panel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Padding = new Padding(15)
            };

            var infoLabel = new Label
            {
                Text = info,
                AutoSize = true,
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                Dock = DockStyle.Fill,
                Margin = new Padding(3, 3, 3, 10)
            };

            // The link area set below starts where the URL begins in this text, after the 15
            // characters of 'Visit website: ', and spans the URL's length, so only the address is
            // underlined.
            var linkLabel = new LinkLabel
            {
                Text = $"Visit website: {websiteUrl}",
                AutoSize = true
            };
            
            // Add link functionality
            linkLabel.Links.Add(linkLabel.Text.IndexOf(websiteUrl), websiteUrl.Length, websiteUrl);
            // Clicking anywhere on the label opens the URL; UseShellExecute is needed so the shell
            // hands a URL to the default browser instead of treating it as an executable.
            linkLabel.Click += (s, e) => 
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo 
                { 
                    FileName = websiteUrl, 
                    UseShellExecute = true 
                });
            };

            // DialogResult.OK makes a click close the dialog without a handler, and AcceptButton
            // below lets Enter do the same.
            var okButton = new Button
            {
                Text = "Ok",
                DialogResult = DialogResult.OK,
                Width = 70,
                Height = 30,
                Dock = DockStyle.Top
            };

            panel.Controls.Add(infoLabel);
            panel.Controls.Add(linkLabel);
            panel.Controls.Add(okButton);

            infoForm.Controls.Add(panel);
            infoForm.AcceptButton = okButton;

            // ShowDialog blocks, so Main returns and the process ends once the dialog is closed.
            infoForm.ShowDialog();
        }

        /// <summary>
        /// Shows the detailed report in a resizable 800 by 600 window; the read-only multiline box
        /// with both scroll bars lets long reports be read in full.
        /// </summary>
        private static void ShowAnalysisResults(string analysisResult, string fileName)
        {
            var resultForm = new Form
            {
                Text = $"Revit File Inspector - {fileName}",
                Size = new System.Drawing.Size(800, 600),
                StartPosition = FormStartPosition.CenterScreen
            };

            var textBox = new TextBox
            {
                Multiline = true,
                ScrollBars = ScrollBars.Both,
                ReadOnly = true,
                Font = new System.Drawing.Font("Consolas", 9),
                Dock = DockStyle.Fill,
                Text = analysisResult
            };

            resultForm.Controls.Add(textBox);
            resultForm.ShowDialog();
        }
    }

    // Test function that can be called directly
    public class TestDebugMode
    {
        /// <summary>
        /// Console check that runs the reader on one file in basic and then detailed mode and
        /// prints each report under its own heading; a missing file stops it early with its own
        /// message.
        /// </summary>
        public static void TestBothModes(string filePath)
        {
            if (!File.Exists(filePath))
            {
                Console.WriteLine($"File not found: {filePath}");
                return;
            }

            Console.WriteLine("=== Testing Both Debug Modes ===");
            Console.WriteLine($"File: {Path.GetFileName(filePath)}");
            Console.WriteLine();

            Console.WriteLine("--- BASIC MODE (Normal) ---");
            var basicResult = RvtMetadataReader.ExtractMetadata(filePath, false);
            Console.WriteLine(basicResult);
            Console.WriteLine();

            Console.WriteLine("--- DETAILED MODE (Debug) ---");
            var detailedResult = RvtMetadataReader.ExtractMetadata(filePath, true);
            Console.WriteLine(detailedResult);
            Console.WriteLine();

            Console.WriteLine("=== Test Complete ===");
            // These closing lines are fixed text, printed whatever the two reports contain.
            Console.WriteLine("Basic mode shows: Filename, Revit Version, Build");
            Console.WriteLine("Debug mode shows: All header/tail analysis details");
        }
    }
}
