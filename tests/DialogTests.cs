/*
 * Runs the download and upload dialogs as the program does, against the SQ3 module stand-in
 * (stubs/sq3_module.py) linked as COM3 in the working directory, and reads what they show.
 */
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using log4net;
using Xunit;

namespace ComDownloader.Tests
{
    public class DialogTests
    {
        static readonly ILog Log = LogManager.GetLogger(typeof(DialogTests));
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

        // Shows the dialog until its worker ends, closing any message box it raises on the way,
        // and returns the label text followed by the list lines.
        static string[] Run(Form dlg)
        {
            ((BackgroundWorker)Control(dlg, "backgroundWorker1")).RunWorkerCompleted +=
                (s, e) => dlg.BeginInvoke((MethodInvoker)dlg.Close);
            var closer = new System.Windows.Forms.Timer { Interval = 300 };
            closer.Tick += (s, e) =>
            {
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f != dlg).ToArray())
                    box.BeginInvoke((MethodInvoker)box.Close);
            };
            closer.Start();
            dlg.ShowDialog();
            closer.Stop();
            return new[] { ((Label)Control(dlg, "labelMessage")).Text }
                .Concat(((ListBox)Control(dlg, "listOutput")).Items.Cast<string>()).ToArray();
        }

        static string[] Download(string text, string port = "3", string settings = Settings)
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            return Run(new DownloadDlg(Log, "SQ3", WriteFile(text), port, settings));
        }

        static string[] Upload(string settings = Settings)
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            return Run(new UploadDlg(Log, "SQ3Upload", "3", settings));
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
        public void BadSettingsStopBothJobsBeforeThePortOpens()
        {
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
