/*
 * Runs the download and upload jobs through the program's Main, against the SQ3 module stand-in
 * (stubs/sq3_module.py) linked as COM3 in the working directory, and reads what they show.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ComDownloader.Tests
{
    /// <summary>
    /// Each test drives the whole program through Run, which blocks until Main returns, so the jobs
    /// in one test run one after another and a later job reads what an earlier download left in the
    /// module.
    /// </summary>
    public class DialogTests
    {
        /// <summary>
        /// Passed as the port-settings argument; the tests show that the first field is checked as
        /// the baud rate and the second as the handshake, each with its own error text.
        /// </summary>
        const string Settings = "9600,N,8,1";
        /// <summary>
        /// The first line holds the run parameters, where 10 comes back as ID 000A and 3000 as the
        /// timeout. Each later line is pin, macro and firing ms, so 3,5,1500 is validated as Pin
        /// 03, Macro 05, Firing at 1500 ms.
        /// </summary>
        const string Example = "10,2,0,3000\n3,5,1500\n1,2,250\n";

        /// <summary>
        /// Download passes the returned temporary path to Main as the file argument.
        /// </summary>
        static string WriteFile(string text)
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, text);
            return file;
        }

        static object Control(Form dlg, string name)
        {
            // GetField returns null when no private instance field has that name, so renaming a
            // dialog control makes the calling test throw.
            return dlg.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dlg);
        }

        [DllImport("libc")]
        static extern int readlink(string path, byte[] target, int size);

        static string Link(string path)
        {
            byte[] target = new byte[256];
            // readlink returns the byte count without a terminator, or a negative value when the
            // path is not a link. Targets longer than 256 bytes are cut short.
            int size = readlink(path, target, target.Length);
            return size < 0 ? null : Encoding.ASCII.GetString(target, 0, size);
        }

        // True while this process still has the module's pseudo-terminal open, once a dialog's
        // worker has had a second to end.
        static bool PortHeld()
        {
            Thread.Sleep(1000);
            string port = Link("COM3");
            // Resolves COM3 to the pseudo-terminal it links to, then compares that with the target
            // of every descriptor this process has open.
            return Directory.GetFiles("/proc/self/fd").Any(fd => Link(fd) == port);
        }

        // Runs Program.Main with the given arguments. Once the dialog's worker has ended, shown by
        // the Close button or the red bar that SetError leaves, it returns the label text followed
        // by the list lines, closing the dialog and any message box on the way; null if no dialog.
        // With cancelAt, it presses Cancel as soon as a list line starting with that text is added.
        static string[] Run(string cancelAt, params string[] args)
        {
            // Set before Main so that anything on this thread that captures the current context
            // posts back to this thread's message loop.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            string[] shown = null;
            Form hooked = null;
            EventHandler hook = (s, e) =>
            {
                Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f is DownloadDlg || f is UploadDlg);
                // Nothing is attached without cancelAt or before a dialog exists. The hooked check
                // makes sure each dialog gets only one handler, although Idle fires many times.
                if (cancelAt == null || form == null || form == hooked)
                    return;
                hooked = form;
                var list = (ListBox)Control(form, "listOutput");
                list.SelectedIndexChanged += (o, a) =>
                {
                    // Looks at the last line added, not at the selected one, and presses Cancel on
                    // each later change too while the last line still matches.
                    if (list.Items.Count > 0 && list.Items[list.Items.Count - 1].ToString().StartsWith(cancelAt))
                        ((Button)Control(form, "btnCancel")).PerformClick();
                };
            };
            Application.Idle += hook;
            // Polls every 300 ms instead of waiting for an event, because a finished dialog only
            // shows its end state through the button text or the bar colour.
            var closer = new System.Windows.Forms.Timer { Interval = 300 };
            closer.Tick += (s, e) =>
            {
                // ToArray copies the list first, because closing forms changes
                // Application.OpenForms.
                foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
                {
                    if (form is DownloadDlg || form is UploadDlg)
                    {
                        // A dialog whose worker is still running is left open and skipped until a
                        // later tick.
                        if (((Button)Control(form, "btnCancel")).Text != "Close"
                            && ((ProgressBar)Control(form, "progressBar1")).ForeColor != Color.Red)
                            continue;
                        // Items.Cast<string> throws if the dialog ever adds a list item that is
                        // not a string.
                        shown = new[] { ((Label)Control(form, "labelMessage")).Text }
                            .Concat(((ListBox)Control(form, "listOutput")).Items.Cast<string>()).ToArray();
                    }
                    // Any other open form is closed straight away, and a dialog only after its
                    // text is captured. BeginInvoke defers each Close until this tick handler has
                    // returned.
                    form.BeginInvoke((MethodInvoker)form.Close);
                }
            };
            closer.Start();
            // Main is found by name as a non-public static method. Invoke blocks until Main
            // returns and wraps anything it throws in a TargetInvocationException.
            typeof(DownloadDlg).Assembly.GetType("ComDownloader.Program")
                .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
            closer.Stop();
            // Idle is a static event, so the hook is removed here; otherwise a later Run would
            // still carry this run's handler.
            Application.Idle -= hook;
            return shown;
        }

        static string[] Download(string text, string port = "3", string settings = Settings, string cancelAt = null)
        {
            // Main receives its arguments in the order job, file, port number and settings, and
            // port 3 opens COM3.
            return Run(cancelAt, "SQ3", WriteFile(text), port, settings);
        }

        static string[] Upload(string settings = Settings, string cancelAt = null)
        {
            return Run(cancelAt, "SQ3Upload", "3", settings);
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
            var watch = Stopwatch.StartNew();
            string[] shown = Upload();

            // Each reply ends at its carriage return, not at the 500 ms read timeout.
            Assert.InRange(watch.ElapsedMilliseconds, 0, 5000);
            Assert.Equal("Reading completed with with no errors!", shown[0]);
            Assert.Contains("Module: 000A in Mode: BTrigger", shown);
            Assert.Contains("Timeout: 3000 seconds", shown);
            Assert.Contains("Pin - 03, Macro - 05, Firing at - 1500 ms", shown);
            Assert.Contains("Pin - 32, Macro - 00, EMPTY", shown);
            // One line for each of the 32 pins plus five other lines; the -1 leaves out the label
            // in shown[0].
            Assert.Equal(5 + 32, shown.Length - 1);
        }

        [Fact]
        public void BadArgumentsStopBothJobsBeforeThePortOpens()
        {
            // With no arguments, or with a file that does not exist, Main opens no dialog, so Run
            // returns null.
            Assert.Null(Run(null));
            Assert.Null(Run(null, "SQ3", "\"missing.csv\"", "3", Settings));
            Assert.Equal("Handshake (Qnot a valid value!", Download(Example, settings: "9600,Q,8,1")[0]);
            Assert.Equal("Baud rate (fastnot a valid number!", Upload("fast,N,8,1")[0]);
        }

        [Fact]
        public void PortThatFailsToOpenEndsTheDownload()
        {
            // COM9 has no link in the working directory, so the open fails.
            Assert.Equal("COMPORT failed to open!", Download(Example, port: "9")[0]);
        }

        [Fact]
        public void EntriesTheModuleRefusesOrReadsBackOtherwiseFailTheDownload()
        {
            string[] refused = Download("10,2,0,3000\n33,5,1500\n");
            Assert.Equal("DOWNLOAD FAILED!", refused[0]);
            Assert.Equal("FAILED: 20 0006 00001500 05", refused.Last());
            // Checks that the port is let go even when the download ends in failure.
            Assert.False(PortHeld());

            string[] misread = Download("10,2,0,3000\n4,256,1500\n");
            Assert.Equal("VALIDATE FAILED!", misread[0]);
            Assert.Equal("VALIDATE FAILED: 03", misread.Last());
            Assert.False(PortHeld());
        }

        [Fact]
        public void CancelStopsEitherJobAtItsNextPinAndReleasesThePort()
        {
            // Cancels once pin 02 is validated, before pin 21 is sent, so the upload that follows
            // finds pin 21 empty.
            Download("10,2,0,3000\n2,3,400\n21,3,400\n", cancelAt: "Validated: Pin - 02");
            Assert.False(PortHeld());
            Assert.Contains("Pin - 21, Macro - 00, EMPTY", Upload());

            Upload(cancelAt: "Pin - 01");
            Assert.False(PortHeld());
        }

        [Fact]
        public void FiringModeOutsideTheTableFailsTheDownload()
        {
            // The exact-case match tells this label apart from the DOWNLOAD FAILED! label that a
            // refused entry gives.
            Assert.Equal("Download FAILED!", Download("10,4,0,3000\n1,2,250\n")[0]);
        }
    }
}
