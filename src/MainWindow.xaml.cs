using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using stream.flashupdate;

namespace stream
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    public partial class MainWindow
    {
        #region Define both the command class and command byte

        public readonly byte ANALOG_MSG = 0x01; // The command class is analog message

        public readonly byte MACHINE_ANALOG_MSG_PKG1 = 0x01; // The command class is analog message

        public readonly byte MACHINE_ANALOG_MSG_PKG2 = 0x02; // The command class is analog message

        public readonly byte ARM_FU_APPLICATION = 0x03; // This command class is the ADCS application flash update

        public readonly byte COMMAND_CLASS = 0x05; // This command class is the ADCS command

        public readonly byte REBOOT_ARM_COMMAND = 0x5a; // If ADCS receive the command ,the arm will reboot

        #endregion

        #region definition both flashupdate and elf_file ,Launch a window to display the arm and dsp state

        private FlashUpgrade FlashUpdate = null; // General flashupdate 

        /// <summary>
        /// These fields are static, so at most one monitor of each kind is tracked across
        /// MainWindow instances.
        /// </summary>
        private static ArmMonitorWindow ARM_Monitor_Window = null; // General the arm state window

        private static DspMonitorWindow DSP_Monitor_Window = null; // General the dsp state window

        #endregion

        #region Initial function and Gui window

        public MainWindow()
        {
            try
            {
                InitializeComponent();
                // The list is filled once here. Refreshing it on drop-down is left to
                // FlashUpdate.DropDownOpened.
                FlashUpdateCOM_Combo.ItemsSource = SerialPort.GetPortNames(); // load all com name 
                //if there is only one com the software will display the com file in the com_box
                if (SerialPort.GetPortNames().Length == 1)
                {
                    FlashUpdateCOM_Combo.Text = SerialPort.GetPortNames()[0];
                }
            }
            catch (Exception e) // if there is any xaml parse error display error message
            {
                System.Windows.Forms.MessageBox.Show(e.Message, "xaml parse exception! ", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
            }
        }

        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            // FlashUpdate stays null until the grid has loaded, and every handler in this window
            // dereferences it.
            FlashUpdate = new FlashUpgrade {FlashUpdateWindow = this}; // initial the flash update
        }

        #endregion

        #region Button Function

        private void Button_Click_Import_File(object sender, RoutedEventArgs e)
        {
            // Each import replaces the previous file object, even when the new open fails.
            FlashUpdate.ElfFile = new FileProcess();
            try
            {
                // The path box is updated only when Open returns 0.
                if ((FlashUpdate.ElfFile.Open()) == 0) // open elf file successfully
                {
                    FilePathBox1.Text = FlashUpdate.ElfFile.ElfFilePath; // update the file path to the file path box
                }
            }
            catch (Exception ex) // if there is any exception 
            {
                System.Windows.Forms.MessageBox.Show(ex.Message, "System Message", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
            }
        }

        private void Button_Click_Start_FlashUpdate(object sender, RoutedEventArgs e)
        {
            string tmp = "Start Flash Update Now!    " + DateTime.Now.ToString(); // time code
            StateShow.Items.Insert(0, tmp + "\n"); // update the flash update step
            try
            {
                // The Start and file buttons are disabled only if starting does not throw.
                FlashUpdate.Start_FlashUpdate(FlashUpdateCOM_Combo.Text, FlashUpdateType_Combo.Text); // start flashupdate thread
                StartIAP.IsEnabled = false; // disable startIAP button 
                FilePathButton.IsEnabled = false; // disable filepathbutton 
            }
            catch (Exception ex) // if there is any exception 
            {
                StartIAP.IsEnabled = true; // enable startIAP button 
                FilePathButton.IsEnabled = true; // enable filepathbutton 
                System.Windows.Forms.MessageBox.Show(ex.Message, "System Message", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk); //error message
            }
        }

        private void Button_Click_Stop_Flashupdate(object sender, RoutedEventArgs e)
        {
            FlashUpdate.Stop_Flashupdate(); // disable the flashupdate thread and enable the startIAP button and filepathbutton
        }

        private void ComList1_DropDownOpened(object sender, EventArgs e)
        {
            FlashUpdate.DropDownOpened(); // open drop the com box and update the com ganme
        }

        private void Button_Click_CLear_StateShow(object sender, RoutedEventArgs e)
        {
            FlashUpdate.CLear_StateShow(); // clear the flashupdate step history
        }

        #region MFM Function

        #region MFM Flash Update

        private void Button_Click_BootLoader(object sender, RoutedEventArgs e)
        {
            FlashUpdate.Import_BootLoaderPath(); // update the bootloader path to the textbox
        }

        private void Button_Click_Hybrid_App(object sender, RoutedEventArgs e)
        {
            FlashUpdate.Import_Hybrid_App_Path(); // update the hybrid application path to the textbox
        }

        #endregion

        #region MFM CAT File Monitor

        private void Button_Click_Start_Cat(object sender, RoutedEventArgs e)
        {
            FlashUpdate.Start_Cat_File(); // start the analysis the cat file
        }

        #endregion

        #region MFM message window start

        //when close the software the application will close
        private void Load_Closing(object sender, CancelEventArgs e)
        {
            // Shutdown ends the whole application, so any open monitor windows close with this
            // one.
            Application.Current.Shutdown();
        }

        private void Github_MouseDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void Twitter_MouseDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void Linkin_MouseDown(object sender, MouseButtonEventArgs e)
        {
        }

        #endregion

        #endregion

        #region ADCS Open Monitor Window Function

        private void Button_Click_Start_ARM_Monitor(object sender, RoutedEventArgs e)
        {
            if (ARM_Monitor_Window == null) // Judge the arm monitor if it is open
            {
                ARM_Monitor_Window = new ArmMonitorWindow {GetMainWindow = this}; // Generate arm window and deliver the main window handle to the monitor
                ARM_Monitor_Window.Show();
            }
            else
            {
                // A closed window reports IsLoaded as false, so a fresh one is created. A window
                // that is still open is left alone and not duplicated.
                if (!ARM_Monitor_Window.IsLoaded) // Judge the arm window if it is opened
                {
                    ARM_Monitor_Window = new ArmMonitorWindow {GetMainWindow = this}; // Generate arm window and deliver the main window handle to the monitor
                    ARM_Monitor_Window.Show();
                }
            }
        }

        private void Button_Click_Start__DSP_Monitor(object sender, RoutedEventArgs e)
        {
            if (DSP_Monitor_Window == null) // Judge the dsp monitor  if it is opened
            {
                DSP_Monitor_Window = new DspMonitorWindow {GetMainWindow = this}; // Generate dsp window and deliver the main window handle to the monitor
                DSP_Monitor_Window.Show();
            }
            else
            {
                // As with the ARM monitor, a new window is created only after the previous one has
                // been closed.
                if (!DSP_Monitor_Window.IsLoaded) // Judge the dsp window if it is opened
                {
                    DSP_Monitor_Window = new DspMonitorWindow {GetMainWindow = this}; // Generate dsp window and deliver the main window handle to the monitor
                    DSP_Monitor_Window.Show();
                }
            }
        }

        #endregion

        #endregion

        #region cdc class function

        //Reboot the arm
        private void Button_Click_Reboot_ARM(object sender, RoutedEventArgs e)
        {
            try
            {
                // Every packet is a fixed 60 bytes: class at index 0, command at index 1, and any
                // payload from index 8. Unused bytes stay 0.
                byte[] cmd = new byte[60]; //Specified command per package is 60 bytes 

                // The port is created only when FlashUpdate has none yet. It is reopened here if a
                // previous command closed it.
                if (FlashUpdate.CDC_Port == null)
                {
                    FlashUpdate.Open_Serial_Port(FlashUpdateCOM_Combo.Text);
                }

                if (!FlashUpdate.CDC_Port.IsOpen)
                {
                    FlashUpdate.CDC_Port.Open(); //if the port is not opened open the port 
                }

                cmd[0] = COMMAND_CLASS; //specified telecommand command class is 0x05
                cmd[1] = REBOOT_ARM_COMMAND; //specified command byte is 0x5a       

                FlashUpdate.CDC_Port.Write(cmd, 0, 60); //send the reboot arm command

                TimerCNT.Text = "Done!  " + DateTime.Now.ToString();

                // This sleep runs on the UI thread, so the window freezes for its duration.
                Thread.Sleep(10); // wait 10 ms to send next command

                // Each command closes the port when it finishes, so every handler has to check
                // IsOpen and reopen it.
                FlashUpdate.CDC_Port.Close(); //close the port

            }
            catch (Exception ex)
            {
                TimerCNT.Text = ex.Message;
            }

        }

        //switch on the main example
        private void Button_Click_Machine_On(object sender, RoutedEventArgs e)
        {
            try
            {
                byte[] cmd = new byte[60];  //Specified command per package is 60 bytes

                if (FlashUpdate.CDC_Port == null)
                {
                    FlashUpdate.Open_Serial_Port(FlashUpdateCOM_Combo.Text);
                }

                if (!FlashUpdate.CDC_Port.IsOpen)
                {
                    FlashUpdate.CDC_Port.Open(); //if the port is not opened open the port 
                }

                cmd[0] = COMMAND_CLASS;//specified telecommand command class is 0x05
                cmd[1] = 0xf9;//specified command byte is 0xf9,switch on the main example          

                FlashUpdate.CDC_Port.Write(cmd, 0, 60);//send the switch on the main example command

                TimerCNT.Text = "Done!  " + DateTime.Now.ToString();

                Thread.Sleep(10);// wait 10 ms to send next command

                FlashUpdate.CDC_Port.Close();//close the port

            }
            catch (Exception ex)
            {
                TimerCNT.Text = ex.Message;
            }

        }

        //switch off main example
        private void Button_Click_Machine_Off(object sender, RoutedEventArgs e)
        {
            try
            {
                byte[] cmd = new byte[60];  //Specified command per package is 60 bytes

                if (FlashUpdate.CDC_Port == null)
                {
                    FlashUpdate.Open_Serial_Port(FlashUpdateCOM_Combo.Text);
                }

                if (!FlashUpdate.CDC_Port.IsOpen)
                {
                    FlashUpdate.CDC_Port.Open(); //if the port is not opened open the port 
                }

                cmd[0] = COMMAND_CLASS;//specified telecommand command class is 0x05
                cmd[1] = 0xf8;//specified command byte is 0xf8,switch off the main example    
                FlashUpdate.CDC_Port.Write(cmd, 0, 60);//send the switch off the main example command

                TimerCNT.Text = "Done!  " + DateTime.Now.ToString();

                Thread.Sleep(10);// wait 10 ms to send next command

                FlashUpdate.CDC_Port.Close();//close the port

            }
            catch (Exception ex)
            {
                TimerCNT.Text = ex.Message;
            }

        }

        #region Battery 1

        //switch on the charging circuit in discharging process
        private void Button_Click_Charge_On(object sender, RoutedEventArgs e)
        {
            try
            {
                byte[] cmd = new byte[60];  //Specified command per package is 60 bytes

                if (FlashUpdate.CDC_Port == null)
                {
                    FlashUpdate.Open_Serial_Port(FlashUpdateCOM_Combo.Text);
                }

                if (!FlashUpdate.CDC_Port.IsOpen)
                {
                    FlashUpdate.CDC_Port.Open(); //if the port is not opened open the port 
                }

                cmd[0] = COMMAND_CLASS;//specified telecommand command class is 0x05
                cmd[1] = 0xf7;//specified command byte is 0xf7,switch on the charging circuit in discharging process        
                FlashUpdate.CDC_Port.Write(cmd, 0, 60);//send the command

                TimerCNT.Text = "Done!  " + DateTime.Now.ToString();

                Thread.Sleep(10);// wait 10 ms to send next command

                FlashUpdate.CDC_Port.Close();//close the port

            }
            catch (Exception ex)
            {
                TimerCNT.Text = ex.Message;
            }

        }

        //switch off the charging circuit in discharging process
        private void Button_Click_Charge_Off(object sender, RoutedEventArgs e)
        {
            try
            {
                byte[] cmd = new byte[60];  //Specified command per package is 60 bytes

                if (FlashUpdate.CDC_Port == null)
                {
                    FlashUpdate.Open_Serial_Port(FlashUpdateCOM_Combo.Text);
                }

                if (!FlashUpdate.CDC_Port.IsOpen)
                {
                    FlashUpdate.CDC_Port.Open();//if the port is not opened open the port 
                }

                cmd[0] = COMMAND_CLASS;//specified telecommand command class is 0x05
                cmd[1] = 0xf6;//specified command byte is 0xf6,switch off the charging circuit in discharging process
                FlashUpdate.CDC_Port.Write(cmd, 0, 60);//send the command

                TimerCNT.Text = "Done!  " + DateTime.Now.ToString();

                Thread.Sleep(10);// wait 10 ms to send next command

                FlashUpdate.CDC_Port.Close();//close the port

            }
            catch (Exception ex)
            {
                TimerCNT.Text = ex.Message;
            }

        }

        //switch on the charging circuit in charging process
        private void Button_Click_Discharge_On(object sender, RoutedEventArgs e)
        {
            try
            {
                byte[] cmd = new byte[60];  //Specified command per package is 60 bytes

                if (FlashUpdate.CDC_Port == null)
                {
                    FlashUpdate.Open_Serial_Port(FlashUpdateCOM_Combo.Text);
                }

                if (!FlashUpdate.CDC_Port.IsOpen)
                {
                    FlashUpdate.CDC_Port.Open();//if the port is not opened open the port 
                }

                cmd[0] = COMMAND_CLASS;//specified telecommand command class is 0x05
                cmd[1] = 0xf5;//specified command byte is 0xf5, switch on the charging circuit in charging process       
                FlashUpdate.CDC_Port.Write(cmd, 0, 60);//send the command

                TimerCNT.Text = "Done!  " + DateTime.Now.ToString();

                Thread.Sleep(10); // wait 10 ms to send next command

                FlashUpdate.CDC_Port.Close();//close the port

            }
            catch (Exception ex)
            {
                TimerCNT.Text = ex.Message;
            }

        }

        //switch off the charging circuit in chargin process
        private void Button_Click_Discharge_Off(object sender, RoutedEventArgs e)
        {
            try
            {
                byte[] cmd = new byte[60];  //Specified command per package is 60 bytes

                if (FlashUpdate.CDC_Port == null)
                {
                    FlashUpdate.Open_Serial_Port(FlashUpdateCOM_Combo.Text);
                }

                if (!FlashUpdate.CDC_Port.IsOpen)
                {
                    FlashUpdate.CDC_Port.Open(); //if the port is not opened open the port 
                }

                cmd[0] = COMMAND_CLASS;//specified telecommand command class is 0x05
                cmd[1] = 0xf4;//specified command byte is 0xf4,switch off the charging circuit in chargin process       
                FlashUpdate.CDC_Port.Write(cmd, 0, 60);//send the command

                TimerCNT.Text = "Done!  " + DateTime.Now.ToString();

                Thread.Sleep(10); // wait 10 ms to send next command

                FlashUpdate.CDC_Port.Close();//close the port

            }
            catch (Exception ex)
            {
                TimerCNT.Text = ex.Message;
            }

        }

        #endregion

        #endregion

        #region 磷酸铁锂电池  CAP大小设置

        /// <summary>
        /// This maps a capacity combo index to its value. The cases mirror the item order in the
        /// EPSCAP and GRIDCAP lists and must be kept in step with them. Index -1 (no selection) or
        /// any unknown index falls back to 50, the same as the lists' default index 4. Every value
        /// is at most 200, so the byte cast used by callers never wraps.
        /// </summary>
        public int IndexToInt(int index)
        {
            int retValue;
            switch (index)
            {
                case 0:
                    retValue = 30;
                    break;
                case 1:
                    retValue = 36;
                    break;
                case 2:
                    retValue = 40;
                    break;
                case 3:
                    retValue = 46;
                    break;
                case 4:
                    retValue = 50;
                    break;
                case 5:
                    retValue = 60;
                    break;
                case 6:
                    retValue = 76;
                    break;
                case 7:
                    retValue = 80;
                    break;
                case 8:
                    retValue = 100;
                    break;
                case 9:
                    retValue = 114;
                    break;
                case 10:
                    retValue = 120;
                    break;
                case 11:
                    retValue = 150;
                    break;
                case 12:
                    retValue = 200;
                    break;
                default:
                    retValue = 50;
                    break;

            }
            return retValue;
        }

        #endregion

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
        }

        #region Battery voltage calibration

        private void BATVoltage_Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The formula reduces to BATVoltage × CoefLable × 1000 ÷ VoltageView, because the
                // two factors of 10 cancel. For example, 50 × 1.0 × 1000 ÷ 50 gives 1000. The cast
                // to short truncates any fraction, and throws an OverflowException for a result
                // that does not fit, as when VoltageView shows 0. Empty or non-numeric text throws
                // a FormatException. Either is shown in TimerCNT and nothing is sent.
                double dBatVolttemp = (Convert.ToDouble(BATVoltage.Text)) * 10 * Convert.ToDouble(CoefLable.Text) * 1000 / (Convert.ToDouble(VoltageView.Text) * 10);
                short BatVolttemp = checked((short)dBatVolttemp);

                byte[] cmd = new byte[60];

                if (FlashUpdate.CDC_Port == null)
                {
                    FlashUpdate.Open_Serial_Port(FlashUpdateCOM_Combo.Text);
                }

                if (!FlashUpdate.CDC_Port.IsOpen)
                {
                    FlashUpdate.CDC_Port.Open();
                }

                cmd[0] = COMMAND_CLASS;//specified telecommand command class is 0x05
                cmd[1] = 0xfc;//specified command byte is 0xfc

                // This command is sent low byte first, at index 8, then high byte at index 9. For
                // 1000 (0x03E8), cmd[8] is 0xE8 and cmd[9] is 0x03. The setpoint commands below
                // put the high byte at index 8 instead.
                cmd[8] = Convert.ToByte((BatVolttemp) & 0x00FF);
                // Masking with 0xFF00 before the shift keeps the result in 0..255, so
                // Convert.ToByte cannot overflow even when BatVolttemp is negative.
                cmd[9] = Convert.ToByte((BatVolttemp & 0xFF00) >> 8);

                FlashUpdate.CDC_Port.Write(cmd, 0, 60);

                Thread.Sleep(10);

                TimerCNT.Text = "Done!  " + DateTime.Now.ToString();

                Thread.Sleep(10);

                FlashUpdate.CDC_Port.Close();

            }
            catch (Exception ex)
            {
                TimerCNT.Text = ex.Message;
            }
        }
        #endregion

        #region Battery parameter commands

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            int Read_ADC_BAT_VOL = 0;
            int Read_ADC_BAT_CURRENT = 0;
            try
            {
                byte[] read = new byte[60];
                byte[] cmd = new byte[60];
                if (FlashUpdate.CDC_Port == null)
                {
                    FlashUpdate.Open_Serial_Port(FlashUpdateCOM_Combo.Text);
                }

                if (!FlashUpdate.CDC_Port.IsOpen)
                {
                    FlashUpdate.CDC_Port.Open();
                }

                cmd[0] = COMMAND_CLASS;//specified telecommand command class is 0x05
                cmd[1] = 0xfd;//specified command byte is 0xfd

                FlashUpdate.CDC_Port.Write(cmd, 0, 60);
                // The 50 ms pause gives the device time to answer before reading. Read returns
                // whatever bytes have arrived, which may be fewer than 60; unread bytes stay at 0.
                Thread.Sleep(50);

                FlashUpdate.CDC_Port.Read(read, 0, 60);


                // The reply is used only when its class and command byte echo the request.
                // Otherwise both values stay 0, and 0 is what gets displayed.
                if (read[0] == COMMAND_CLASS && read[1] == 0xfd)
                {
                    // The reply is little-endian. read[8]=0x10 and read[9]=0x27 give 0x2710 =
                    // 10000, which is shown as 10 in CoefLable after the 0.001 scale.
                    Read_ADC_BAT_VOL = (read[9] << 8) + read[8];
                    // Current uses the same little-endian layout at indexes 10 and 11 and is shown
                    // at a 0.1 scale, so 250 raw is shown as 25.
                    Read_ADC_BAT_CURRENT = (read[11] << 8) + read[10];
                }

                CoefLable.Text = (Read_ADC_BAT_VOL * 0.001).ToString();
                VoltageView.Text = (Read_ADC_BAT_CURRENT * 0.1).ToString();

                Thread.Sleep(10);
                TimerCNT.Text = "Done!  " + DateTime.Now.ToString();
                Thread.Sleep(10);
                FlashUpdate.CDC_Port.Close();
            }
            catch (Exception ex)
            {
                TimerCNT.Text = ex.Message;
            }

        }

        private void Button_Click_EPS(object sender, RoutedEventArgs e)
        {
            try
            {
                byte[] cmd = new byte[60];

                if (FlashUpdate.CDC_Port == null)
                {
                    FlashUpdate.Open_Serial_Port(FlashUpdateCOM_Combo.Text);
                }

                if (!FlashUpdate.CDC_Port.IsOpen)
                {
                    FlashUpdate.CDC_Port.Open();
                }

                cmd[0] = COMMAND_CLASS;//specified telecommand command class is 0x05
                cmd[1] = 0xfb;//specified command byte is 0xfb

                // IndexToInt turns the selected index into the capacity value sent in one byte.
                cmd[8] = (byte)IndexToInt(EPSCAP.SelectedIndex);

                FlashUpdate.CDC_Port.Write(cmd, 0, 60);

                Thread.Sleep(10);
                TimerCNT.Text = "Done!  " + DateTime.Now.ToString();
                Thread.Sleep(10);
                FlashUpdate.CDC_Port.Close();
            }
            catch (Exception ex)
            {
                TimerCNT.Text = ex.Message;
            }

        }

        private void Button_Click_Grid(object sender, RoutedEventArgs e)
        {
            try
            {
                byte[] cmd = new byte[60];

                if (FlashUpdate.CDC_Port == null)
                {
                    FlashUpdate.Open_Serial_Port(FlashUpdateCOM_Combo.Text);
                }

                if (!FlashUpdate.CDC_Port.IsOpen)
                {
                    FlashUpdate.CDC_Port.Open();
                }

                cmd[0] = COMMAND_CLASS;//specified telecommand command class is 0x05
                cmd[1] = 0xfa;//specified command byte is 0xfa

                cmd[8] = (byte)IndexToInt(GRIDCAP.SelectedIndex);

                FlashUpdate.CDC_Port.Write(cmd, 0, 60);

                Thread.Sleep(10);
                TimerCNT.Text = "Done!  " + DateTime.Now.ToString();
                Thread.Sleep(10);
                FlashUpdate.CDC_Port.Close();
            }
            catch (Exception ex)
            {
                TimerCNT.Text = ex.Message;
            }

        }

        private void Button_Click_DischarPower(object sender, RoutedEventArgs e)
        {
            try
            {
                byte[] cmd = new byte[60];

                if (FlashUpdate.CDC_Port == null)
                {
                    FlashUpdate.Open_Serial_Port(FlashUpdateCOM_Combo.Text);
                }

                if (!FlashUpdate.CDC_Port.IsOpen)
                {
                    FlashUpdate.CDC_Port.Open();
                }

                cmd[0] = COMMAND_CLASS;//specified telecommand command class is 0x05
                cmd[1] = 0xfe;//specified command byte is 0xfe

                // The power must be a whole number from 0 to 255. Other text throws in
                // Convert.ToByte, and the message goes to TimerCNT.
                cmd[8] = Convert.ToByte(DischagePower.Text);

                FlashUpdate.CDC_Port.Write(cmd, 0, 60);

                Thread.Sleep(10);
                TimerCNT.Text = "Done!  " + DateTime.Now.ToString();
                Thread.Sleep(10);
                FlashUpdate.CDC_Port.Close();
            }
            catch (Exception ex)
            {
                TimerCNT.Text = ex.Message;
                if (FlashUpdate.CDC_Port != null) FlashUpdate.CDC_Port.Close();
            }
        }

        private void TestData_Btn(object sender, RoutedEventArgs e)
        {
            try
            {
                byte[] cmd = new byte[60];

                if (FlashUpdate.CDC_Port == null)
                {
                    FlashUpdate.Open_Serial_Port(FlashUpdateCOM_Combo.Text);
                }

                if (!FlashUpdate.CDC_Port.IsOpen)
                {
                    FlashUpdate.CDC_Port.Open();
                }

                short shortTemp = Convert.ToInt16(TestData.Text);

                cmd[0] = COMMAND_CLASS;//specified telecommand command class is 0x05
                cmd[1] = 0xE0;
                // This value is sent high byte first, unlike the calibration command. A negative
                // value makes Convert.ToByte throw, so nothing is sent.
                cmd[8] = Convert.ToByte(shortTemp >> 8);
                cmd[9] = Convert.ToByte(shortTemp & 0xFF);

                FlashUpdate.CDC_Port.Write(cmd, 0, 60);

                Thread.Sleep(10);
                TimerCNT.Text = "Done!  " + DateTime.Now.ToString();
                Thread.Sleep(10);
                FlashUpdate.CDC_Port.Close();
            }
            catch (Exception ex)
            {
                TimerCNT.Text = ex.Message;
                if (FlashUpdate.CDC_Port != null) FlashUpdate.CDC_Port.Close();
            }
        }

        // 电池类型设定，并设定最大充放电电压
        private void BatteryType_bt_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                byte[] cmd = new byte[60];

                if (FlashUpdate.CDC_Port == null)
                {
                    FlashUpdate.Open_Serial_Port(FlashUpdateCOM_Combo.Text);
                }

                if (!FlashUpdate.CDC_Port.IsOpen)
                {
                    FlashUpdate.CDC_Port.Open();
                }

                cmd[0] = COMMAND_CLASS;//specified telecommand command class is 0x05
                cmd[1] = 0xE1;
                // The index of the battery-type list is sent as is, so reordering the combo items
                // changes the code the device receives.
                cmd[8] = Convert.ToByte(BatteryType_cb.SelectedIndex); //准备发送值的byte数组的第8位
                FlashUpdate.CDC_Port.Write(cmd, 0, 60);

                Thread.Sleep(10);
                TimerCNT.Text = "Done!  " + DateTime.Now.ToString();
                Thread.Sleep(10);
                FlashUpdate.CDC_Port.Close();

                // Indexes 3 and above disable the voltage-limit buttons. This runs only after the
                // write succeeds, because an exception skips straight to the catch.
                if (BatteryType_cb.SelectedIndex >= 3) //3 磷酸铁锂电池
                {
                    ChargeVol_btn.IsEnabled = false;
                    DischargeVol_btn.IsEnabled = false;
                }
                else
                {
                    ChargeVol_btn.IsEnabled = true;
                    DischargeVol_btn.IsEnabled = true;
                }
            }
            catch (Exception ex)
            {
                TimerCNT.Text = ex.Message;
            }
        }

        // 读取DRM
        private void DRM_READ_Click(object sender, RoutedEventArgs e)
        {
            int Read_DRM=0;
            try
            {
                byte[] read = new byte[60];
                byte[] cmd = new byte[60];
                if (FlashUpdate.CDC_Port == null)
                {
                    FlashUpdate.Open_Serial_Port(FlashUpdateCOM_Combo.Text);
                }

                if (!FlashUpdate.CDC_Port.IsOpen)
                {
                    FlashUpdate.CDC_Port.Open();
                }

                cmd[0] = COMMAND_CLASS;//specified telecommand command class is 0x05
                cmd[1] = 0xe2;//specified command byte is 0xe2

                FlashUpdate.CDC_Port.Write(cmd, 0, 60);
                Thread.Sleep(50);

                FlashUpdate.CDC_Port.Read(read, 0, 60);

                // If the class or command byte does not match, DRM_txt shows 0.
                if (read[0] == COMMAND_CLASS && read[1] == 0xe2)
                {
                    // The reply carries four bytes, little-endian, at indexes 8 to 11. If read[11]
                    // is 0x80 or more, the shift moves into the sign bit and the displayed int is
                    // negative.
                    Read_DRM = (read[11]<<24) +(read[10] << 16) + (read[9] << 8) + read[8];
                }

                DRM_txt.Text = Read_DRM.ToString();
                Thread.Sleep(10);
                TimerCNT.Text = "Done!  " + DateTime.Now.ToString();
                Thread.Sleep(10);
                FlashUpdate.CDC_Port.Close();

            }
            catch (Exception ex)
            {
                TimerCNT.Text = ex.Message;
            }
        }

        // 设定 DRM
        private void DRM_WRITE_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                byte[] cmd = new byte[60];

                if (FlashUpdate.CDC_Port == null)
                {
                    FlashUpdate.Open_Serial_Port(FlashUpdateCOM_Combo.Text);
                }

                if (!FlashUpdate.CDC_Port.IsOpen)
                {
                    FlashUpdate.CDC_Port.Open();
                }

                cmd[0] = COMMAND_CLASS;//specified telecommand command class is 0x05
                cmd[1] = 0xe3;
                // The DRM combo index is sent directly: 0 is Disable and 1 is Enable.
                cmd[8] = Convert.ToByte(DRM_cb.SelectedIndex); //准备发送值的byte数组的第8位
                FlashUpdate.CDC_Port.Write(cmd, 0, 60);

                Thread.Sleep(10);
                TimerCNT.Text = "Done!  " + DateTime.Now.ToString();
                Thread.Sleep(10);
                FlashUpdate.CDC_Port.Close();

            }
            catch (Exception ex)
            {
                TimerCNT.Text = ex.Message;
            }
        }

        // 设置最大充电电压
        private void ChargeVolLtd_btn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                byte[] cmd = new byte[60];

                if (FlashUpdate.CDC_Port == null)
                {
                    FlashUpdate.Open_Serial_Port(FlashUpdateCOM_Combo.Text);
                }

                if (!FlashUpdate.CDC_Port.IsOpen)
                {
                    FlashUpdate.CDC_Port.Open();
                }

                // The volts are scaled by 10 and truncated. For example, 50.5 V becomes 505
                // (0x01F9), which is sent high byte first: cmd[8]=0x01 and cmd[9]=0xF9.
                short shortTemp1 = (short)(Convert.ToDouble(ChargeVolLtd_txt.Text) * 10);

                cmd[0] = COMMAND_CLASS;//specified telecommand command class is 0x05
                cmd[1] = 0xe4;
                // When the value is negative, shifting right keeps the sign, so Convert.ToByte
                // throws OverflowException. The catch then shows the message and nothing is sent.
                cmd[8] = Convert.ToByte(shortTemp1 >> 8);
                cmd[9] = Convert.ToByte(shortTemp1 & 0xFF);

                FlashUpdate.CDC_Port.Write(cmd, 0, 60);

                Thread.Sleep(10);
                TimerCNT.Text = "Done!  " + DateTime.Now.ToString();
                Thread.Sleep(10);
                FlashUpdate.CDC_Port.Close();
            }
            catch (Exception ex)
            {
                TimerCNT.Text = ex.Message;
                if (FlashUpdate.CDC_Port != null) FlashUpdate.CDC_Port.Close();
            }
        }

        // 设置最大充电电流值
        private void ChargeCur_btn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                byte[] cmd = new byte[60];

                if (FlashUpdate.CDC_Port == null)
                {
                    FlashUpdate.Open_Serial_Port(FlashUpdateCOM_Combo.Text);
                }

                if (!FlashUpdate.CDC_Port.IsOpen)
                {
                    FlashUpdate.CDC_Port.Open();
                }

                // This value is sent unscaled and high byte first. Text outside the Int16 range,
                // or not a number, throws before anything is written.
                short shortTemp = Convert.ToInt16(ChargeCur_txt.Text);

                cmd[0] = COMMAND_CLASS;//specified telecommand command class is 0x05
                cmd[1] = 0xe5;
                cmd[8] = Convert.ToByte(shortTemp >> 8);
                cmd[9] = Convert.ToByte(shortTemp & 0xFF);

                FlashUpdate.CDC_Port.Write(cmd, 0, 60);

                Thread.Sleep(10);
                TimerCNT.Text = "Done!  " + DateTime.Now.ToString();
                Thread.Sleep(10);
                FlashUpdate.CDC_Port.Close();
            }
            catch (Exception ex)
            {
                TimerCNT.Text = ex.Message;
                if (FlashUpdate.CDC_Port != null) FlashUpdate.CDC_Port.Close();
            }
        }

        // 设置工况模式
        private void WorkMode_btn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                byte[] cmd = new byte[60];

                if (FlashUpdate.CDC_Port == null)
                {
                    FlashUpdate.Open_Serial_Port(FlashUpdateCOM_Combo.Text);
                }

                if (!FlashUpdate.CDC_Port.IsOpen)
                {
                    FlashUpdate.CDC_Port.Open();
                }

                cmd[0] = COMMAND_CLASS;//specified telecommand command class is 0x05
                cmd[1] = 0xe6;
                // The work mode index is sent directly, in the range 0 to 2.
                cmd[8] = Convert.ToByte(WorkMode_cb.SelectedIndex);
                FlashUpdate.CDC_Port.Write(cmd, 0, 60);

                Thread.Sleep(10);
                TimerCNT.Text = "Done!  " + DateTime.Now.ToString();
                Thread.Sleep(10);
                FlashUpdate.CDC_Port.Close();
            }
            catch (Exception ex)
            {
                TimerCNT.Text = ex.Message;
            }
        }

        // 设置放电电压限值
        private void DischargeVolLtd_btn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                byte[] cmd = new byte[60];

                if (FlashUpdate.CDC_Port == null)
                {
                    FlashUpdate.Open_Serial_Port(FlashUpdateCOM_Combo.Text);
                }

                if (!FlashUpdate.CDC_Port.IsOpen)
                {
                    FlashUpdate.CDC_Port.Open();
                }

                // This uses the same tenths-of-a-volt, big-endian encoding as the charge voltage
                // limit. 42.0 V is sent as 420 (0x01A4): cmd[8]=0x01, cmd[9]=0xA4.
                short shortTemp1 = (short)(Convert.ToDouble(DischargeVolLtd_txt.Text) * 10);

                cmd[0] = COMMAND_CLASS;//specified telecommand command class is 0x05
                cmd[1] = 0xe7;
                cmd[8] = Convert.ToByte(shortTemp1 >> 8);
                cmd[9] = Convert.ToByte(shortTemp1 & 0xFF);

                FlashUpdate.CDC_Port.Write(cmd, 0, 60);

                Thread.Sleep(10);
                TimerCNT.Text = "Done!  " + DateTime.Now.ToString();
                Thread.Sleep(10);
                FlashUpdate.CDC_Port.Close();
            }
            catch (Exception ex)
            {
                TimerCNT.Text = ex.Message;
                if (FlashUpdate.CDC_Port != null) FlashUpdate.CDC_Port.Close();
            }
        }

        // 设置放电深度
        private void Button_Click_DOD(object sender, RoutedEventArgs e)
        {

            try
            {
                byte[] cmd = new byte[60];

                if (FlashUpdate.CDC_Port == null)
                {
                    FlashUpdate.Open_Serial_Port(FlashUpdateCOM_Combo.Text);
                }

                if (!FlashUpdate.CDC_Port.IsOpen)
                {
                    FlashUpdate.CDC_Port.Open();
                }

                cmd[0] = COMMAND_CLASS;//specified telecommand command class is 0x05
                cmd[1] = 0xe8;
                // The depth of discharge must be a whole number from 0 to 255. Otherwise
                // Convert.ToByte throws and no packet is written.
                cmd[8] = Convert.ToByte(DOD.Text);

                FlashUpdate.CDC_Port.Write(cmd, 0, 60);

                Thread.Sleep(10);
                TimerCNT.Text = "Done!  " + DateTime.Now.ToString();
                Thread.Sleep(10);
                FlashUpdate.CDC_Port.Close();
            }
            catch (Exception ex)
            {
                TimerCNT.Text = ex.Message;
                if (FlashUpdate.CDC_Port != null) FlashUpdate.CDC_Port.Close();
            }

        }

        // 放电防反灌设置
        private void AntiReverse_btn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                byte[] cmd = new byte[60];

                if (FlashUpdate.CDC_Port == null)
                {
                    FlashUpdate.Open_Serial_Port(FlashUpdateCOM_Combo.Text);
                }

                if (!FlashUpdate.CDC_Port.IsOpen)
                {
                    FlashUpdate.CDC_Port.Open();
                }

                cmd[0] = COMMAND_CLASS;//specified telecommand command class is 0x05
                cmd[1] = 0xe9;
                // The anti-reverse combo index is sent directly: 0 is Off and 1 is On.
                cmd[8] = Convert.ToByte(AntiReverse_cb.SelectedIndex);
                FlashUpdate.CDC_Port.Write(cmd, 0, 60);

                Thread.Sleep(10);
                TimerCNT.Text = "Done!  " + DateTime.Now.ToString();
                Thread.Sleep(10);
                FlashUpdate.CDC_Port.Close();
            }
            catch (Exception ex)
            {
                TimerCNT.Text = ex.Message;
            }
        }

        #endregion

    }
}
