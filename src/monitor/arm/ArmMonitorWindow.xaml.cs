namespace stream
{
    /// <summary>
    /// Shows the analog values of package MACHINE_ANALOG_MSG_PKG1.
    /// </summary>
    public partial class ArmMonitorWindow
    {
        public ArmMonitorWindow()
        {
            InitializeComponent();
        }

        protected override byte PackageId
        {
            get { return GetMainWindow.MACHINE_ANALOG_MSG_PKG1; }
        }
    }
}
