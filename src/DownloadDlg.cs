/*
 * Progress dialog that runs an SQ3 download on a BackgroundWorker, which starts once the form is
 * shown. The worker parses the serial settings and opens a DownloadCOM port, then sends a fixed
 * preamble of commands. For each data line of the input file it sends a pin entry, checks the
 * device's echo, reads the entry back and compares it field by field. After all entries it sends
 * the ID and firing mode, the timeout and a final reset, using values from the file's first line.
 * The worker runs off the UI thread, so every label, list and beep update goes through the
 * Invoke-based helpers. Any failure ends the worker right after SetError.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.IO.Ports;
using log4net;

namespace ComDownloader
{
    public partial class DownloadDlg : Form
    {

        /// <summary>
        /// Logger shared from Program; Message and SetError also write every text they show to it.
        /// </summary>
        readonly ILog     Log;
        private string    inFile;
        /// <summary>
        /// Port number from the command line; the worker turns it into a port name by prefixing
        /// COM, e.g. 3 becomes COM3.
        /// </summary>
        private string    port;          
        /// <summary>
        /// Serial settings as baud,handshake,databits,stopbits, e.g. 9600,N,8,1; the worker splits
        /// them at the commas.
        /// </summary>
        private string    comparams;     
        private int       progressValue; // This is a value of 0->100 - NOT a percentage
        /// <summary>
        /// Two-character codes sent in the $12 command. The row is the firing mode from the header
        /// line (0 to 3) and the column is its auto-scan flag (0 or 1). A mode or flag outside
        /// those ranges throws, and the download ends as failed.
        /// </summary>
        string [,] FiringModes = new string [4,2] { { "82", "02" },   // ATRIG    A or E
                                                    { "80", "00" },   // XTRIG
                                                    { "86", "06" },   // BTRIG
                                                    { "29", "29" } }; // BDIGIT
        
        /// <summary>
        /// Display names in the same row order as FiringModes, used only for the list line.
        /// </summary>
        string[] FiringModeText = new string[] { "ATRIG", "XTRIG", "BTRIG", "BDIGIT" };

        /// <summary>
        /// Stores the arguments and wires up the worker; nothing touches the port until the form is
        /// shown. Only the SQ3 type attaches a DoWork handler; any other type shows a message and
        /// calls Close.
        /// </summary>
        public DownloadDlg(ILog _log, string _type, string _inFile, string _port, string _comparams)
        {
            Log                 = _log;
            inFile              = _inFile;
            port                = _port;
            comparams           = _comparams;
            progressValue          = 0;

            InitializeComponent();

            labelMessage.Text   = "Beginning...";

            listOutput.Items.Clear();

            // Starts the background worker that does the download
            this.Shown += new EventHandler(DownloadDlg_Shown);

            // Required for the ReportProgress calls; the designer already turns on cancellation
            // support.
            backgroundWorker1.WorkerReportsProgress = true;


            switch (_type)
            {
                case "SQ3":
                    backgroundWorker1.DoWork +=
                    new DoWorkEventHandler(backgroundWorker1_DoSQ3Work);
                    break;

                default:
                    MessageBox.Show("Unknown download type!");
                    Close();
                    break;
            }

            backgroundWorker1.ProgressChanged +=
            new ProgressChangedEventHandler(backgroundWorker1_ProgressChanged);
        }

        /// <summary>
        /// Starting here rather than in the constructor means the window handle exists before the
        /// worker calls Invoke through the helper methods.
        /// </summary>
        void DownloadDlg_Shown(object sender, EventArgs e)
        {
            backgroundWorker1.RunWorkerAsync();
        }

        /// <summary>
        /// Runs on the UI thread. e.ProgressPercentage is the raw value passed to ReportProgress,
        /// and the bar accepts it only within its 0 to 100 range.
        /// </summary>
        void backgroundWorker1_ProgressChanged(object sender,
                         ProgressChangedEventArgs e)
        {
            //Changes the value of the progressBar to the BackgroundWorker progress.
            progressBar1.Value = e.ProgressPercentage;

        }

        /// ///////////////////////////////////////////////////////////////////////////////////////
        ///Cancels the background worker operation by clicking the Cancel button on the ProgressDlg.

        private void btnCancel_Click(object sender, EventArgs e)
        {
            // CancelAsync only sets CancellationPending; the dialog closes at once, and the worker
            // stops before its next entry.
            backgroundWorker1.CancelAsync();

            DialogResult = DialogResult.Cancel;
            Close();
        }

        /// ///////////////////////////////////////////////////////////////////////////////////////
        /// Shows a message in the ProgressDlg's label.

        public void Message(string value)
        {
            // Invoke blocks the worker until the UI thread has run the delegate, so texts appear
            // and are logged in the order the worker issues them.
            this.Invoke((MethodInvoker)delegate {

                labelMessage.Text = value;

                Log.Info (value);
            });


        }

        /// <summary>
        /// Marks a failure: shows and logs the text, turns the bar red, beeps and requests
        /// cancellation. The worker still has to return on its own after calling this, and every
        /// caller here does.
        /// </summary>
        public void SetError(string value)
        {
            this.Invoke((MethodInvoker)delegate {

                labelMessage.Text = value;

                Log.Error(value);

                progressBar1.ForeColor = Color.Red;

                System.Media.SystemSounds.Beep.Play();

                backgroundWorker1.CancelAsync();
            });
        }

        public void PlayBeep()
        {
            this.Invoke((MethodInvoker)delegate {

                System.Media.SystemSounds.Beep.Play(); 

            });
        }

        public void SetCancelButtonText(string value)
        {
            this.Invoke((MethodInvoker)delegate {

                btnCancel.Text = value;
            });
        }


        /// <summary>
        /// Adds a line and selects it, which brings the newest entry into view.
        /// </summary>
        public void AddListboxLine(string value)
        {
            this.Invoke((MethodInvoker)delegate {


                int ln = listOutput.Items.Add(value);

                listOutput.SetSelected(ln, true);
            });


        }

        /// <summary>
        /// Called once at the end so that no line stays highlighted.
        /// </summary>
        public void ClearListboxSelection()
        {
            this.Invoke((MethodInvoker)delegate {


                listOutput.ClearSelected();
            });
        }

        /// ///////////////////////////////////////////////////////////////////////////////////////
        /// This method runs in a background thread and downloads the input file
        /// to the device over the serial port, validating each line against the
        /// device's response.

        private void backgroundWorker1_DoSQ3Work(object sender, DoWorkEventArgs e)
        {
            Log.Info("Starting Download of " + inFile);

            DownloadCOM COMMgr = null;
            StreamReader inputFile = null;

            try
            {
                // Needs at least four fields. With fewer, an indexer below throws and the catch at
                // the end reports Download FAILED.
                string[]  prms   = comparams.Split(',');

                // Overwrites the field, so from here on port holds the full name, such as COM3.
                port = "COM" + port;

                int baudRate;
                if (!Int32.TryParse(prms[0], out baudRate))
                {
                    SetError("Baud rate (" + prms[0] + "not a valid number!");
                    return;
                }

                // Only N (none) and X (XOn/XOff) are accepted. The value is kept as an int and
                // cast back when the port settings are assigned.
                int handshake;
                if (prms[1] == "N")
                {
                    handshake = (int)Handshake.None;
                }
                else if (prms[1] == "X")
                {
                    handshake = (int)Handshake.XOnXOff;
                }
                else
                {
                    handshake = (int)Handshake.None;
                    SetError("Handshake (" + prms[1] + "not a valid value!");
                    return;
                }


                Int16 databits;

                if (!Int16.TryParse(prms[2], out databits))
                {
                    SetError("databits (" + prms[2] + "not a valid number!");
                    return;
                }

                // Cast to StopBits, so 1 gives StopBits.One and 2 gives StopBits.Two. 0 gives
                // StopBits.None, which SerialPort rejects when Open applies it, so Open returns
                // false.
                int stopbits;

                if (!Int32.TryParse(prms[3], out stopbits))
                {
                    SetError("stopbits (" + prms[3] + "not a valid number!");
                    return;
                }


                Message  ("Opening COM Manager...");

                COMMgr = new DownloadCOM();

                COMMgr.cpPortName  = port;
                COMMgr.cpBaudRate  = baudRate;
                COMMgr.cpDataBits  = databits;
                COMMgr.cpStopBits  = (StopBits)stopbits;
                COMMgr.cpHandshake = (Handshake)handshake;
                COMMgr.cpParity    = Parity.None;
                // Each byte read by Receive(-1) waits at most 500 ms. When no carriage return
                // arrives, the reply ends at the first read that times out.
                COMMgr.cpReadTimeout = 500;

                Log.Info("Open COM Manager(" + port + " @ " + baudRate + ")");


                // Open shows its own exception in a message box; here the failure is also logged
                // and shown in the label.
                if (!COMMgr.Open())
                {
                    SetError("COMPORT failed to open!");
                    return;
                }




                // Open the input file

                Message("Opening File...");
                AddListboxLine("Opening File...");

                FileInfo fileInfo = new FileInfo(inFile);
                // File length in bytes, used as the denominator of the progress calculation.
                int      fileSize = (int)fileInfo.Length;
                int      filePos = 0;

                inputFile = new StreamReader(inFile);

                backgroundWorker1.ReportProgress(10);

                // The preamble

                Message("Downloading preamble...");
                AddListboxLine("Downloading preamble...");

                string cmd;
                byte[] bytesToSend, bytesEcho;

                


                // The preamble sends an escape byte and a carriage return, then a fixed series of
                // commands. Every command up to $9500 is followed by one Receive(-1) whose reply
                // is discarded. $1080 is sent without reading a reply.
                bytesToSend = new byte[2];
                bytesToSend[0] = 0x1B;
                bytesToSend[1] = 0x0D;                      // send a "normal" newline
                COMMgr.Send(bytesToSend);                   // Send out the escape character
                COMMgr.Receive(-1);                         // Read back the escape character

                string CRCmd = "d1\r";
                COMMgr.Send(System.Text.Encoding.ASCII.GetBytes(CRCmd.ToArray()));
                COMMgr.Receive(-1);                         // Read back the "d"
                // Progress goes up by 2 per preamble step from 10 to 20, so the data loop starts
                // at 20.
                backgroundWorker1.ReportProgress(12);

                CRCmd = "v\r";
                COMMgr.Send(System.Text.Encoding.ASCII.GetBytes(CRCmd.ToArray()));
                COMMgr.Receive(-1);                         // Read back the "v"
                backgroundWorker1.ReportProgress(14);

                CRCmd = "vc1\r";
                COMMgr.Send(System.Text.Encoding.ASCII.GetBytes(CRCmd.ToArray()));
                COMMgr.Receive(-1);                         // Read back the "vc1"
                backgroundWorker1.ReportProgress(16);


                CRCmd = "*IDN?\r";
                COMMgr.Send(System.Text.Encoding.ASCII.GetBytes(CRCmd.ToArray()));
                COMMgr.Receive(-1);                         // Read back the "*IDN?"
                backgroundWorker1.ReportProgress(18);

                CRCmd = "$92\r";
                COMMgr.Send(System.Text.Encoding.ASCII.GetBytes(CRCmd.ToArray()));
                COMMgr.Receive(-1);                         // Read back the "$92"
                backgroundWorker1.ReportProgress(20);

                CRCmd = "$9500\r";
                COMMgr.Send(System.Text.Encoding.ASCII.GetBytes(CRCmd.ToArray()));
                COMMgr.Receive(-1);
                 
                CRCmd = "$1080\r";
                COMMgr.Send(System.Text.Encoding.ASCII.GetBytes(CRCmd.ToArray()));
  

                Message("Downloading Data...");
                AddListboxLine("Downloading Data...");

                // Read the file header (used after the macro data)
                    
                string hdr = inputFile.ReadLine();
                string inLine;


                // The macro data

                while ((inLine = inputFile.ReadLine()) != null)
                {
                    if (backgroundWorker1.CancellationPending) return;

                    // Each data line is pin,macro,firingMs in decimal; a missing field or a
                    // non-number throws and is reported as Download FAILED. The ReadLine above has
                    // already taken the header line, so the header is never sent as an entry.
                    string[]    ary = inLine.Split(',');

                    int         pin       = Int32.Parse(ary[0]);
                    int         macro     = Int32.Parse(ary[1]);
                    int         firingMs  = Int32.Parse(ary[2]);

                    // Builds the fixed-width hex fields of the entry: pin is sent 0-based and
                    // macro 1-based, while cd1 carries the macro unchanged. Example: pin 3, macro
                    // 5 and firingMs 1500 give 02, 0006, 000005DC, 00 and 05, so the command is
                    // $10020006000005DC0005.
                    string cpin       = string.Format("{0:X2}", (pin - 1));
                    // Widths are minimums. Pin 0 becomes -1, which X2 prints as FFFFFFFF, and
                    // large values print more digits; both lengthen the command.
                    string cmacro     = string.Format("{0:X4}", (macro + 1));
                    string cfiringMs  = string.Format("{0:X8}", firingMs);
                    string cd0        = string.Format("{0:X2}", 0);
                    string cd1        = string.Format("{0:X2}", macro);

                    cmd   = "$10" + cpin + cmacro + cfiringMs + cd0 + cd1;

                    Log.Info("Download line: " + cmd);

                    // The carriage return ends each command; it is added after logging, so the log
                    // line has no control character.
                    cmd = cmd + '\r';

                    bytesToSend = Encoding.ASCII.GetBytes(cmd.ToArray());


                    if (!COMMgr.Send(bytesToSend))
                    {
                        AddListboxLine("FAILED: " + cpin);
                        SetError("COMPORT SEND FAILED!");
                        Log.Error ("Line=" + inLine);
                        return;
                    }

                    
                    // Receive(-1) always returns its 256-byte buffer, so the echo check can index
                    // it directly. A silent device leaves the first bytes zero, and the check
                    // fails.
                    bytesEcho = COMMgr.Receive(-1);


                    // filePos counts only the characters of data lines, without line breaks or the
                    // header, so progress stays below 90 here. Example: after 350 of 1000 bytes,
                    // (350/1000)*70+20 = 44.5, which is truncated to 44.
                    filePos += inLine.Length;

                    // Progress

                    progressValue = (int) ((( (double) filePos / fileSize) * 70.0) + 20);

                    backgroundWorker1.ReportProgress(progressValue);


                    // List text for a failed echo: hex pin and macro, the firing time in decimal
                    // padded to eight digits, then cd1.
                    string logLine = cpin + " " + cmacro + " " + string.Format("{0:00000000}", firingMs) + " " + cd1;

                    // The first two echo bytes must both be 48, the ASCII digit 0; anything else
                    // stops the download at this entry.
                    if (bytesEcho[0] != 48 || bytesEcho[1] != 48)
                    {
                        AddListboxLine("FAILED: " + logLine);
                        SetError("DOWNLOAD FAILED!");
                        Log.Error("Failed - Line=" + logLine);
                        return;
                    }

                    // Pauses 100 ms before each read-back, so every entry takes at least that long
                    // on top of its serial round trips.
                    System.Threading.Thread.Sleep(100);                // Wait for 100 msec

                    // Read-back request for the same pin, e.g. $9002 for pin 3.
                    cmd = "$90" + cpin;

                    
                    Log.Info("Validate line: " + cmd);

                    cmd = cmd + '\r';


                    bytesToSend = Encoding.ASCII.GetBytes(cmd.ToArray());

                    if (!COMMgr.Send(bytesToSend))
                    {
                        AddListboxLine("VALIDATE FAILED: " + cpin);
                        SetError("VALIDATE FAILED!");
                        Log.Error("Failed - Line=" + cmd);
                        return;
                    }

                    // The 256-byte buffer makes the fixed 18-byte GetString below possible even
                    // for a short reply; positions never read stay zero.
                    bytesEcho = COMMgr.Receive(-1);

                    string response2 = Encoding.UTF8.GetString(bytesEcho, 0, 18);

                    Log.Info(string.Format("response = {0}", response2));

                    // The reply is split with the same widths as the command: 2 pin, 4 macro, 8
                    // firing time, 2 d0, 2 d1. rd0 is extracted but not compared. Fields are
                    // compared as strings, so the device must answer in the upper-case hex that
                    // X2, X4 and X8 produce.
                    string rpin = response2.Substring(0, 2);
                    string rmacro = response2.Substring(2, 4);
                    string rfiringMs = response2.Substring(6, 8);
                    string rd0 = response2.Substring(14, 2);
                    string rd1 = response2.Substring(16, 2);

                    if ((cpin == rpin) && (cmacro == rmacro) && (cfiringMs == rfiringMs) && (cd1 == rd1))
                    {
                        // Shows the decimal pin and macro from the file, not the hex values sent.
                        logLine = string.Format("Pin - {0:00}, Macro - {1:00}, Firing at {2:0000} ms", pin, macro, firingMs);
                        AddListboxLine("Validated: " + logLine);
                    }
                    else
                    {
                        AddListboxLine("VALIDATE FAILED: " + cpin);
                        SetError("VALIDATE FAILED!");
                        Log.Error("Failed - Line=" + response2);
                        return;
                    }

                }

                if (backgroundWorker1.CancellationPending) return;

                // The run parameters

                string[] hdrParams = hdr.Split(',');

                // hdr is the file's first line: id,firingMode,autoScan,timeOut in decimal. An
                // empty file leaves hdr null, so the Split above throws and the catch reports
                // Download FAILED before any run parameter is sent.
                int id         = int.Parse(hdrParams[0]);
                int firingMode = int.Parse(hdrParams[1]);
                int autoScan   = int.Parse(hdrParams[2]);
                int timeOut    = int.Parse(hdrParams[3]);

                // Example: firingMode 2 with autoScan 0 picks row 2, column 0 of FiringModes, and
                // the list shows BTRIG.
                string firingAlpha = FiringModes[firingMode, autoScan];

                string firingModeText = FiringModeText[firingMode];

                // Four-digit hex fields, e.g. id 10 gives 000A and timeOut 3000 gives 0BB8; values
                // above 65535 print more digits.
                string sID = string.Format("{0:X4}", id);

                string sTimeOut = string.Format("{0:X4}", timeOut);

                // The $12, $18, $15 and $93 commands are sent without reading a reply; the only
                // read after the loop is the one that follows $0E.
                cmd = "$12" + sID + firingAlpha + "\r";
                COMMgr.Send(System.Text.Encoding.ASCII.GetBytes(cmd.ToArray()));
                backgroundWorker1.ReportProgress(92);

                AddListboxLine ("ID: " + sID + " in Mode: " + firingModeText);

                cmd = "$1801000000000120\r";
                COMMgr.Send(System.Text.Encoding.ASCII.GetBytes(cmd.ToArray()));
                backgroundWorker1.ReportProgress(94);

                // Use the timeout from the input file for all devices

                cmd = "$1500" + sTimeOut + "\r";
                COMMgr.Send(System.Text.Encoding.ASCII.GetBytes(cmd.ToArray()));
                backgroundWorker1.ReportProgress(96);

                AddListboxLine (string.Format("Timeout: {0:0000} ms", timeOut));

                cmd = "$9312345678\r";
                COMMgr.Send(System.Text.Encoding.ASCII.GetBytes(cmd.ToArray()));
                backgroundWorker1.ReportProgress(98);

            // Sent last; its reply is read before progress reaches 100 and the list shows RESET.
            cmd = "$0E\r";
            COMMgr.Send(System.Text.Encoding.ASCII.GetBytes(cmd.ToArray()));

            COMMgr.Receive(-1);                         // Read back the "$0E"
            backgroundWorker1.ReportProgress(100);

            AddListboxLine("RESET");
            ClearListboxSelection();

            Log.Info("Download Done, closing file.");

            // The early returns above skip both Close calls; the finally below then closes the
            // file and the port.
            inputFile.Close();


            Log.Info("Download Done, closing comport manager.");

            COMMgr.Close();
               

            }
            catch (Exception excep)
            {
                // Covers parse errors, out-of-range header values, file errors and any serial
                // exceptions that DownloadCOM does not handle itself, all reported the same way.
                SetError("Download FAILED!");
                Log.Error("Exception: ", excep);
                return;
            }
            finally
            {
                if (inputFile != null) inputFile.Close();
                if (COMMgr != null) COMMgr.Close();
            }

            // Reached only on success, because every failure path returns; the Cancel button then
            // reads Close.
            Message("Download Completed with with no errors!");


            SetCancelButtonText("Close");
            PlayBeep();

        }
    }
}
