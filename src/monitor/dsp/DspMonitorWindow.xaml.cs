namespace stream
{
    /// <summary>
    /// Shows the analog values of package MACHINE_ANALOG_MSG_PKG2.
    /// </summary>
    public partial class DspMonitorWindow
    {
        public DspMonitorWindow()
        {
            InitializeComponent();
        }

        protected override byte PackageId
        {
            get { return GetMainWindow.MACHINE_ANALOG_MSG_PKG2; }
        }
    }
}
