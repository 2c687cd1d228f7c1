/*
 * Runs a serial read-back of a firing module on a BackgroundWorker while the dialog shows
 * progress. The constructor stores the port and settings text and wires the work handler for the
 * requested type. The Shown event then starts the worker, so the work begins only once the window
 * is on screen. The worker parses the settings, opens the port and sends a fixed series of text
 * commands. It fills the label and list box through the Invoke-based helpers, which hand each
 * control update to the UI thread, and its ReportProgress steps are copied into the progress bar
 * by the ProgressChanged handler.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using log4net;
using System.IO.Ports;
using System.Media;

namespace ComDownloader
{    
    public partial class UploadDlg : Form
    {
        private log4net.ILog Log;
        /// <summary>
        /// The worker prefixes port with COM before use. comparams holds comma-separated baud rate,
        /// handshake letter, data bits and stop bits.
        /// </summary>
        private string port, comparams;
        private string [ , ] FiringModes = new string [ , ] { { "82" , "02" } , { "80" , "00" } , { "86" , "06" } , { "29" , "29" } };
        private string [ ] FiringModeText = new string [ ] { "ATRIG" , "XTRIG" , "BTRIG" , "BDIGIT" };

        public UploadDlg ( ILog
                          _log , string
                                 _type , string
                                         _port , string
                                                 _comparams )
        {
            Log           = _log;
            port          = _port;
            comparams     = _comparams;
            
            InitializeComponent ( );
            labelMessage.Text = "Beginning...";
            listOutput.Items.Clear ( );
            Shown += new EventHandler ( UploadDlg_Shown );
            backgroundWorker1.WorkerReportsProgress = true;

            // Only SQ3Upload attaches a DoWork handler; any other type shows a message box and
            // closes the dialog.
            switch ( _type )
                {
                case "SQ3Upload":
                    backgroundWorker1.DoWork += new DoWorkEventHandler ( backgroundWorker1_DoSQ3UploadWork );
                    break;

                default:
                    MessageBox.Show ( "Unknown download type!" );
                    Close ( );
                    break;
                }

            backgroundWorker1.ProgressChanged += new ProgressChangedEventHandler ( backgroundWorker1_ProgressChanged );
        }

        void UploadDlg_Shown ( object _sender , EventArgs _e )
        {            
            // Starting here rather than in the constructor means the form and its window handle
            // exist before the worker's Invoke calls reach it.
            backgroundWorker1.RunWorkerAsync ( );
        }

        void backgroundWorker1_ProgressChanged ( object _sender , ProgressChangedEventArgs _e )
        {
            progressBar1.Value = _e.ProgressPercentage;
        }

        private void btnCancel_Click ( object
                                       _sender , EventArgs
                                                 _e )
        {
            // The same handler serves as the Close button once the worker changes the button text;
            // in both cases the dialog returns DialogResult.Cancel.
            backgroundWorker1.CancelAsync ( );
            DialogResult = DialogResult.Cancel;
            Close ( );
        }

        public void Message ( string _value )
        {
            // Invoke blocks the worker thread until the UI thread has run the delegate, so labels,
            // log lines and list entries appear in the order the worker issues them.
            this.Invoke ( ( MethodInvoker ) delegate
                          {
                          labelMessage.Text = _value;
                          Log.Info ( _value );
                          } );
        }

        public void SetError ( string _value )
        {
            // Besides showing and logging the text, it turns the bar red, beeps and requests
            // cancellation; every caller in the worker returns right after calling it.
            this.Invoke ( ( MethodInvoker ) delegate
                          {
                          labelMessage.Text = _value;
                          Log.Error ( _value );
                          progressBar1.ForeColor = System.Drawing.Color.Red;
                          SystemSounds.Beep.Play ( );
                          backgroundWorker1.CancelAsync ( );
                          } );
        }
        public void PlayBeep ( )
        {
            this.Invoke ( ( MethodInvoker ) delegate
                          {
                          SystemSounds.Beep.Play ( );
                          } );
        }

        public void SetCancelButtonText ( string _value )
        {
            this.Invoke ( ( MethodInvoker ) delegate
                          {
                          btnCancel.Text = _value;
                          } );
        }

        public void AddListboxLine ( string _value )
        {
            this.Invoke ( ( MethodInvoker ) delegate
                          {
                          // Selecting the line just added keeps the newest entry highlighted;
                          // ClearListboxSelection removes that highlight once all pins are listed.
                          int n = listOutput.Items.Add ( _value );
                          listOutput.SetSelected ( n , true );
                          } );
        }

        public void ClearListboxSelection ( )
        {
            this.Invoke ( ( MethodInvoker ) delegate
                          {
                          listOutput.ClearSelected ( );
                          } );
        }
        private void backgroundWorker1_DoSQ3UploadWork ( object
                                                         _sender , DoWorkEventArgs
                                                                   _e )
        {
            DownloadCOM com = null;
            try
                {
                // Example: 9600,N,8,1 gives baud 9600, no handshake, 8 data bits and 1 stop bit.
                // Fewer than four fields throws IndexOutOfRangeException, which the catch below
                // reports as a failed upload.
                string [ ] values = comparams.Split ( new char [ ] { ',' } );
                port = "COM"+port;

                int baudrate;
                if ( !int.TryParse ( values [ 0 ] , out baudrate ) )
                    {
                    SetError ( "Baud rate ("+values [ 0 ]+"not a valid number!" );
                    return;
                    }

                int handshake;
                // Only N and X are accepted, case-sensitively; the handshake is kept as an int and
                // cast back to Handshake when the port is configured.
                if ( values [ 1 ] == "N" ) handshake = ( int ) Handshake.None;
                else 
                if ( values [ 1 ] == "X" ) handshake = ( int ) Handshake.XOnXOff;
                else 
                    {
                    handshake = ( int ) Handshake.None;
                    SetError ("Handshake ("+values[1]+"not a valid value!");
                    return;
                    }

                short databits;
                if (!short.TryParse(values[2], out databits))
                    {
                    SetError("databits ("+values[2]+"not a valid number!");
                    return;
                    }

                int stopbits;
                if ( !int.TryParse ( values [ 3 ] , out stopbits ) )
                    {
                    SetError ( "stopbits (" + values [ 3 ] + "not a valid number!" );
                    return;
                    }

                Message ( "Opening COM Manager..." );
                com = new DownloadCOM ( );
                com.cpPortName  = port;
                com.cpBaudRate  = baudrate;
                com.cpDataBits  = databits;
                // The number is cast straight to the enum, so 1 gives StopBits.One and 2 gives
                // StopBits.Two.
                com.cpStopBits  = ( StopBits ) stopbits;
                com.cpHandshake = ( Handshake ) handshake;
                com.cpParity    = Parity.None;
                com.cpReadTimeout = 500;
                Log.Info ( "Open COM Manager(" + port + " @ " + baudrate + ")" );
                if ( !com.Open ( ) )
                    {
                    SetError ( "COMPORT failed to open!" );
                    return;
                    }
                backgroundWorker1.ReportProgress ( 10 );

                Message ( "Downloading preamble..." );
                AddListboxLine ( "Downloading preamble..." );
                byte [ ] data;
                string   msg , line;

                // Each exchange below sends ASCII text ending in a carriage return and makes one
                // Receive call before the next command, so replies are consumed in step. The
                // replies to this preamble, d1 and vc1 are read but not listed.
                data = new byte [ 2 ] { 27 , 13 };

                com.Send ( data );
                data = com.Receive ( -1 );
                msg = Encoding.UTF8.GetString ( data , 0 , data.Length );

                line = "d1\r";
                com.Send ( Encoding.ASCII.GetBytes ( line.ToArray ( ) ) );
                data = com.Receive ( -1 );
                backgroundWorker1.ReportProgress ( 12 );

                line = "v\r";
                com.Send ( Encoding.ASCII.GetBytes ( line.ToArray ( ) ) );
                data = com.Receive ( -1 );
                msg = Encoding.UTF8.GetString ( data , 0 , data.Length );
                AddListboxLine ( "Software Version: " + msg.Trim ( ) );
                backgroundWorker1.ReportProgress ( 14 );

                line = "vc1\r";
                com.Send ( Encoding.ASCII.GetBytes ( line.ToArray ( ) ) );
                data = com.Receive ( -1 );
                backgroundWorker1.ReportProgress ( 16 );

                line = "*IDN?\r";
                com.Send ( Encoding.ASCII.GetBytes ( line.ToArray ( ) ) );
                data = com.Receive ( -1 );
                msg = Encoding.UTF8.GetString ( data , 0 , data.Length );
                AddListboxLine ( "IDN: " + msg.Trim ( ) );
                backgroundWorker1.ReportProgress ( 18 );

                line = "$92\r";
                com.Send ( Encoding.ASCII.GetBytes ( line.ToArray ( ) ) );
                data = com.Receive ( -1 );
                msg = Encoding.UTF8.GetString ( data , 0 , data.Length );
                msg = msg.Trim ( );
                // The reply is trimmed, then its first four characters are taken as the module and
                // the next two as the mode code; a reply shorter than six characters throws and
                // ends in the catch.
                string module = msg.Substring ( 0 , 4 );
                string mode   = msg.Substring ( 4 , 2 );

                // Each trigger mode has two codes that map to one name, while 29 alone gives
                // BDigital and any other code gives Unknown.
                switch ( mode )
                    {
                    case "82" :
                    case "02" :
                        mode = "ATrigger";
                        break;

                    case "80" :
                    case "00" :
                        mode = "XTrigger";
                        break;

                    case "86" :
                    case "06" :
                        mode = "BTrigger";
                        break;

                    case "29" :
                        mode = "BDigital";
                        break;

                    default :
                        mode = "Unknown";
                        break;
                    }
                AddListboxLine ( string.Format ( "Module: {0:0000} in Mode: {1:00}" , module , mode ) );
                backgroundWorker1.ReportProgress ( 20 );

                line = "$9500\r";
                com.Send ( Encoding.ASCII.GetBytes ( line.ToArray ( ) ) );
                data = com.Receive ( -1 );
                msg = Encoding.UTF8.GetString ( data , 0 , data.Length );
                // The first four reply characters are read as hex, so for example 003C gives a
                // timeout of 60 seconds.
                msg = msg.Substring ( 0 , 4 );
                int timeout = Convert.ToInt32 ( msg , 16 );
                AddListboxLine ( string.Format ( "Timeout: {0:0000} seconds" , timeout ) );

                Message ("Reading Data...");
                // One query is sent per pin, so i = 10 sends $900A. The progress step 20 + 2i runs
                // from 20 to 82 over the 32 pins.
                for (int i = 0; i < 32; ++i)
                    {
                    if ( backgroundWorker1.CancellationPending ) return;
                    string val = string.Format ( "{0:X2}" , i );
                    msg = "$90" + val;
                    Log.Info ( "Validate line: " + msg );
                    msg = msg + '\r';
                    data = Encoding.ASCII.GetBytes(msg.ToArray());
                    if (!com.Send(data))
                        {
                        AddListboxLine ( "VALIDATE FAILED: " + val );
                        SetError ( "VALIDATE FAILED!" );
                        Log.Error ( "Failed - Line="+msg);
                        return;
                        }
                    data = com.Receive(-1);
                    // Exactly 18 bytes are decoded, so a reply shorter than that throws and ends
                    // in the catch.
                    msg = Encoding.UTF8.GetString ( data , 0 , 18 );
                    Log.Info ( string.Format ( "response = {0}" , msg ) );

                    // The reply is split into two hex pin digits, four skipped characters, eight
                    // hex digits of firing time, two more skipped characters and two hex macro
                    // digits. Example: pin 0A with time 000003E8 is listed as Pin - 11 firing at
                    // 1000 ms, because the pin number is shown one-based.
                    string pin = msg.Substring ( 0 , 2);
                    string junk = msg.Substring ( 2 , 4 );
                    string mill = msg.Substring ( 6 , 8);
                    string junk2 = msg.Substring ( 14, 2 );
                    string macro = msg.Substring ( 16, 2 );
                    int pinn    = Convert.ToInt32 ( pin , 16 );
                    int macron  = Convert.ToInt32 ( macro , 16 );
                    // Only FFFFFFFF marks an empty pin; any other time with the top bit set, such
                    // as 80000000, comes out of Convert.ToInt32 as a negative number.
                    if (mill == "FFFFFFFF")
                        {
                        msg = string.Format ( "Pin - {0:00}, Macro - {1:00}, EMPTY" , pinn + 1 , macron );
                        }
                    else
                        {
                        int timel = Convert.ToInt32 ( mill , 16 );
                        msg = string.Format ( "Pin - {0:00}, Macro - {1:00}, Firing at - {2:0000} ms" , pinn + 1 , macron , timel );
                        } AddListboxLine ( msg );

                    backgroundWorker1.ReportProgress ( 20+(i*2) );
                    }
                ClearListboxSelection ( );

                backgroundWorker1.ReportProgress ( 99 );
                Log.Info ( "Upload Done, closing comport manager." );
                // The port is closed here when every step has succeeded, and by the finally below
                // otherwise; the completion message, the Close button text and the beep follow
                // outside the try.
                com.Close ( );
                }
            catch (Exception _except)
                {
                // Any exception from parsing or from the serial exchange lands here and skips the
                // completion steps below.
                SetError ( "Upload FAILED!" );
                Log.Error ( "Exception: ", _except );
                return;
                }
            finally
                {
                if ( com != null ) com.Close ( );
                }

            Message ( "Reading completed with with no errors!" );
            SetCancelButtonText ( "Close" );
            PlayBeep ( );
        }
    }
}
