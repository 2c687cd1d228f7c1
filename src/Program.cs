/*
 * Reads the first command-line argument as a mode and opens the matching modal dialog. For SQ3 it
 * first checks that the input file exists. It then shows a DownloadDlg that sends the file over
 * the serial port. SQ3Upload shows an UploadDlg with only the port and serial settings. Both
 * dialogs get the logger built in the static constructor. Any other first argument, or too few
 * arguments, ends the program without showing a window.
 */
using System;
using System.IO;
using System.Windows.Forms;
using log4net;
using log4net.Core;
using log4net.Config;

namespace ComDownloader
{
    static class Program
    {
        static readonly ILog Log;

        /// <summary>
        /// Runs before Main, so the logger exists and log4net has read ComDownloader.log.config
        /// from the executable's folder before the first log call.
        /// </summary>
        static Program()
        {
            Log = LogManager.GetLogger(typeof(Program));
            string filename = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath) + "\\ComDownloader.log.config";
            XmlConfigurator.Configure(new FileInfo( filename) );
        }

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Adds log4net's console appender to the root logger, on top of whatever the XML file
            // configured.
            BasicConfigurator.Configure();

            string msg = "ComDownloader\n\nNumber of arguments=" + args.Length + "\n\n";

            for (int i = 0; i < args.Length; i++)
            {
                msg += "  arg[" + i + "]=" + args[i] + "\n";
            }

            Log.Info("================================================================================");
            Log.Info(msg);
            Log.Info("================================================================================");

            // SQ3 expects type, input file, port number and serial settings. SQ3Upload expects
            // type, port number and serial settings.
            string type     = args.Length > 0 ? Utilities.RemoveQuotes(args[0]) : "";


            if (type == "SQ3" && args.Length > 3)
            {
                string inFile   = Utilities.RemoveQuotes(args[1]);
                string port     = Utilities.RemoveQuotes(args[2]);
                string comparams = Utilities.RemoveQuotes(args[3]);


                if (!File.Exists(inFile))
                {

                    MessageBox.Show("Error! The input file: \n\n" + inFile + "\n\n" +
                                   "doesn't exist! Please specify another source file to download!");
                    return;
                }

                DownloadDlg DownloadPrgDlg = new DownloadDlg(Log, type, inFile, port, comparams);
                DownloadPrgDlg.ShowDialog();
            }
            else if (type == "SQ3Upload" && args.Length > 2)
            {
                string port = Utilities.RemoveQuotes(args[1]);
                string comparams = Utilities.RemoveQuotes(args[2]);

                UploadDlg UploadPrgDlg = new UploadDlg(Log, type, port, comparams);
                UploadPrgDlg.ShowDialog();
            }
        }
    } // Program
} // ComDownloader
