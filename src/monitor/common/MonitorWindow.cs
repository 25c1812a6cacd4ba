using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace stream.monitor.common
{
    /// <summary>
    /// Base of the ARM and DSP monitor windows. Once a second it reads the board's answer to the
    /// previous request, shows the 26 analog values of its package, and asks for the next one.
    /// The window's XAML holds a ListBox "Values" and a TextBlock "Status".
    /// </summary>
    public abstract class MonitorWindow : Window
    {
        public MainWindow GetMainWindow = null;

        private readonly CdcPortMsgPrase cdc_port = new CdcPortMsgPrase();

        private readonly DispatcherTimer poll_timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };

        /// <summary>
        /// The analog package that this window asks for.
        /// </summary>
        protected abstract byte PackageId { get; }

        protected MonitorWindow()
        {
            poll_timer.Tick += Poll;
            Loaded += (sender, e) => poll_timer.Start();
            Closed += (sender, e) => poll_timer.Stop();
        }

        private void Poll(object sender, EventArgs e)
        {
            TextBlock status = (TextBlock)FindName("Status");
            try
            {
                cdc_port.Try_OpenCdcPort(GetMainWindow.FlashUpdateCOM_Combo.Text);
                byte[] msg = cdc_port.TryRead_Msg();
                if (msg[0] == GetMainWindow.ANALOG_MSG && msg[1] == PackageId)
                {
                    ListBox values = (ListBox)FindName("Values");
                    values.Items.Clear();
                    for (int i = 8; i < 60; i += 2)
                    {
                        values.Items.Add(string.Format("{0,2}: {1}", (i - 8) / 2, BitConverter.ToUInt16(msg, i)));
                    }
                    status.Text = "Updated  " + DateTime.Now.ToString();
                }

                byte[] request = new byte[60];
                request[0] = GetMainWindow.ANALOG_MSG;
                request[1] = PackageId;
                cdc_port.TryWrite_Msg(request);
            }
            catch (Exception ex)
            {
                status.Text = ex.Message;
            }
        }
    }
}
