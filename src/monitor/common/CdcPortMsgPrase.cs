/*
 * Opens a serial port by name at 115200 baud, 8 data bits, no parity and one stop bit, and moves
 * byte messages over it. Try_OpenCdcPort must have created the port before either read or write is
 * called, as both use it directly. The port, its name and one 64-byte receive buffer persist
 * between calls and are shared by reads and writes.
 */
using System.Linq;
using System.IO.Ports;
using System;

namespace stream.monitor.common
{
    class CdcPortMsgPrase
    {
        SerialPort CDC_Port = null;

        string Current_Port = string.Empty;

        /// <summary>
        /// Reused by every read and returned to the caller; its length also caps the write size.
        /// </summary>
        readonly byte[] msg_rx = new byte[64];

        string port_name_bak = string.Empty;

        public CdcPortMsgPrase()
        {
        }

        public void Try_OpenCdcPort(string port_name)
        {
            // Reopens the existing port only for the same name; a new name closes the old port and
            // builds a fresh one before checking it exists.
            if (port_name_bak == port_name)
            {
                if (CDC_Port != null)
                {
                    if (!CDC_Port.IsOpen)
                    {
                        CDC_Port.Open();
                    }
                }
            }
            else
            {
                Current_Port = port_name;
                if (CDC_Port != null) CDC_Port.Close();
                CDC_Port = new SerialPort()
                {
                    BaudRate = 115200,
                    PortName = Current_Port,
                    DataBits = 8,
                    Parity = Parity.None,
                    StopBits = StopBits.One
                };

                string[] port_names = SerialPort.GetPortNames();
                if (port_names.Contains(Current_Port))
                {
                    CDC_Port.Open();
                }
                else
                {
                    throw (new Exception("Without port name " + Current_Port + "    " + DateTime.Now.ToString()));
                }

            }
            // Reached only when nothing threw, so a name that was missing is rebuilt again on the
            // next call.
            port_name_bak = port_name;
        }

        public byte[] TryRead_Msg()
        {
            // With nothing waiting, the caller sees a zero first byte while the later bytes keep
            // older data.
            msg_rx[0] = 0;
            if (!CDC_Port.IsOpen)
            { throw (new Exception("Usb port link down!  " + DateTime.Now.ToString())); }
            int bytes_to_len = CDC_Port.BytesToRead;
            int read_len = (bytes_to_len > msg_rx.Length) ? msg_rx.Length : bytes_to_len;
            if (read_len > 0) { CDC_Port.Read(msg_rx, 0, read_len); }
            // For example, 100 waiting bytes give a 64-byte read, and then the other 36 are
            // dropped.
            if (bytes_to_len > msg_rx.Length) { CDC_Port.DiscardInBuffer(); }
            return msg_rx;
        }

        public int TryWrite_Msg(byte[] msg_tx)
        {
            if (!CDC_Port.IsOpen)
            { throw (new Exception("Usb port link down!  " + DateTime.Now.ToString())); }
            if (msg_tx.Length > msg_rx.Length)
            { throw (new Exception("too many data write to out buffer!  " + DateTime.Now.ToString())); }
            CDC_Port.Write(msg_tx, 0, msg_tx.Length);
            return 0;
        }


    }

}
