/*
 * Wraps one SerialPort. Callers set the public cp fields, call Open to apply them and open the
 * port, exchange bytes with Send and Receive, and finish with Close. Open and Send return false on
 * failure, and a fixed-size Receive returns null, so callers check results instead of catching
 * exceptions. Receive either reads a given count or collects a reply byte by byte until a carriage
 * return or a read timeout. CreateTimeBytes is a separate helper that turns a millisecond count
 * into four big-endian bytes.
 */
using System;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;

namespace ComDownloader
{
    public class DownloadCOM
    {
        public string cpPortName;
        public int cpBaudRate = 9600;
        public Int16 cpDataBits = 8;
        public Handshake cpHandshake;
        public StopBits cpStopBits = StopBits.One;
        public Parity cpParity;
        /// <summary>
        /// Used when the caller leaves the field unset; DownloadDlg sets it to 500 ms.
        /// </summary>
        public int cpReadTimeout = 30000;        // Default is longer!

        private SerialPort _ComPort;
        /// <summary>
        /// Set true by a successful Open, and false by a failed Open or by Close; read through
        /// hasValidComPort.
        /// </summary>
        private bool _foundValidCommPort;

        public DownloadCOM()
        {
            _ComPort = new System.IO.Ports.SerialPort();
        }

        /// <summary>
        /// Finalizer that closes the port if the owner never called Close.
        /// </summary>
        ~DownloadCOM()
        {
            if (_ComPort != null)
            {
                Close();
                _ComPort = null;
            }
        }

        public System.IO.Ports.SerialPort ComPort { get { return _ComPort; } }
        public bool hasValidComPort { get { return _foundValidCommPort; } }


        /// <summary>
        /// Opens the serial port with the configured settings.
        /// </summary>
        /// <returns>true if the port was opened</returns>
        public bool Open()
        {

            // close the port first if it is already open

            if (_ComPort != null && _ComPort.IsOpen)
            {
                // Reopening an already open port first closes it, then waits one second before
                // applying the settings.
                _ComPort.Close();
                System.Threading.Thread.Sleep(1000);
            }

            try
            {
                ComPort.PortName  = cpPortName;
                ComPort.BaudRate  = cpBaudRate;
                ComPort.DataBits  = cpDataBits;
                ComPort.StopBits  = cpStopBits;
                ComPort.Handshake = cpHandshake;
                ComPort.Parity    = cpParity;

                // Encoding affects only the string methods; Send and Receive move raw bytes, so it
                // does not change what goes over the wire.
                ComPort.Encoding  = Encoding.UTF8;
               
                ComPort.ReadTimeout = cpReadTimeout;    // 500
                // A write still blocked after 1000 ms throws a TimeoutException, which Send turns
                // into false.
                ComPort.WriteTimeout = 1000;

                ComPort.Open();
            }
            catch (ThreadAbortException)
            {
                // A thread abort is passed on instead of being shown as a port error.
                throw;
            }
            catch (Exception e)
            {
                // Rejected settings, such as StopBits.None or a port that cannot be opened, end up
                // here; the exception text goes to a message box and the result is false.
                MessageBox.Show("Exception: " + e);
                _foundValidCommPort = false;
                return false;
            }

            _foundValidCommPort = true;

            return true;
        }

        public void Close()
        {
            if (_ComPort != null)
                if (_ComPort.IsOpen)
                {
                    try
                    {
                        // Errors while closing are ignored, and the flag is cleared either way.
                        _ComPort.Close();
                    }
                    catch
                    {
                    }
                    _foundValidCommPort = false;
                }
        }

        public bool Send(byte[] msg)
        {
            try
            {
                // Writes the whole array in one call; any exception, including the write timeout,
                // becomes false.
                ComPort.Write(msg, 0, msg.Count());    // msg must end in a "\r"
            }
            catch
            {
                return false;
            }

            return true;
        }

        public byte[] Receive(int msgSize)
        {

            // Buffer for the line-reading mode: room for 254 bytes plus a terminating zero.
            byte[] retVal = new byte[256];

            retVal[0] = 0;

            // With a fixed size, Read is called until msgSize bytes have come, since
            // SerialPort.Read may return fewer. A timeout or other error returns null.
            if (msgSize != -1)
            {
                // read until we receive enough characters

                retVal = new byte[msgSize];

                try
                {
                    for (int n = 0; n < msgSize; )
                        n += ComPort.Read(retVal, n, msgSize - n);
                }
                catch
                {
                    return null;
                }

            }
            else
            {
                // read until a carriage return, the buffer is full or the read times out

                try
                {
                    // Reads one byte per call into position i and zeroes the next slot. The loop
                    // stops after a carriage return, after 254 bytes, or when a Read throws. A
                    // timeout is swallowed here, so the bytes read so far are returned.
                    int i = 0;
 
                    while ((i == 0 || retVal[i - 1] != 0x0D) && i < 254)
                    {
                        ComPort.Read (retVal,i++, 1);
                        retVal[i] = 0;
                    };
                }
                catch
                {
                }
            }
            return retVal;
        }

        /// <summary>
        /// Truncates to int, then returns big-endian bytes on any host; e.g. 1500 ms gives 00 00 05
        /// DC.
        /// </summary>
        public byte[] CreateTimeBytes (long ms)
        {

          int convertedValue = (int)ms;

          byte[] array = BitConverter.GetBytes(convertedValue);

          //reverse the bytes if this is little endian architecture

          if (BitConverter.IsLittleEndian)
          {
            Array.Reverse(array);
          }
          return array;

        }

        /// <summary>
        /// Splits by shifting, so the result is big-endian on any host, e.g. 0x12345678 gives 12 34
        /// 56 78; each byte cast keeps only the low 8 bits.
        /// </summary>
        private byte[] GetBytes(int intValue)
        {
            // The & 0xFF operation is redundant, but prevents accidental sign-extension.
            return new byte[] {
                (byte)(intValue >> 24),
                (byte)(intValue >> 16),
                (byte)(intValue >> 8),
                (byte)(intValue & 0xFF)
            };
        }
    }
}
