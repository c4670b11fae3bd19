/*
 * A dialog that drives a KRT2Device from buttons, running connect, read and write as thread-pool
 * tasks. Busy is true while either task runs. CheckBusyState is called once when a task starts and
 * again in its completion callback, which TaskAwaiter resumes on the UI thread. The station list
 * edited elsewhere is the owner window's "stationList" resource, and it is replaced only when a
 * read returns a list.
 */
using System.Windows;
using System.Windows.Controls;
using KRT2Manager.Data;
using KRT2Manager.Properties;
using System.Threading.Tasks;
using KRT2Manager.KRT2Port;

namespace KRT2Manager {
    /// <summary>
    /// Interaction logic for RadioControl.xaml
    /// </summary>
    public partial class RadioControl : Window {
        private KRT2Device device;

        public KRT2Device Device {
            get { return device; }
        }

        Task generalTask;
        Task<StationEntries> loadEntriesTask;

        public bool Busy {
            get {
                return (generalTask != null && !generalTask.IsCompleted) || (loadEntriesTask != null && !loadEntriesTask.IsCompleted);
                }
            }

        public RadioControl() {
            InitializeComponent();
            device = new KRT2Device(this);
            CheckBusyState();
        }

        private void CbxPort_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            // Selection events can fire while the window is still loading; they are ignored until
            // then.
            if(!IsLoaded)
                return;

            // Changing the port drops an idle connection. A running task keeps its port until the
            // task ends.
            if(Device != null && !Busy)
                Device.Disconnect();

            PortInfo portInfo = FindResource("portInfo") as PortInfo;
            if(portInfo.SelectedPort >= 0)
                Settings.Default.LastPort = portInfo.AvailablePorts[portInfo.SelectedPort];
            else 
                Settings.Default.LastPort = "";
            }

        /// <summary>
        /// Checks the flag 'Busy' and updates user presentation with enabling/disabling of controls.
        /// </summary>
        private void CheckBusyState() {
            CbxPort.IsEnabled = !Busy;
            BtnClose.IsEnabled = !Busy;
            BtnStop.IsEnabled = Busy;
            BtnConnect.IsEnabled = !Busy;
            // Read and write need an established connection as well as an idle device.
            BtnLoadData.IsEnabled = !Busy && Device.Connected;
            BtnWriteData.IsEnabled = !Busy && Device.Connected;

            PbarKRT2.Visibility = Busy ? Visibility.Visible : Visibility.Hidden;
            BtnStop.Visibility = Busy ? Visibility.Visible : Visibility.Hidden;
            }

        private void BtnConnect_Click(object sender, RoutedEventArgs e) {
            // Connect blocks for up to several seconds, so it runs off the UI thread; its progress
            // reaches the window through the bound KRT2Status.
            generalTask = Task.Factory.StartNew(Device.Connect);
            CheckBusyState();
            generalTask.GetAwaiter().OnCompleted(() => { CheckBusyState(); });
        }

        private void BtnLoadData_Click(object sender, RoutedEventArgs e) {
            if(Busy)
                return;

            // Owner must be the window holding the "stationList" resource; it is fetched here on
            // the UI thread before the task starts.
            var entries = Owner.FindResource("stationList") as StationEntries;
            loadEntriesTask = Task.Factory.StartNew<StationEntries>(Device.ReadStationEntries);
            CheckBusyState();
            loadEntriesTask.GetAwaiter().OnCompleted(() => {
                // A null result means failure or cancellation, and the list is left unchanged.
                // CopyFrom runs in the UI-thread continuation, so bound grids update from their
                // own thread.
                if(loadEntriesTask.Result != null)
                    entries.CopyFrom(loadEntriesTask.Result);
                CheckBusyState();
            });
        }

        private void BtnWriteData_Click(object sender, RoutedEventArgs e) {
            if(Busy)
                return;

            var entries = Owner.FindResource("stationList") as StationEntries;
            // IsValid reflects the last validation run plus the 100-entry limit, so entries never
            // validated still count as valid.
            if(!entries.IsValid) {
                MessageBox.Show("Can't write data to KRT2 because of invalid entries or the list contains more than 100 entries!", "KRT2Manager",
                    MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            // The live collection is passed as the task state; WriteStationEntries reads it from
            // the worker thread while the upload runs.
            generalTask = Task.Factory.StartNew(Device.WriteStationEntries, entries);
            CheckBusyState();
            generalTask.GetAwaiter().OnCompleted(() => { CheckBusyState(); });
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) {
            // Window_Closing disconnects.
            if(!Busy)
                Close();
        }

        private void BtnStop_Click(object sender, RoutedEventArgs e) {
            if(Busy)
                device.BreakTask = true;
            }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
            // Closing is blocked while a transfer is running, so the port is never torn down
            // mid-transfer. Otherwise the port is released, whichever way the window is closed.
            e.Cancel = Busy;
            if(!e.Cancel)
                device.Disconnect();
        }

    }
}
