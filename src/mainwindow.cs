using System;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Runtime.InteropServices;
using System.Management;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Media.Animation;
using Microsoft.Win32;

namespace Mesa2_GNSS_Driver_Options
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Direct link to the GnssDrvGp.dll function that determines
        /// whether group policy is enabled (returns 1) and whether the
        /// VCP and Sensor drivers are enabled (returns 1 in the int pointers)
        /// </summary>
        /// <param name="pbVcpEnabled"></param>
        /// <param name="pbSensorEnabled"></param>
        /// <returns></returns>
        [DllImport("GnssDrvGp.dll", EntryPoint = "IsDevInstRestrictionEnabled")]
        public static extern int IsDevInstRestrictionEnabled(out int pbVcpEnabled, out int pbSensorEnabled);

        /// <summary>
        /// Direct link to the GnssDrvGp.dll function DevInstRestrictions.
        /// If bEnableVcpGP is 1, the VCP drive group policy is enabled.
        /// Otherwise, if 0, the VCP driver group policy is cleared.
        /// If bEnableSensorGP is 1, the Sensor driver group policy is enabled.
        /// Otherwise, if 0, the Sensor driver group policy is cleared.
        /// </summary>
        /// <param name="bEnableVcpGP"></param>
        /// <param name="bEnableSensorGP"></param>
        /// <returns></returns>
        [DllImport("GnssDrvGp.dll", EntryPoint = "DevInstRestrictions")]
        public static extern int DevInstRestrictions(int bEnableVcpGP, int bEnableSensorGP);

        /// <summary>
        /// Returns true if the VCP driver group policy is set.
        /// </summary>
        bool _VcpGpSet;

        /// <summary>
        /// The state of the VCP driver checkbox.
        /// This allows comparison against the _VcpGpSet, for applying
        /// changes to group policy as needed.
        /// </summary>
        bool _VcpGpSetCbState;

        /// <summary>
        /// Same as _VcpGpSet, but for the Sensor driver.
        /// </summary>
        bool _SensorGpSet;

        /// <summary>
        /// Same as _VcpGpSetCbState, but for the Sensor driver.
        /// </summary>
        bool _SensorGpSetCbState;

        /// <summary>
        /// Default constructor.  This verifies the device is a Mesa2
        /// or Mesa3 and if not, shows a warning and exits.
        /// 
        /// It then queries the group policy state and updates the GUI
        /// appropriately.
        /// </summary>
        public MainWindow()
        {
            // Make sure this is executed on a Mesa2 or Mesa3 only
            if (!IsJuniperDevice())
            {
                MessageBox.Show("This tool is only for use on a Mesa2 or Mesa3");
                Application.Current.Shutdown();
                return;
            }

            int gpVcp = 123, gpSensor = 456;
            try
            {
                int hr = IsDevInstRestrictionEnabled(out gpVcp, out gpSensor);
                if (hr < 0)
                {
                    MessageBox.Show("Error determining Group Policy state: 0x" + hr.ToString("X"));
                    Application.Current.Shutdown();
                }
            }
            catch(Exception ex)
            {
                MessageBox.Show(ex.Message);
                Application.Current.Shutdown();
            }

            // Any nonzero value counts as set, not only 1.
            _VcpGpSet = (gpVcp == 0) ? false : true;
            _SensorGpSet = (gpSensor == 0) ? false : true;
            // The checkbox state starts equal to the policy state, so Apply starts with nothing to
            // apply.
            _VcpGpSetCbState = _VcpGpSet;
            _SensorGpSetCbState = _SensorGpSet;

            InitializeComponent();
            // Update the checkboxes.
            VcpCheckbox.IsChecked = _VcpGpSetCbState;
            SensorCheckbox.IsChecked = _SensorGpSetCbState;
            ApplyButton.IsEnabled = false;

            // No driver versions are loaded at startup. They are filled in only when Refresh is
            // pressed.
            VcpDriverVersion.Text = "";
            SensorDriverVersion.Text = "";
        }

        /// <summary>
        /// Brings the given window to the foreground.
        /// </summary>
        public void BringToForeground()
        {
            if (this.WindowState == WindowState.Minimized || this.Visibility == Visibility.Hidden)
            {
                this.Show();
                this.WindowState = WindowState.Normal;
            }

            // According to some sources these steps gurantee that an app will be brought to foreground.
            this.Activate();
            this.Topmost = true;
            // Setting Topmost to true and then straight back to false lifts the window above the
            // others once, then gives it a normal z-order again so it does not stay pinned on top
            // of other applications.
            this.Topmost = false;
            this.Focus();
        }

        /// <summary>
        /// Returns true if OSType is found to be one of a selected few
        /// strings that represent a Mesa2 or Mesa3 device.
        /// Only matching the current strings known to be in use now.
        /// </summary>
        /// <returns></returns>
        private bool IsJuniperDevice()
        {
            // If the value is missing, the "" default is returned, which matches none of the names
            // below. If the key itself is missing, null is returned.
            string osType = (string)Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Juniper Systems", "OSType", "");

            if (osType == null)
            {
                return false;
            }

            // string.Equals here is ordinal and case-sensitive, so only these exact spellings are
            // accepted.
            if (osType.Equals("Mesa2") || osType.Equals("FC-5000") || osType.Equals("SHC5000") || 
                osType.Equals("Generic") || osType.Equals("Mesa3") || osType.Equals("FC-6000") || 
                osType.Equals("SHC6000") || osType.Equals("MFG"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Called when the VCP driver group policy checkbox is toggled.
        /// If it is checked or unchecked and it is different than the
        /// initial state, enable the Apply button.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void VcpCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            // The checkboxes are not three-state, so IsChecked is only ever true or false here.
            _VcpGpSetCbState = VcpCheckbox.IsChecked.Value;
            // Update the Apply button state
            if (_VcpGpSet != _VcpGpSetCbState || _SensorGpSet != _SensorGpSetCbState)
            {
                ApplyButton.IsEnabled = true;
            }
            else
            {
                ApplyButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// Called when the Sensor driver group policy checkbox is toggled.
        /// If it is checked or unchecked and it is different than the
        /// initial state, enable the Apply button.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SensorCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            _SensorGpSetCbState = SensorCheckbox.IsChecked.Value;
            // Update the Apply button state
            if (_VcpGpSet != _VcpGpSetCbState || _SensorGpSet != _SensorGpSetCbState)
            {
                ApplyButton.IsEnabled = true;
            }
            else
            {
                ApplyButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// This is a simple call to the GnssDrvGp.dll function
        /// DevInstRestrictions, which when called with either 1 or 0
        /// respectively enables or clears the group policy for the
        /// VCP and Sensor drivers.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            int vcpGpFlag = _VcpGpSetCbState ? 1 : 0;
            int sensorGpFlag = _SensorGpSetCbState ? 1 : 0;
            // Both flags are always sent together, so the call writes both policies even when only
            // one of them changed. A negative result is treated as a failure code.
            int hr = DevInstRestrictions(vcpGpFlag, sensorGpFlag);
            if(hr < 0)
            {
                MessageBox.Show("Error setting or clearing Device Restrictions: 0x" + hr.ToString("X"));
                // The tracked policy state and Apply stay as they were, so Apply can be retried.
                return;
            }

            // Only after the call succeeds is the tracked policy state updated to the checkbox
            // state. Apply then stays disabled until a checkbox differs again.
            ApplyButton.IsEnabled = false;

            if (_VcpGpSet != _VcpGpSetCbState)
            {
                _VcpGpSet = _VcpGpSetCbState;
            }

            if (_SensorGpSet != _SensorGpSetCbState)
            {
                _SensorGpSet = _SensorGpSetCbState;
            }
        }


        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            // Refresh stays disabled until both version callbacks have run. This keeps a second
            // pair of query threads from starting while the first pair is still running.
            RefreshButton.IsEnabled = false;
            UpdateDriverVersions();
        }

        // Define a delegate that matches the function signature we want to use within Dispatcher.Invoke()
        public delegate void UpdateTextCallback(string ver);

        ///<summary>
        /// Set the driver version text and stop the spinner, re-enable the
        /// refresh button, if the VCP driver is the last to finish.
        /// May be invoked as a delegate from another thread through a Dispatcher.Invoke()
        /// </summary>
        private void UpdateVcpDriverVersion(string ver)
        {
            VcpDriverVersion.Text = ver;
            VcpDriverVersionProgressBar.IsIndeterminate = false;
            VcpDriverVersionProgressBar.Visibility = Visibility.Hidden;
            // Only re-enable the refresh button if all the versions have been updated.
            if (!SensorDriverVersionProgressBar.IsIndeterminate)
            {
                RefreshButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Set the driver version text and stop the spinner, re-enable the
        /// refresh button, if the Sensor driver is the last to finish.
        /// May be invoked as a delegate from another thread through a Dispatcher.Invoke()
        /// </summary>
        private void UpdateSensorDriverVersion(string ver)
        {
            SensorDriverVersion.Text = ver;
            SensorDriverVersionProgressBar.IsIndeterminate = false;
            SensorDriverVersionProgressBar.Visibility = Visibility.Hidden;
            // Only re-enable the refresh button if all the versions have been updated.
            if (!VcpDriverVersionProgressBar.IsIndeterminate)
            {
                RefreshButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Start a spinner indicating the Driver versions are being updated.
        /// Clear the text until the information is refreshed.
        /// Start the thread that will update the VCP driver version.
        /// Start the thread that will update the Sensor driver version.
        /// </summary>
        private void UpdateDriverVersions()
        {
            // Clear the text and version grid
            VcpDriverVersion.Text = "";
            SensorDriverVersion.Text = "";
            VcpDriverVersionProgressBar.Visibility = Visibility.Visible;
            VcpDriverVersionProgressBar.IsIndeterminate = true;
            SensorDriverVersionProgressBar.Visibility = Visibility.Visible;
            SensorDriverVersionProgressBar.IsIndeterminate = true;

            // Restart the WMI service so the driver information is refreshed.
            RestartService();

            // Now start a thread to update the driver versions.
            Thread t = new Thread(new ThreadStart(UpdateVcpDriverVersionThread));
            t.Start();

            // The two lookups run on separate threads, so they can finish in either order. The
            // callbacks handle both orders.
            Thread u = new Thread(new ThreadStart(UpdateSensorDriverVersionThread));
            u.Start();

        }

        public static void RestartService()
        {
            ServiceController winmgmt = new ServiceController("winmgmt");

            try
            {
                winmgmt.Stop();
                winmgmt.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMilliseconds(500));

                winmgmt.Start();
                winmgmt.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMilliseconds(500));

            }
            catch
            {

            }
            finally
            {
                winmgmt.Dispose();
            }

        }

        private void UpdateVcpDriverVersionThread()
        {
            string ver;
            try
            {
                ver = GetVcpDriverVersion();
            }
            catch (Exception ex)
            {
                // The query fails while the management service is stopped or still restarting.
                ver = ex.Message;
            }
            // Send the new version to update the GUI and hide the progress bar.
            // only if all progress bars have stopped spinning re-enable the refresh button
            VcpDriverVersion.Dispatcher.Invoke(new UpdateTextCallback(this.UpdateVcpDriverVersion), new object[] { ver });
        }

        private void UpdateSensorDriverVersionThread()
        {
            string ver;
            try
            {
                ver = GetSensorDriverVersion();
            }
            catch (Exception ex)
            {
                // The query fails while the management service is stopped or still restarting.
                ver = ex.Message;
            }
            // Send the new version to update the GUI and hide the progress bar.
            // only if all progress bars have stopped spinning re-enable the refresh button
            SensorDriverVersion.Dispatcher.Invoke(new UpdateTextCallback(this.UpdateSensorDriverVersion), new object[] { ver });
        }

        private string GetVcpDriverVersion()
        {
            using (ManagementObjectSearcher searcher = 
                new ManagementObjectSearcher("Select * from Win32_PnPSignedDriver"))
            using (ManagementObjectCollection drivers = searcher.Get())
            {
                // A full scan of the signed-driver table can be slow, which is why it runs on a worker
                // thread. The first matching entry wins.
                foreach (ManagementObject currentObj in drivers)
                {
                    // Each WMI property is checked for null before Equals is called on it, because
                    // entries may lack any of these fields.
                    if(currentObj["Manufacturer"] != null &&
                        currentObj["DeviceName"] != null &&
                        currentObj["DriverVersion"] != null &&
                        currentObj["Manufacturer"].Equals("u-blox AG") &&
                        currentObj["DeviceName"].Equals("u-blox Virtual COM Port"))
                        return (string)currentObj["DriverVersion"];
                }
            }

            return "Unknown or not installed";
        }

        private string GetSensorDriverVersion()
        {
            using (ManagementObjectSearcher searcher = 
                new ManagementObjectSearcher("Select * from Win32_PnPSignedDriver"))
            using (ManagementObjectCollection drivers = searcher.Get())
            {
                foreach (ManagementObject currentObj in drivers)
                {
                    // This manufacturer string differs from the one in the VCP search. Each search
                    // matches only its own exact pair of manufacturer and device name.
                    if (currentObj["Manufacturer"] != null &&
                        currentObj["DeviceName"] != null &&
                        currentObj["DriverVersion"] != null &&
                        currentObj["Manufacturer"].Equals("u-blox") &&
                        currentObj["DeviceName"].Equals("u-blox GNSS Location Sensor"))
                        return (string)currentObj["DriverVersion"];
                }
            }

            return "Unknown or not installed";
        }

    }
}
