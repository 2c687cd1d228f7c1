/*
 * Runs the download and upload jobs through the program's Main, against the SQ3 module stand-in
 * (stubs/sq3_module.py) linked as COM3 in the working directory, and reads what they show.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ComDownloader.Tests
{
    public class DialogTests
    {
        const string Settings = "9600,N,8,1";
        const string Example = "10,2,0,3000\n3,5,1500\n1,2,250\n";

        static string WriteFile(string text)
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, text);
            return file;
        }

        static object Control(Form dlg, string name)
        {
            return dlg.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dlg);
        }

        // Runs Program.Main with the given arguments. Once the dialog's worker has ended, shown by
        // the Close button or the red bar that SetError leaves, it returns the label text followed
        // by the list lines, closing the dialog and any message box on the way; null if no dialog.
        static string[] Run(params string[] args)
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            string[] shown = null;
            var closer = new System.Windows.Forms.Timer { Interval = 300 };
            closer.Tick += (s, e) =>
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
                {
                    if (form is DownloadDlg || form is UploadDlg)
                    {
                        if (((Button)Control(form, "btnCancel")).Text != "Close"
                            && ((ProgressBar)Control(form, "progressBar1")).ForeColor != Color.Red)
                            continue;
                        shown = new[] { ((Label)Control(form, "labelMessage")).Text }
                            .Concat(((ListBox)Control(form, "listOutput")).Items.Cast<string>()).ToArray();
                    }
                    form.BeginInvoke((MethodInvoker)form.Close);
                }
            };
            closer.Start();
            typeof(DownloadDlg).Assembly.GetType("ComDownloader.Program")
                .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
            closer.Stop();
            return shown;
        }

        static string[] Download(string text, string port = "3", string settings = Settings)
        {
            return Run("SQ3", WriteFile(text), port, settings);
        }

        static string[] Upload(string settings = Settings)
        {
            return Run("SQ3Upload", "3", settings);
        }

        [Fact]
        public void DownloadSendsAndValidatesEachPinThenTheRunParameters()
        {
            string[] shown = Download(Example);

            Assert.Equal("Download Completed with with no errors!", shown[0]);
            Assert.Contains("Validated: Pin - 03, Macro - 05, Firing at 1500 ms", shown);
            Assert.Contains("Validated: Pin - 01, Macro - 02, Firing at 0250 ms", shown);
            Assert.Contains("ID: 000A in Mode: BTRIG", shown);
            Assert.Contains("Timeout: 3000 ms", shown);
            Assert.Equal("RESET", shown.Last());
        }

        [Fact]
        public void UploadListsTheDownloadedPins()
        {
            Download(Example);
            string[] shown = Upload();

            Assert.Equal("Reading completed with with no errors!", shown[0]);
            Assert.Contains("Module: 000A in Mode: BTrigger", shown);
            Assert.Contains("Timeout: 3000 seconds", shown);
            Assert.Contains("Pin - 03, Macro - 05, Firing at - 1500 ms", shown);
            Assert.Contains("Pin - 32, Macro - 00, EMPTY", shown);
            Assert.Equal(5 + 32, shown.Length - 1);
        }

        [Fact]
        public void BadArgumentsStopBothJobsBeforeThePortOpens()
        {
            Assert.Null(Run("SQ3", "\"missing.csv\"", "3", Settings));
            Assert.Equal("Handshake (Qnot a valid value!", Download(Example, settings: "9600,Q,8,1")[0]);
            Assert.Equal("Baud rate (fastnot a valid number!", Upload("fast,N,8,1")[0]);
        }

        [Fact]
        public void PortThatFailsToOpenEndsTheDownload()
        {
            Assert.Equal("COMPORT failed to open!", Download(Example, port: "9")[0]);
        }

        [Fact]
        public void EntriesTheModuleRefusesOrReadsBackOtherwiseFailTheDownload()
        {
            string[] refused = Download("10,2,0,3000\n33,5,1500\n");
            Assert.Equal("DOWNLOAD FAILED!", refused[0]);
            Assert.Equal("FAILED: 20 0006 00001500 05", refused.Last());

            string[] misread = Download("10,2,0,3000\n4,256,1500\n");
            Assert.Equal("VALIDATE FAILED!", misread[0]);
            Assert.Equal("VALIDATE FAILED: 03", misread.Last());
        }

        [Fact]
        public void FiringModeOutsideTheTableFailsTheDownload()
        {
            Assert.Equal("Download FAILED!", Download("10,4,0,3000\n1,2,250\n")[0]);
        }
    }
}
