/*
 * Drives a firmware download over a serial port as a timer-paced state machine. Start_FlashUpdate
 * parses the chosen image through ElfFile, opens the port and starts a System.Timers.Timer whose
 * OnTimedEvent callback calls Flash_update_function once per tick, or repeatedly while is_loop is
 * set during the data phase. Each send state packs a 60-byte frame into msg_tx with Msg_Packed and
 * writes it, and the following wait state polls msg_rx through Com_Port_Try_Read until the device
 * answers with the expected class and id bytes. The state, the image offset and the counters live
 * in fields shared by the timer thread and by UI methods that are marshalled through
 * Dispatcher.Invoke to the owner window's list, progress bar and buttons. Failures surface as
 * exceptions that OnTimedEvent shows in the window; some of them first rewind the offset and set
 * the state back to START_FLASH_UPDATE. Separate helpers pick two image files and join their
 * binary conversions into one output file.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using System.IO.Ports;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Media.Animation;

namespace stream.flashupdate
{
    /// <summary>
    /// Being a Window, it has its own Dispatcher, and every UI update made from timer threads is
    /// sent through it to the thread that created this object.
    /// </summary>
    class FlashUpgrade : Window, IDisposable
    {
        
        #region CURRENT FLASH UPDATE STATUS
        /// <summary>
        /// State codes held in FlashUpdateStatus. Flash_update_function has cases for
        /// START_FLASH_UPDATE through DONE but none for IDLE, so a tick in IDLE only refreshes the
        /// progress bar.
        /// </summary>
        const byte IDLE = 0;//空状态
        const byte START_FLASH_UPDATE = 1;
        const byte WAIT_FOR_ARM_RESPONSE = 2;
        const byte SEND_FLASH_UPDATE_COMMAND = 3;
        const byte RECEIVED_RESPONSE_FROM_ARM = 4;
        const byte SEND_FLASHUPDATE_DATA = 5;
        const byte WAIT_DATA_WRITE_COMPLETE_FROM_ARM = 6;
        const byte FLASHUPDATE_COMPLETE = 7;
        const byte WAIT_RESPONSE_FLASHUPDATE_COMPLETE_STATE = 8;
        const byte SEND_FLASH_IMAGE_VERIFY = 9;
        const byte WAIT_FLASH_VERIFY_RESULT = 10;
        const byte SEND_RESTART_COMMAND = 11;
        const byte WAIT_ARM_RESTART_STATUS = 12;
        const byte DONE = 13;
        #endregion

        #region FU MSG CLASS
        /// <summary>
        /// The device sends this id in msg_rx[1] when it is ready. Seen in WAIT_FOR_ARM_RESPONSE it
        /// moves on to the update command; seen while waiting for a data reply it restarts the
        /// handshake from the first frame.
        /// </summary>
        const byte WaitForARMResponse = 33;
        #endregion

        #region COMMAND MSG CLASS --- MAIN TO MCU
        /// <summary>
        /// Ids written to msg_tx[1]. Each command is answered by the next even id in the response
        /// region: 1 by 2, 3 by 4, 5 by 6, 7 by 8 or 9, and 11 by 12.
        /// </summary>
        const byte SendFlashUpdateCommand = 1;
        const byte SendFlashUpdateData = 3;
        const byte SendFlashUpdateComplete = 5;
        const byte SendFlashImageVerify = 7;
        const byte SendRestartCommand = 11;
        #endregion

       #region RESPONSE MSG CLASS --- MCU TO MAIN
        /// <summary>
        /// Values compared with msg_rx[1] in the wait states. ReceivedFlashImageVerifyError sends
        /// the upload back to its first frame wherever it is polled.
        /// </summary>
        const byte ReceivedARM_FU_CommandEraseAll_OK = 2;
        const byte ReceivedARM_DataWriteComplete = 4;
        const byte ReceivedFlashupdateCompleteState = 6;
        const byte ReceivedFlashImageVerifyNoProblem = 8;
        const byte ReceivedFlashImageVerifyError = 9;
        const byte ReceivedRestartNOW = 12;
        #endregion

        #region IAP TARGET
        /// <summary>
        /// Values of ElfFile.IAP_Target. They are sent as the id of the first frame and as the
        /// 32-bit value in the update command, and they select the Log_Message table. Their order
        /// matters: Msg_Packed treats every value above STM32F103_ALL_FLASH_FU as one of the
        /// TMS320F280049 targets.
        /// </summary>
        const byte STM32F103_APPLiCATION_FU = 18;
        const byte STM32F103_ALL_FLASH_FU = 19;
        const byte TMS320F280049_APPLiCATION_FU = 20;
        const byte TMS320F280049_ALL_FLASH_FU = 21;
        #endregion

        #region Error NUM
        /// <summary>
        /// Error ids the device may place in msg_rx[1]. Each is a key in all four log tables, and
        /// Com_Port_Try_Read formats them into log_string_error.
        /// </summary>
        const byte Received_MsgID_Mismatch = 249;
        const byte FlashVerifyError = 250;          // flash verify error
        const byte FlashUnlockError = 251;          // flash unlock error
        const byte CRC_Error = 252;                 // crc error
        const byte FlashEraseError = 253;           // flash erase error
        const byte FLashProgramError = 254;         // flash program error
        #endregion

        /// <summary>
        /// Current protocol state. The timer callback reads and writes it, and Stop_Flashupdate
        /// resets it.
        /// </summary>
        private byte FlashUpdateStatus = IDLE;
        
        // 升级文件的基地址
        private byte[] TargetFileByteBase = null;
        /// <summary>
        /// Target memory address of the first image byte. It is added to the offset to form each
        /// data frame's address.
        /// </summary>
        private uint BinFileMemoryAddressOffset = 0x00;
        /// <summary>
        /// Number of image bytes to send. The data phase ends once TargetFileByteOffsetNow is no
        /// longer below this count.
        /// </summary>
        private uint TargetFileByteCount = 0x0000;
        /// <summary>
        /// Index into TargetFileByteBase of the next frame's first byte. It starts at
        /// ElfFile.BinBaseSendFromOffset and is rewound there on every restart.
        /// </summary>
        private uint TargetFileByteOffsetNow = 0x0000;

        /// <summary>
        /// Running total of data-wait timeouts, reported by Make_button_valid. No code in this
        /// class resets it.
        /// </summary>
        private uint SendDataTimerOutCount = 0x00;
        /// <summary>
        /// Counts consecutive data-wait polls with no usable reply. A data reply clears it, and
        /// going past 10000 counts as one timeout.
        /// </summary>
        private uint SendDataTimerOutCNT = 0x00;
        /// <summary>
        /// Set to enable only when the device confirms a data frame, and cleared after each data
        /// frame is written. While it is enabled, Msg_Packed moves the offset on by 48 after
        /// building the frame, so a resend triggered by a timeout does not advance the offset.
        /// </summary>
        private uint SendDataFlag = 0x00;
        /// <summary>
        /// Timeouts since the last data reply. Flash_update_timer_out_process compares it against
        /// the restart threshold.
        /// </summary>
        private uint FramTimerOutCNT = 0x00;
        /// <summary>
        /// Count of verify-error replies, reported in the summary.
        /// </summary>
        private uint FlashImageVerifyErrorCnt = 0x00;
        /// <summary>
        /// Last formatted device error report. It is appended to the message thrown when a verify
        /// error arrives in Com_Port_Try_Read.
        /// </summary>
        private string log_string_error = null;
        private const byte SendDataFlagEnable = 0x01;
        private const byte SendDataFlagDisable = 0x00;
        // rx&tx buffer
        private readonly byte[] msg_rx = new byte[60];
        /// <summary>
        /// Every frame is written as all 60 bytes. Bytes a message does not set keep whatever an
        /// earlier frame left there.
        /// </summary>
        private readonly byte[] msg_tx = new byte[60];
        /// <summary>
        /// Carries an exception message from the timer thread to Display_port_info on the UI
        /// thread.
        /// </summary>
        public string ex_msg;


        // flash update timer
        private System.Timers.Timer FlashUpdateTimer = null;
        private uint timer_cnt = 0;
        /// <summary>
        /// While true, one timer callback keeps stepping the state machine without waiting for
        /// ticks. It is set when the erase is confirmed and the timer is disabled, and cleared on a
        /// restart or in DONE.
        /// </summary>
        private bool is_loop = false;
        /// <summary>
        /// Held by the timer callback that is stepping the state machine.
        /// </summary>
        private readonly object step_lock = new object();
        /// <summary>
        /// Assigned from Owner in the constructor. Every UI update and the protocol class bytes
        /// (COMMAND_CLASS, ARM_FU_APPLICATION) go through this field, so it has to refer to the
        /// window before an update starts.
        /// </summary>
        public MainWindow FlashUpdateWindow = null;
        /// <summary>
        /// The receive buffer viewed as 15 little-endian words. Word 0 holds the class, the id and
        /// two more bytes, so the log templates take words 1 to 14.
        /// </summary>
        private UInt32[] msg_rx_u32 = new UInt32[15];
        /// <summary>
        /// Port name kept so that the wait state can check whether the device has reappeared in the
        /// system port list.
        /// </summary>
        private string CurrentCOM = string.Empty;

        /// <summary>
        /// Image source for the upload. Start_FlashUpdate throws if it is null.
        /// </summary>
        public FileProcess ElfFile = null;
        public SerialPort CDC_Port = null;
        
        /// <summary>
        /// Per-target template tables keyed by message id. Add_log_message fills them, and
        /// Log_Message maps each target code to its table.
        /// </summary>
        private Dictionary<byte, string> Log_Message_c2000_boot = new Dictionary<byte, string>();
        private Dictionary<byte, string> Log_Message_c2000_app = new Dictionary<byte, string>();
        private Dictionary<byte, string> Log_Message_arm_boot = new Dictionary<byte, string>();
        private Dictionary<byte, string> Log_Message_arm_app = new Dictionary<byte, string>();
        private Dictionary<byte, Dictionary<byte, string>> Log_Message = new Dictionary<byte, Dictionary<byte, string>>();

        /// <summary>
        /// One-second polls made in WAIT_FOR_ARM_RESPONSE. Past 60 polls the update stops with a
        /// timeout.
        /// </summary>
        private uint connect_cnt = 0;
        /// <summary>
        /// Holds the tick count when data sending starts, then the elapsed ticks once the last
        /// frame is confirmed. Make_button_valid divides the image size by it to report the rate.
        /// </summary>
        private double fu_100m_us = 1;
        private uint progress_value = 0;
        /// <summary>
        /// Paths chosen by the two import dialogs and consumed by Start_Cat_File.
        /// </summary>
        private string HybridBootLoaderFilePath = string.Empty;
        private string HybridAppFilePath = string.Empty;
        #region 构造函数
        /// <summary>
        /// Fills the log tables before any poll can read them, then takes the owner window.
        /// </summary>
        public FlashUpgrade()    //构造函数
        {
            Add_log_message();

            FlashUpdateWindow = (MainWindow)this.Owner;
        }
        

        /// <summary>
        /// 字节数组转换为UInt32数组
        /// </summary>
        /// <param name="src"></param>
        /// <param name="dest"></param>
        /// <param name="byte_size"></param>
        private void Convert_byte_to_u32(byte[] src, uint[] dest, uint byte_size)
        {
            // Packs each group of four bytes into one word, least significant byte first. For
            // example, bytes 0x78 0x56 0x34 0x12 become 0x12345678. The loop reads src[i + 3] and
            // writes dest[i / 4], so byte_size must fit both arrays; 60 bytes fill the 15 words
            // exactly.
            for (int i = 0; i < byte_size; i = i + 4)
            {
                dest[i / 4] = src[i];
                dest[i / 4] |= ((uint)src[i + 1] << 8);
                dest[i / 4] |= ((uint)src[i + 2] << 16);
                dest[i / 4] |= ((uint)src[i + 3] << 24);
            }
        }
        
        /// <summary>
        /// Each table maps the id from msg_rx[1] to a composite format with 14 placeholders filled
        /// from msg_rx_u32[1..14]. Looking up an id with no entry throws KeyNotFoundException.
        /// Dictionary.Add throws on a duplicate key, so this can run only once per instance.
        /// </summary>
        private void Add_log_message()
        {
            // The keys are the four IAP target values. The two STM32F103 targets share the msg_x
            // layout and the two TMS320F280049 targets the msg_y layout.
            Log_Message.Add(STM32F103_APPLiCATION_FU, Log_Message_arm_app);
            Log_Message.Add(STM32F103_ALL_FLASH_FU, Log_Message_arm_boot);
            Log_Message.Add(TMS320F280049_APPLiCATION_FU, Log_Message_c2000_app);
            Log_Message.Add(TMS320F280049_ALL_FLASH_FU, Log_Message_c2000_boot);

            // Status layout for the TMS320F280049 targets. Each error template below puts a
            // one-line heading in front of it.
            string msg_y = "flash update status: {0}" + "\r\n" 
                            + "flash update base addr: 0x{1:x8}" + "\r\n"
                            + "next program address: 0x{2:x8}" + "\r\n"
                            + "received program addr: 0x{3:x8}" + "\r\n"
                            + "current program addr: 0x{4:x8}" + "\r\n"
                            + "post response program addr: 0x{5:x8}" + "\r\n"
                            + "err id: 0x{6:x8}" + "\r\n"
                            + "err code: 0x{7:x8}" + "\r\n"
                            + "msg resend cnt: {8}" + "\r\n"
                            + "crc err cnt: {9}" + "\r\n"
                            + "verify image err cnt: {10}" + "\r\n"
                            + "received crc err cnt: {11}" + "\r\n"
                            + "response retry cnt: {12}" + "\r\n"
                            + "spi over run cnt: {13}"
                            ;

            string msg_y_err = "ERROR: Flash Verify Error!!!" + "\r\n" + msg_y;
            string msg_y_err1 = "ERROR: Flash Unlock Error!!!" + "\r\n" + msg_y;
            string msg_y_err2 = "ERROR: Send Image CRC Error!!!" + "\r\n" + msg_y;
            string msg_y_err3 = "ERROR: Flash Erase Error!!!" + "\r\n" + msg_y;
            string msg_y_err4 = "ERROR: Flash Program Error!!!" + "\r\n" + msg_y;
            string msg_y_err5 = "ERROR: Received msg mismatch!!!" + "\r\n" + msg_y;

            // Both TMS320F280049 tables get identical entries. The IDLE key (0) lets
            // Log_current_status format a report after Clear_RX_Msg has zeroed the id.
            Log_Message_c2000_app.Add(Received_MsgID_Mismatch, msg_y_err5);
            Log_Message_c2000_app.Add(FlashVerifyError, msg_y_err);
            Log_Message_c2000_app.Add(FlashUnlockError, msg_y_err1);
            Log_Message_c2000_app.Add(CRC_Error, msg_y_err2);
            Log_Message_c2000_app.Add(FlashEraseError, msg_y_err3);
            Log_Message_c2000_app.Add(FLashProgramError, msg_y_err4);
            Log_Message_c2000_app.Add(IDLE, msg_y);
            
            Log_Message_c2000_boot.Add(Received_MsgID_Mismatch, msg_y_err5);
            Log_Message_c2000_boot.Add(FlashVerifyError, msg_y_err);
            Log_Message_c2000_boot.Add(FlashUnlockError, msg_y_err1);
            Log_Message_c2000_boot.Add(CRC_Error, msg_y_err2);
            Log_Message_c2000_boot.Add(FlashEraseError, msg_y_err3);
            Log_Message_c2000_boot.Add(FLashProgramError, msg_y_err4);
            Log_Message_c2000_boot.Add(IDLE, msg_y);

            // Status layout for the STM32F103 targets, with the same shape of 14 words.
            string msg_x = "current iap target: {0}" + "\r\n"
                            + "fu status: {1}" + "\r\n"
                            + "fu addr base: 0x{2:x8}" + "\r\n"
                            + "fu current address: 0x{3:x8}" + "\r\n"
                            + "fu next address: 0x{4:x8}" + "\r\n"
                            + "is received usb msg: {5}" + "\r\n"
                            + "host resend num: {6}" + "\r\n"
                            + "image verify err num: {7}" + "\r\n"
                            + "current received program addr from mcu: {8}" + "\r\n"
                            + "err id: 0x{9:x8}" + "\r\n"
                            + "err code: 0x{10:x8}" + "\r\n"
                            + "reserved: {11}" + "\r\n"
                            + "reserved: {12}" + "\r\n"
                            + "reserved: {13}";

            string msg_x_err = "ERROR: Flash Verify Error!!!" + "\r\n" + msg_x;
            string msg_x_err1 = "ERROR: Flash Unlock Error!!!" + "\r\n" + msg_x;
            string msg_x_err2 = "ERROR: Send Image CRC Error!!!" + "\r\n" + msg_x;
            string msg_x_err3 = "ERROR: Flash Erase Error!!!" + "\r\n" + msg_x;
            string msg_x_err4 = "ERROR: Flash Program Error!!!" + "\r\n" + msg_x;
            string msg_x_err5 = "ERROR: Received msg mismatch!!!" + "\r\n" + msg_x;

            // Both STM32F103 tables get the same six error entries plus the plain status under
            // IDLE.
            Log_Message_arm_app.Add(Received_MsgID_Mismatch, msg_x_err5);
            Log_Message_arm_app.Add(FlashVerifyError, msg_x_err);
            Log_Message_arm_app.Add(FlashUnlockError, msg_x_err1);
            Log_Message_arm_app.Add(CRC_Error, msg_x_err2);
            Log_Message_arm_app.Add(FlashEraseError, msg_x_err3);
            Log_Message_arm_app.Add(FLashProgramError, msg_x_err4);
            Log_Message_arm_app.Add(IDLE, msg_x);
            
            Log_Message_arm_boot.Add(Received_MsgID_Mismatch, msg_x_err5);
            Log_Message_arm_boot.Add(FlashVerifyError, msg_x_err);
            Log_Message_arm_boot.Add(FlashUnlockError, msg_x_err1);
            Log_Message_arm_boot.Add(CRC_Error, msg_x_err2);
            Log_Message_arm_boot.Add(FlashEraseError, msg_x_err3);
            Log_Message_arm_boot.Add(FLashProgramError, msg_x_err4);
            Log_Message_arm_boot.Add(IDLE, msg_x);
        }
        #endregion

        #region open serial port
        /// <summary>
        /// 打开烧录端口
        /// </summary>
        /// <param name="port_name"></param>
        public void Open_Serial_Port(string port_name)
        {
            // 115200 baud, 8 data bits, no parity, one stop bit. The object is created even when
            // the name check below fails, closing and replacing any earlier CDC_Port.
            if (CDC_Port != null) CDC_Port.Close();
            CDC_Port = new SerialPort()
            {
                BaudRate = 115200,
                PortName = port_name,
                DataBits = 8,
                Parity = Parity.None,
                StopBits = StopBits.One,
            };

            // A name missing from the current port list throws here and leaves the new port
            // unopened. Open itself can still throw, for example when another process holds the
            // port.
            if (SerialPort.GetPortNames().Contains(port_name) == true)
            {
                CDC_Port.Open();
            }
            else
            {
                throw new Exception("Without port name " + port_name);
            }

        }
        #endregion

        #region packed host command msg
        /// <summary>
        /// 包装pc发送的基本消息
        /// </summary>
        /// <param name="msg_class"></param>
        /// <param name="msg_id"></param>
        private void Msg_Packed(byte msg_class, byte msg_id)
        {

            // tx_num starts as this frame's byte index in the image, and src_addr becomes the
            // target address written into the frame.
            uint tx_num = TargetFileByteOffsetNow;
            uint src_addr = 0;
            // For the ti-c2000 file type the offset is halved before the base is added: byte
            // offset 96 with base 0x8000 gives 0x8030. Other types add the byte offset unchanged.
            if (ElfFile.ElfFileType == "ti-c2000")
            {
                src_addr = (tx_num / 2 + BinFileMemoryAddressOffset);
            }
            else
            {
                src_addr = (tx_num + BinFileMemoryAddressOffset);
            }

            // Only bytes 0 and 1 are set for every message. For ids other than
            // SendFlashUpdateData, the rest of msg_tx keeps the values from earlier frames.
            msg_tx[0] = msg_class;
            msg_tx[1] = msg_id;

            switch (msg_id)
            {
                case SendFlashUpdateData:
                    // length
                    if (ElfFile.IAP_Target > STM32F103_ALL_FLASH_FU)
                    {
                        // The length byte is 24 for targets above STM32F103_ALL_FLASH_FU and 48
                        // otherwise. The payload copied below is up to 48 bytes in both cases.
                        msg_tx[2] = 24 ; // 数据长度
                    }
                    else
                    {
                        msg_tx[2] = 24 * 2 ; // 数据长度
                    }
                    // reserved
                    msg_tx[3] = 0x00;

                    // Address
                    msg_tx[4] = (byte)(src_addr & 0xff);
                    msg_tx[5] = (byte)((src_addr >> 8) & 0xff);
                    msg_tx[6] = (byte)((src_addr >> 16) & 0xff);
                    msg_tx[7] = (byte)((src_addr >> 24) & 0xff);

                    // The payload occupies bytes 8 to 55 and data_end is the exclusive end index.
                    // With 100 bytes in the file and offset 96, 100 - 96 + 1 = 5 is not above 48,
                    // so data_end = 12 and four bytes go into bytes 8 to 11. With 48 or more bytes
                    // left, data_end is 56.
                    uint data_end = ((TargetFileByteCount - TargetFileByteOffsetNow + 1) > (24 * 2)) ? (56) : (TargetFileByteCount - TargetFileByteOffsetNow + 8);

                    // The copy also stops at the end of TargetFileByteBase, so a count larger than
                    // the array does not read past it.
                    for (uint i = 8; i < data_end; i++)
                    {
                        if (tx_num > (TargetFileByteBase.Length - 1))
                        {
                            break;
                        }
                        msg_tx[i] = TargetFileByteBase[tx_num];
                        tx_num++;
                    }

                    // The offset moves only after the frame is built, so this frame carries the
                    // bytes that began at the old offset.
                    if (SendDataFlag == SendDataFlagEnable)
                    {
                        TargetFileByteOffsetNow += (24 * 2 );
                    }

                    break;
            }
        }
        #endregion
        #region  start flashupdate abd generate messages from elf file
        /// <summary>
        /// FlashUpdateCarrier(IAPTarget)选择的目标同时供应对应的bin和Keil原工程文件
        /// </summary>
        public void Start_FlashUpdate(string current_com, string flash_update_type)
        {
            // Stored first so that the reconnect checks in the wait state use this port name.
            CurrentCOM = current_com;

            if (ElfFile == null)
            {
                throw new Exception("Please select target file!");
            }

            // Parse must run first, because the four fields below are read from ElfFile after it.
            ElfFile.Parse(flash_update_type);

            TargetFileByteBase = ElfFile.BinBase;
            TargetFileByteCount = ElfFile.BinCount;
            BinFileMemoryAddressOffset = ElfFile.MemoryOffsetOfBin;
            TargetFileByteOffsetNow = ElfFile.BinBaseSendFromOffset;

            // Opening fails by throwing before any timer is created. The first tick writes to the
            // port, so it must already be open.
            Open_Serial_Port(CurrentCOM);
            
            FlashUpdateStatus = START_FLASH_UPDATE;
            FlashUpdateTimer = new System.Timers.Timer();
            FlashUpdateTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.OnTimedEvent);
            // The first tick comes after 1 ms. The states later switch the interval to 1000 ms for
            // connection polls and back to 1 ms.
            FlashUpdateTimer.Interval = 1; // 1ms
            FlashUpdateTimer.Enabled = true;

        }
        #endregion

        /// <summary>
        /// Zeroes only the class and id bytes, which every state compares. The payload bytes keep
        /// their old values until a later read overwrites them.
        /// </summary>
        private void Clear_RX_Msg()
        {
            for (uint i = 0; i < 2; i++)
            {
                msg_rx[i] = 0;
            }
        }
        /// <summary>
        /// 串口接收
        /// </summary>
        private void Com_Port_Try_Read()
        {
            // A closed port stops both stepping and the timer, restores the buttons on the UI
            // thread and throws, which ends the current callback.
            if (CDC_Port.IsOpen == false)
            {
                is_loop = false;
                FlashUpdateTimer.Enabled = false;
                this.Dispatcher.Invoke(DispatcherPriority.Normal, new TimerDispatcherDelegate(this.Make_button_valid));
                throw new Exception("USB HOST: Failed to connnected!  " + DateTime.Now.ToString());
            }
            // Takes at most 60 bytes that are already waiting and does not block. Read can return
            // fewer bytes than asked, and no frame boundary is checked. If nothing arrived, msg_rx
            // keeps its earlier contents, so the caller compares the same bytes again.
            int bytes_to_read = CDC_Port.BytesToRead;
            int read_count = ( bytes_to_read > 60 ) ? 60: bytes_to_read;
            if (read_count > 0)
            {
                CDC_Port.Read(msg_rx, 0, read_count);
            }

            // Only frames with the application class are examined here. An error report is kept in
            // log_string_error and its id is cleared, so the caller's expected-id comparison does
            // not match it.
            if (msg_rx[0] == FlashUpdateWindow.ARM_FU_APPLICATION)
            {
                if ((msg_rx[1] == FlashVerifyError) | (msg_rx[1] == FlashUnlockError) | (msg_rx[1] == CRC_Error) | (msg_rx[1] == FlashEraseError) | (msg_rx[1] == FLashProgramError) | (msg_rx[1] == Received_MsgID_Mismatch))
                {
                    Convert_byte_to_u32(msg_rx, msg_rx_u32, 60);
                    // The template is chosen by target code and error id, and words 1 to 14 fill
                    // its placeholders.
                    log_string_error = string.Format(Log_Message[ElfFile.IAP_Target][msg_rx[1]], msg_rx_u32[1], msg_rx_u32[2], msg_rx_u32[3], msg_rx_u32[4], msg_rx_u32[5], msg_rx_u32[6], msg_rx_u32[7], msg_rx_u32[8], msg_rx_u32[9], msg_rx_u32[10], msg_rx_u32[11], msg_rx_u32[12], msg_rx_u32[13], msg_rx_u32[14]);
                    Clear_RX_Msg();
                }
                else if (msg_rx[1] == ReceivedFlashImageVerifyError)
                {
                    // A verify error seen in any poll rewinds the offset, turns the timer back on
                    // in tick mode and throws, which ends the current loop.
                    Clear_RX_Msg();
                    FlashImageVerifyErrorCnt++;
                    TargetFileByteOffsetNow = ElfFile.BinBaseSendFromOffset;
                    FlashUpdateStatus = START_FLASH_UPDATE;
                    is_loop = false;
                    FlashUpdateTimer.Enabled = true;
                    throw new Exception("Error: Fatal Error, Resend Image Now!   \r\n\r\n\r\n" + log_string_error + "        " + DateTime.Now.ToString());
                }
            }
        }
        #region 升级定时器
        /// <summary>
        /// Timer handler. It keeps stepping while is_loop is true, so in the data phase a single
        /// callback sends and polls back to back. Any exception ends the callback, and its message
        /// goes to the window list through a synchronous Dispatcher.Invoke at Send priority. The
        /// state is usually set before the throw, so later steps carry on from there.
        /// </summary>
        private void OnTimedEvent(Object sender, EventArgs e)
        {
            // A tick that arrives while an earlier callback is still stepping is skipped, so only
            // one thread at a time runs the state machine.
            if (!Monitor.TryEnter(step_lock))
            {
                return;
            }
            try
            {
                do
                {
                    timer_cnt++;
                    Flash_update_function();

                } while (is_loop == true);
            }
            catch (Exception ex)
            {
                ex_msg = ex.Message;
                this.Dispatcher.Invoke(DispatcherPriority.Send, new TimerDispatcherDelegate(this.Display_port_info));
            }
            finally
            {
                Monitor.Exit(step_lock);
            }
        }

        private void Display_port_info()
        {
            // Inserting at index 0 keeps the newest message at the top of the list.
            FlashUpdateWindow.StateShow.Items.Insert(0, ex_msg);
        }
        #endregion
        /// <summary>
        /// One protocol step per call. A send state builds and writes a frame and moves to its wait
        /// state, while a wait state polls once and then either advances or logs and stays. Unless
        /// a state throws, the progress bar is refreshed afterwards even when nothing changed.
        /// </summary>
        private void Flash_update_function()
        {
            switch (FlashUpdateStatus)
            {
                case START_FLASH_UPDATE:  // 开始升级
                    // to arm/keil app wait package 
                    Msg_Packed(FlashUpdateWindow.COMMAND_CLASS, ElfFile.IAP_Target);
                    CDC_Port.Write(msg_tx, 0, 60);
                    FlashUpdateStatus = WAIT_FOR_ARM_RESPONSE;
                    // Connection polling then runs once a second.
                    FlashUpdateTimer.Interval = 1000; // 1s
                    connect_cnt = 0;
                    // For the STM32F103 application target the port is closed right after the
                    // request and reopened in the wait state once its name is listed again.
                    if (ElfFile.IAP_Target == STM32F103_APPLiCATION_FU)
                    {
                        CDC_Port.Close();
                    }
                    LogHelper.Write("START_FLASH_UPDATE");
                    break;
                case WAIT_FOR_ARM_RESPONSE:
                    // The 61st poll, about a minute at 1 s, stops the timer, restores the buttons
                    // and throws.
                    connect_cnt++;
                    if (connect_cnt > 60)
                    {
                        connect_cnt = 60;
                        FlashUpdateTimer.Enabled = false;
                        this.Dispatcher.Invoke(DispatcherPriority.Normal, new TimerDispatcherDelegate(this.Make_button_valid));
                        throw new Exception("Timeout! Please check your usb cable.  " + DateTime.Now.ToString());
                    }
                    if (ElfFile.IAP_Target == STM32F103_APPLiCATION_FU)
                    {
                        // While the name is absent the step ends without reading, but the poll
                        // still counts toward the timeout.
                        if (SerialPort.GetPortNames().Contains(CurrentCOM) == true)
                        {
                            if (CDC_Port.IsOpen != true)
                                CDC_Port.Open();
                        }
                        else
                        {
                            LogHelper.Write("into WAIT_FOR_ARM_RESPONSE and CDC_Port open fail!    ");
                            break;
                        }
                    }
                    Com_Port_Try_Read();
                    if (msg_rx[0] == FlashUpdateWindow.ARM_FU_APPLICATION & msg_rx[1] == WaitForARMResponse)
                    {
                        // The ready message switches back to 1 ms ticks so that the update command
                        // goes out on the next tick.
                        FlashUpdateTimer.Interval = 1; // 1ms
                        Clear_RX_Msg();
                        FlashUpdateStatus = SEND_FLASH_UPDATE_COMMAND;
                    }
                    else
                    {
                        LogHelper.Write("into WAIT_FOR_ARM_RESPONSE and get error msg[0] or msg[1]!");
                    }
                    break;

                case SEND_FLASH_UPDATE_COMMAND:
                    // The state is set before the write, so if the write throws, the next tick
                    // waits for an answer instead of resending.
                    FlashUpdateStatus = RECEIVED_RESPONSE_FROM_ARM;
                    Msg_Packed(FlashUpdateWindow.ARM_FU_APPLICATION, SendFlashUpdateCommand);
                    // Msg_Packed leaves bytes 4 to 7 alone for this id, so they carry the target
                    // code as a little-endian 32-bit value. For target 20 they are 20, 0, 0, 0.
                    msg_tx[4] = (byte)(ElfFile.IAP_Target & 0xff);
                    msg_tx[5] = (byte)((ElfFile.IAP_Target >> 8) & 0xff);
                    msg_tx[6] = (byte)((ElfFile.IAP_Target >> 16) & 0xff);
                    msg_tx[7] = (byte)((ElfFile.IAP_Target >> 24) & 0xff);
                    CDC_Port.Write(msg_tx, 0, 60);
                    LogHelper.Write("into SEND_FLASH_UPDATE_COMMAND !");
                    break;

                case RECEIVED_RESPONSE_FROM_ARM:// 擦除命令发完后时回复命令
                    Com_Port_Try_Read();

                    if (msg_rx[0] == FlashUpdateWindow.ARM_FU_APPLICATION & msg_rx[1] == ReceivedARM_FU_CommandEraseAll_OK)
                    {
                        Clear_RX_Msg();
                        FlashUpdateStatus = SEND_FLASHUPDATE_DATA;
                        // Once the erase is confirmed, the timer stops and is_loop makes the
                        // running callback send data and poll continuously. fu_100m_us records the
                        // start in ticks.
                        FlashUpdateTimer.Enabled = false;
                        is_loop = true;
                        fu_100m_us = System.DateTime.Now.Ticks;
                    }
                    else
                    {
                        LogHelper.Write("into RECEIVED_RESPONSE_FROM_ARM and get error msg[0] or msg[1]");
                    }

                    break;

                case SEND_FLASHUPDATE_DATA:// 发送升级数据
                    Msg_Packed(FlashUpdateWindow.ARM_FU_APPLICATION, SendFlashUpdateData);
                    CDC_Port.Write(msg_tx, 0, 60);
                    FlashUpdateStatus = WAIT_DATA_WRITE_COMPLETE_FROM_ARM;
                    // Cleared after every send, so resends caused by timeouts do not advance the
                    // offset.
                    SendDataFlag = SendDataFlagDisable;
                    break;

                case WAIT_DATA_WRITE_COMPLETE_FROM_ARM:// 等待回复升级数据写入成功
                    Com_Port_Try_Read();

                    if (msg_rx[0] == FlashUpdateWindow.ARM_FU_APPLICATION && msg_rx[1] == ReceivedARM_DataWriteComplete)
                    {
                        SendDataTimerOutCNT = 0;
                        FramTimerOutCNT = 0;
                        Clear_RX_Msg();

                        // More bytes left means another frame, with the offset allowed to advance.
                        // With a count of 100 and the offset already at 144, the complete command
                        // comes next and the elapsed ticks are stored.
                        if (TargetFileByteCount > TargetFileByteOffsetNow)
                        {
                            SendDataFlag = SendDataFlagEnable;
                            FlashUpdateStatus = SEND_FLASHUPDATE_DATA;
                        }
                        else
                        {
                            FlashUpdateStatus = FLASHUPDATE_COMPLETE;
                            fu_100m_us = System.DateTime.Now.Ticks - fu_100m_us;
                        }
                    }
                    else if (msg_rx[0] == FlashUpdateWindow.ARM_FU_APPLICATION && msg_rx[1] == WaitForARMResponse)
                    {
                        // A ready message during the data phase means the device started over.
                        // Stepping stops and the timer-driven handshake restarts from the first
                        // frame.
                        SendDataTimerOutCNT = 0;
                        FramTimerOutCNT = 0;
                        Clear_RX_Msg();
                        is_loop = false;
                        FlashUpdateTimer.Enabled = true;
                        TargetFileByteOffsetNow = ElfFile.BinBaseSendFromOffset;
                        FlashUpdateStatus = START_FLASH_UPDATE;
                    }
                    else// 时间过长发数据
                    {
                        // Any other reply counts as one more empty poll toward the timeout.
                        Flash_update_timer_out_process();
                    }

                    break;

                case FLASHUPDATE_COMPLETE:// 发送升级完成命令
                    // The complete, verify and restart frames set only the class and id bytes.
                    Msg_Packed(FlashUpdateWindow.ARM_FU_APPLICATION, SendFlashUpdateComplete);
                    CDC_Port.Write(msg_tx, 0, 60);
                    FlashUpdateStatus = WAIT_RESPONSE_FLASHUPDATE_COMPLETE_STATE;
                    break;

                case WAIT_RESPONSE_FLASHUPDATE_COMPLETE_STATE:// 等待回复升级完成状态
                    Com_Port_Try_Read();

                    if (msg_rx[0] == FlashUpdateWindow.ARM_FU_APPLICATION && msg_rx[1] == ReceivedFlashupdateCompleteState)
                    {
                        Clear_RX_Msg();
                        FlashUpdateStatus = SEND_FLASH_IMAGE_VERIFY;
                    }
                    else
                    {
                        LogHelper.Write("into WAIT_RESPONSE_FLASHUPDATE_COMPLETE_STATE and get error msg[0] or msg[1]");
                    }

                    break;

                case SEND_FLASH_IMAGE_VERIFY:// 发送校验已烧录内容与原加密升级文件CRC内容是否一致
                    Msg_Packed(FlashUpdateWindow.ARM_FU_APPLICATION, SendFlashImageVerify);
                    CDC_Port.Write(msg_tx, 0, 60);
                    FlashUpdateStatus = WAIT_FLASH_VERIFY_RESULT;
                    break;

                case WAIT_FLASH_VERIFY_RESULT:// 等待回复校验结果
                    Com_Port_Try_Read();
                    // Frames with another class, or with an id other than the two verify replies,
                    // leave the state unchanged, so the next step polls again.
                    if (msg_rx[0] == FlashUpdateWindow.ARM_FU_APPLICATION)
                    {
                        if (msg_rx[1] == ReceivedFlashImageVerifyNoProblem)
                        {
                            Clear_RX_Msg();
                            FlashUpdateStatus = SEND_RESTART_COMMAND;
                        }
                        else if (msg_rx[1] == ReceivedFlashImageVerifyError)
                        {
                            Clear_RX_Msg();
                            FlashImageVerifyErrorCnt++;
                            TargetFileByteOffsetNow = ElfFile.BinBaseSendFromOffset;
                            FlashUpdateStatus = START_FLASH_UPDATE;
                            // The state is already back at START_FLASH_UPDATE when this throw ends
                            // the current callback.
                            throw new Exception("Error: Flash Image Verify Error, Resend Image Now!  ");
                        }
                        else
                        {
                            LogHelper.Write("into WAIT_FLASH_VERIFY_RESULT and msg[1] unknown value");
                        }
                    }
                    break;

                case SEND_RESTART_COMMAND:// 发送重启命令
                    Msg_Packed(FlashUpdateWindow.ARM_FU_APPLICATION, SendRestartCommand);
                    CDC_Port.Write(msg_tx, 0, 60);
                    FlashUpdateStatus = WAIT_ARM_RESTART_STATUS;
                    break;

                case WAIT_ARM_RESTART_STATUS:// 等待回复ARM进行重启
                    Com_Port_Try_Read();

                    if (msg_rx[0] == FlashUpdateWindow.ARM_FU_APPLICATION & msg_rx[1] == ReceivedRestartNOW)
                    {
                        Clear_RX_Msg();
                        FlashUpdateStatus = DONE;
                    }
                    else
                    {
                        LogHelper.Write("into WAIT_ARM_RESTART_STATUS and no restart signal received");
                    }
                    break;
                case DONE:// 计时器结束
                    // Stops stepping and the timer. Make_button_valid writes the summary, restores
                    // the buttons and closes the port.
                    is_loop = false;
                    FlashUpdateTimer.Enabled = false;
                    this.Dispatcher.Invoke(DispatcherPriority.Normal, new TimerDispatcherDelegate(this.Make_button_valid));
                    LogHelper.Write("into DONE");
                    break;
            }
            // Runs synchronously on the UI thread after each step that did not throw.
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new TimerDispatcherDelegate(this.Update_Progress));
        }
        #region 发送数据超时标致
        /// <summary>
        /// Formats the current receive buffer with the template for the target and msg_rx[1], so an
        /// id with no entry throws KeyNotFoundException. It writes to StateShow, and its only
        /// caller is Make_button_valid.
        /// </summary>
        private void Log_current_status()
        {
            Convert_byte_to_u32(msg_rx, msg_rx_u32, 60);
            string log_string = string.Format(Log_Message[ElfFile.IAP_Target][msg_rx[1]], msg_rx_u32[1], msg_rx_u32[2], msg_rx_u32[3], msg_rx_u32[4], msg_rx_u32[5], msg_rx_u32[6], msg_rx_u32[7], msg_rx_u32[8], msg_rx_u32[9], msg_rx_u32[10], msg_rx_u32[11], msg_rx_u32[12], msg_rx_u32[13], msg_rx_u32[14]);
            FlashUpdateWindow.StateShow.Items.Insert(0, log_string);
        }

        private void Flash_update_timer_out_process()
        {
            // Each empty poll in the data wait adds one. Passing 10000 counts as a timeout, adds
            // to the session total and sends the data frame again.
            SendDataTimerOutCNT++;
            if (SendDataTimerOutCNT > 10000)
            {
                SendDataTimerOutCNT = 0;
                SendDataTimerOutCount++;
                FlashUpdateStatus = SEND_FLASHUPDATE_DATA;              
                // This is a post-increment, so the compare sees 0 to 11. The 12th overflow is the
                // first one above 10, after 11 resends for the same wait; the offset is then
                // rewound, the loop stops and the timer restarts the image from the start frame.
                if ((FramTimerOutCNT++) > 10)
                {
                    FramTimerOutCNT = 0;
                    is_loop = false;
                    FlashUpdateTimer.Enabled = true;
                    TargetFileByteOffsetNow = ElfFile.BinBaseSendFromOffset;
                    FlashUpdateStatus = START_FLASH_UPDATE;
                    throw new Exception("Error: Flash_update_timer_out, Resend Image Now!  ");
                }
            }
        }
        #endregion
        #region 升级完成反映状态
        /// <summary>
        /// Writes a summary with the timeout and verify-error counts, the transfer rate and the
        /// last class and id. It then re-enables the start and file buttons and closes the port. It
        /// touches controls, so timer paths reach it through Dispatcher.Invoke.
        /// </summary>
        private void Make_button_valid()
        {
            Log_current_status();
            string s = "There were " + SendDataTimerOutCount.ToString() + " transfer errors in this upgrade!  " + DateTime.Now.ToString();
            string s1 = "There were " + FlashImageVerifyErrorCnt.ToString() + " image verify fault in this upgrade!  " + DateTime.Now.ToString();
            double file_size = ElfFile.BinCount;
            // 20,000,000 ticks / 10,000,000 = 2 seconds, and a 96,000-byte file then
            // reports 48,000 bytes/s. The rate only means something after a complete transfer;
            // before that fu_100m_us holds a start tick count or its initial 1.
            double seconds = fu_100m_us / TimeSpan.TicksPerSecond;
            double bps = file_size / seconds;
            string string_m = "msg_class: " +  string.Format("{0:D2}", msg_rx[0]) + " msg_id: " + string.Format("{0:D2}", msg_rx[1]);
            string s3 = s + "\n" + s1 + "\nfile transfer: " + string.Format("{0:F}", bps) + "bytes/s"
                            + "\nconnect_cnt: " + connect_cnt.ToString() + " " + string_m;

            FlashUpdateWindow.StateShow.Items.Insert(0, s3);
            FlashUpdateWindow.StartIAP.IsEnabled = true;
            FlashUpdateWindow.FilePathButton.IsEnabled = true;
            connect_cnt = 0;
            CDC_Port.Close();
        }
        #endregion
        #region 工作状态
        /// <summary>
        /// Percentage of TargetFileByteCount reached by the offset: 4800 of 96000 bytes gives 5.
        /// The last advance can pass the count by up to one frame, so the value can exceed 100. A
        /// zero count throws DivideByZeroException.
        /// </summary>
        private void Update_Progress()
        {
            progress_value = (TargetFileByteOffsetNow * 100 / TargetFileByteCount);
            FlashUpdateWindow.ProgressBar.Value = progress_value;
        }
        #endregion
        #region 手动结束升级
        /// <summary>
        /// Stops stepping and, if a timer exists, disables it and writes the summary. The state is
        /// left at START_FLASH_UPDATE, so re-enabling the timer would begin the handshake again.
        /// </summary>
        public void Stop_Flashupdate()
        {
            is_loop = false;
            if (FlashUpdateTimer != null)
            {
                FlashUpdateTimer.Enabled = false;
                Make_button_valid();
            }
            FlashUpdateStatus = START_FLASH_UPDATE;
            FlashUpdateWindow.TimerCNT.Text = SendDataTimerOutCNT.ToString();

        }
        #endregion
        #region 选择IAP串口
        /// <summary>
        /// Parameterless delegate used to pass UI methods to Dispatcher.Invoke.
        /// </summary>
        private delegate void TimerDispatcherDelegate();//申明一个委托类型
        public void DropDownOpened()
        {
            // Lists the port names present at the moment the drop-down opens.
            FlashUpdateWindow.FlashUpdateCOM_Combo.ItemsSource = SerialPort.GetPortNames();
        }
        #endregion
        #region 清空
        public void CLear_StateShow()
        {
            FlashUpdateWindow.StateShow.Items.Clear();
        }
        #endregion
        #region 导入BootLoader文件路径
        /// <summary>
        /// A cancelled dialog leaves the earlier path and text unchanged.
        /// </summary>
        public void Import_BootLoaderPath()
        {
            System.Windows.Forms.OpenFileDialog fileDialog = new System.Windows.Forms.OpenFileDialog()
            {
                Filter = "elf files(*.axf)|*.axf",//设置文件类型
            };//创建可打开文件窗口

            try
            {
                if (fileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    HybridBootLoaderFilePath = fileDialog.FileName;
                    FlashUpdateWindow.FilePathBootLoader.Text = HybridBootLoaderFilePath;
                }
                else
                {
                    return;
                }

            }
            catch (Exception e)
            {
                System.Windows.Forms.MessageBox.Show(e.Message, "System Message", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);

            }

        }
        #endregion
        #region 导入App文件路径
        /// <summary>
        /// Works like Import_BootLoaderPath but stores the application path.
        /// </summary>
        public void Import_Hybrid_App_Path()
        {
            System.Windows.Forms.OpenFileDialog fileDialog = new System.Windows.Forms.OpenFileDialog()
            {
                Filter = "elf files(*.axf)|*.axf",//设置文件类型
            };//创建可打开文件窗口

            try
            {
                if (fileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    HybridAppFilePath = fileDialog.FileName;
                    FlashUpdateWindow.FilePathHybridApplication.Text = HybridAppFilePath;
                }
                else
                {
                    return;
                }

            }
            catch (Exception e)
            {
                System.Windows.Forms.MessageBox.Show(e.Message, "System Message", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
            }
        }
        #endregion
        #region 启动文件合并
        /// <summary>
        /// Converts both selected files to raw binaries by running an external tool through
        /// PowerShell. It places the boot binary at offset 0 and the application binary at
        /// base_address_b, then writes the joined image next to the application file with the
        /// suffix _cat_to.bin. Errors appear in a message box.
        /// </summary>
        public void Start_Cat_File()
        {
            string Keil_Fromelf_Path = "C:\\Keil_v5\\ARM\\ARMCC\\bin\\fromelf.exe";

            // base_address_b is both the application's offset in the output and the size limit for
            // the boot binary, while base_address_a only limits the application. A 0x4000-byte
            // boot and a 0x10000-byte app give 0xd000 + 0x10000 = 0x1d000 bytes, with bytes 0x4000
            // to 0xcfff left zero.
            uint base_address_b = 0xd000;
            uint base_address_a = 0x33000;
            uint file_length_b = 0x00;
            uint file_length_a = 0x00;

            uint total_size = 0x00;
            System.Management.Automation.PowerShell powerShell = null;
            System.IO.FileStream infile_b = null, infile_a = null, outfile = null;
            try
            {
                powerShell = System.Management.Automation.PowerShell.Create();

                powerShell.AddCommand(Keil_Fromelf_Path).AddArgument("--bin").AddArgument("--output").AddArgument(".\\bin\\hybrid_app.bin").AddArgument(HybridAppFilePath);
                // AddStatement separates the two conversions so that both run in one Invoke. The
                // relative bin paths resolve against the process's current directory.
                powerShell.AddStatement();
                powerShell.AddCommand(Keil_Fromelf_Path).AddArgument("--bin").AddArgument("--output").AddArgument(".\\bin\\hybrid_boot.bin").AddArgument(HybridBootLoaderFilePath);
                powerShell.Invoke();

                // Errors written by the commands do not make Invoke throw, so they are gathered
                // from the error stream and rethrown as one exception.
                int counts = powerShell.Streams.Error.Count;
                string exp_str = string.Empty;
                if (counts > 0)
                {
                    for (int j = 0; j < counts; j++)
                    {
                        exp_str += powerShell.Streams.Error[j].Exception.ToString();
                    }
                    throw new Exception(exp_str);
                }

                // 读取转换好的bin文件
                infile_b = new System.IO.FileStream(".\\bin\\hybrid_boot.bin", System.IO.FileMode.Open);
                System.IO.BinaryReader br_b = new System.IO.BinaryReader(infile_b);
                file_length_b = (uint)infile_b.Length;
                if (file_length_b > base_address_b)
                {
                    throw new Exception("BootLoader File too large!");
                }

                byte[] bootblock = new byte[file_length_b];
                br_b.Read(bootblock, 0, (int)file_length_b);

                infile_a = new System.IO.FileStream(".\\bin\\hybrid_app.bin", System.IO.FileMode.Open);
                System.IO.BinaryReader br_a = new System.IO.BinaryReader(infile_a);
                file_length_a = (uint)infile_a.Length;
                if (file_length_a > base_address_a)
                {
                    throw new Exception("Hybrid App File too large!");
                }
                byte[] hybridappblock = new byte[file_length_a];
                br_a.Read(hybridappblock, 0, (int)file_length_a);

                total_size = base_address_b + file_length_a;
                byte[] targetblock = new byte[total_size];

                //将数组拷贝到一个临时的字节数组中
                for (uint i = 0; i < file_length_b; i++)
                {
                    targetblock[i] = bootblock[i];
                }

                //将数组拷贝到一个临时的字节数组中
                for (uint i = 0; i < file_length_a; i++)
                {
                    targetblock[i + base_address_b] = hybridappblock[i];
                }

                // FileMode.Create overwrites an existing output file.
                outfile = new System.IO.FileStream(HybridAppFilePath + "_cat_to.bin", System.IO.FileMode.Create);
                System.IO.BinaryWriter bw = new System.IO.BinaryWriter(outfile);
                for (uint i = 0; i < total_size; i++)
                {
                    bw.Write(targetblock[i]);
                }

                // Closing the writer also closes outfile. The finally block closes the streams
                // again, which FileStream permits.
                infile_b.Close();
                infile_a.Close();
                bw.Close();

                // Success is reported only after every byte has been written.
                FlashUpdateWindow.CatFileResult.Text = "Done!  " + DateTime.Now.ToString();

            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message, "System Message", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
            }
            finally
            {
                // Whatever step failed, the files and the PowerShell instance are released.
                if (infile_b != null) infile_b.Close();
                if (infile_a != null) infile_a.Close();
                if (outfile != null) outfile.Close();
                if (powerShell != null) powerShell.Dispose();
            }
        }
        #endregion
        #region IDispose模式
        /// <summary>
        /// 执行与释放或重置非托管资源相关的应用程序定义的任务。
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Releases the timer only. The serial port is closed in Make_button_valid.
            if (disposing && FlashUpdateTimer != null)
            {
                FlashUpdateTimer.Close();
            }
        }
        /// <summary>
        /// 执行与释放或重置非托管资源相关的应用程序定义的任务。
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
