/*
 * Backs the start screen, where the operator picks a USB or WIFI connection, scans the local IPv4
 * networks for devices that accept TCP connections on port 8777, can test one address, and then
 * proceeds. The constructor restores the saved connection type. SearchWifi fills WifiDevices, the
 * user checks devices in that collection, and Proceed checks the license, saves the type and the
 * checked devices to config, and switches to the PDF control. IsReady is cleared while a command
 * runs, which disables the commands, and ModeSelected locks the mode once Proceed has succeeded.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using log4net;
using Newtonsoft.Json;
using RealEstatePOS.Controls;
using RealEstatePOS.IOC;
using RealEstatePOS.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows;

namespace RealEstatePOS.ViewModels
{
    internal partial class HomePageViewModel : ObservableRecipient
    {
        private readonly ILog log = LogManager.GetLogger("HomePageViewModel");
        private readonly IAppStateService _appStateService = DIContainer.Instance.Value.Resolve<IAppStateService>();
        private readonly IConfigService _configService = DIContainer.Instance.Value.Resolve<IConfigService>();
        private readonly ILicenseService _licenseService = DIContainer.Instance.Value.Resolve<ILicenseService>();

        /// <summary>
        /// Only Proceed sets this, and nothing here resets it, so once it is true CanModifyMode
        /// stays false and SearchWifi cannot run again.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanModifyMode))]
        private bool _ModeSelected = false;

        /// <summary>
        /// Each command clears this at its start and sets it back at its end; the attributes make
        /// the bound commands re-query CanExecute so their buttons disable meanwhile.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(ProceedCommand))]
        [NotifyCanExecuteChangedFor(nameof(TestWifiCommand))]
        [NotifyCanExecuteChangedFor(nameof(SearchWifiCommand))]
        [NotifyPropertyChangedFor(nameof(CanModifyMode))]
        private bool _IsReady = true;

        /// <summary>
        /// CanExecute for SearchWifi: false while any command runs and after a mode has been
        /// chosen.
        /// </summary>
        public bool CanModifyMode => IsReady && !ModeSelected;

        public System.Collections.ObjectModel.ObservableCollection<string> ConnectionTypes { get; set; } = new System.Collections.ObjectModel.ObservableCollection<string>();

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsWifi))]
        private string _SelectedConnectionType = "";

        /// <summary>
        /// Compares against the same literal "WIFI" that is offered in ConnectionTypes and saved to
        /// config.
        /// </summary>
        public bool IsWifi => _SelectedConnectionType == "WIFI";

        [ObservableProperty]
        public string _IpAddress = "";

        [ObservableProperty]
        private string _SearchOpText = "מצא";

        [ObservableProperty]
        private System.Collections.ObjectModel.ObservableCollection<WifiDeviceInfo> _WifiDevices = new System.Collections.ObjectModel.ObservableCollection<WifiDeviceInfo>();

        public HomePageViewModel()
        {
            ConnectionTypes.Add("USB");
            ConnectionTypes.Add("WIFI");
            // USB is the default and is overwritten below only when config holds exactly "WIFI".
            SelectedConnectionType = "USB";

            WeakReferenceMessenger.Default.RegisterAll(this);

            if (_configService.ReadString("ConnectionType") == "WIFI")
            {
                SelectedConnectionType = "WIFI";
                // The saved address is restored only in the WIFI case; with USB, IpAddress stays
                // empty.
                IpAddress = _configService.ReadString("IpAddress");
            }
        }

        /// <summary>
        /// By default it matches only Wi-Fi adapters that are up; with SearchAllAdapters set, it
        /// matches any adapter that is up except loopback, such as wired Ethernet.
        /// </summary>
        private Func<NetworkInterface, bool> InterfaceQuery()
        {
            if (_configService.ReadBool("SearchAllAdapters", false) == false)
            {
                return i => i.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 && i.OperationalStatus == OperationalStatus.Up;
            }
            else
            {
                return i => i.NetworkInterfaceType != NetworkInterfaceType.Loopback && i.OperationalStatus == OperationalStatus.Up;
            }
        }

        [RelayCommand(CanExecute = nameof(CanModifyMode))]
        public async void SearchWifi()
        {
            IsReady = false;
            SearchOpText = "מחפש...";

            ServicePointManager.DefaultConnectionLimit = 1000;

            // Yielding here lets the UI draw the disabled buttons and the new text before the scan
            // starts; the awaits resume on the UI thread, so WifiDevices is only touched there.
            await Task.Delay(100);

            WifiDevices.Clear();

            var allNetworkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
            var interfaces = allNetworkInterfaces.Where(InterfaceQuery());

            // Only IPv4 unicast addresses are kept, and one adapter can yield several of them.
            var addresses = interfaces.SelectMany(i => i.GetIPProperties().UnicastAddresses).Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork).Select(a => a.Address.ToString());
            List<string> wifiAddresses = addresses.ToList();

            System.Collections.Concurrent.ConcurrentBag<WifiDeviceInfo> wifiDevices = new System.Collections.Concurrent.ConcurrentBag<WifiDeviceInfo>();

            foreach (string wifiAddress in wifiAddresses)
            {
                string[] firstThreeSections = wifiAddress.Split('.').Take(3).ToArray();
                string prefix = string.Join(".", firstThreeSections);

                List<Task> tasks = new List<Task>();
                for (int j = 1; j < 254; j++)
                {
                    // The lambda captures this copy, so each task probes its own host rather than
                    // the shared loop variable.
                    int i = j;
                    tasks.Add(Task.Run(async () =>
                    {
                        using TcpClient tcpClient = new TcpClient();
                        try
                        {
                            // The timeout is in milliseconds and is read for each probe; a missing
                            // or non-numeric setting falls back to 700.
                            string? strTimeout = System.Configuration.ConfigurationManager.AppSettings["wifi.scan.timeout"];
                            if (!int.TryParse(strTimeout, out int timeout))
                                timeout = 700;

                            // Wait blocks this pool thread for up to the timeout and returns false
                            // if there is no connection by then; a faulted connect throws from
                            // Wait and is logged by the outer catch.
                            bool success = tcpClient.ConnectAsync(string.Format("{0}.{1}", prefix, i), 8777).Wait(timeout);
                            if (success == true)
                            {
                                string ip = string.Format("{0}.{1}", prefix, i);
                                IPHostEntry? ipHostEntry = null;
                                try
                                {
                                    // A reverse DNS lookup gives the device a friendly name; if it
                                    // fails, the IP itself is used as the name.
                                    ipHostEntry = await Dns.GetHostEntryAsync(IPAddress.Parse(ip));
                                }
                                catch (Exception hostEntryEx)
                                {
                                    log.Error(hostEntryEx);
                                }
                                var newDevice = new WifiDeviceInfo()
                                {
                                    Name = ipHostEntry == null ? ip : ipHostEntry.HostName,
                                    IP = ip,
                                };
                                // Devices are deduplicated by Name, so two hosts that resolve to
                                // the same host name appear once.
                                if (!wifiDevices.Any(w => w.Name == newDevice.Name))
                                {
                                    wifiDevices.Add(newDevice);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            log.Error(ex);
                        }
                        finally
                        {
                        }
                    }));
                }
                // All 253 probes for one network finish before merging, and networks are scanned
                // one after another, so the total time grows with the number of local addresses.
                await Task.WhenAll(tasks.ToArray());

                // The bag is shared across every network, so earlier finds are seen again here;
                // the Name check keeps each one from being added to the bound list twice.
                foreach (WifiDeviceInfo wifiDevice in wifiDevices)
                {
                    if (!WifiDevices.Any(w => w.Name == wifiDevice.Name))
                    {
                        WifiDevices.Add(wifiDevice);
                    }
                }
            }

            SearchOpText = "מצא";
            IsReady = true;
        }

        /// <summary>
        /// Runs synchronously on the UI thread, so the window blocks for up to 500 ms; any
        /// exception, including from an empty address, shows the same failure message as a timeout.
        /// </summary>
        [RelayCommand(CanExecute = nameof(IsReady))]
        public void TestWifi()
        {
            IsReady = false;
            using TcpClient tcpClient = new TcpClient();
            try
            {
                if (tcpClient.ConnectAsync(IpAddress ?? "", 8777).Wait(500))
                    MessageBox.Show("חיבור תקין", "", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.RightAlign);
                else
                    MessageBox.Show("חיבור נכשל");
            }
            catch (Exception)
            {
                MessageBox.Show("חיבור נכשל");
            }
            IsReady = true;
        }

        [RelayCommand(CanExecute = nameof(IsReady))]
        public void Proceed()
        {
            IsReady = false;
            try
            {
                // The cached flag is tried first, and CheckLicenseInfo only runs when it is false;
                // on failure the return still passes through finally, so IsReady is restored.
                if (!_licenseService.IsLicenseActive)
                {
                    if (!_licenseService.CheckLicenseInfo())
                    {
                        MessageBox.Show("יש להפעיל רשיון");
                        return;
                    }
                }

                // The type is saved before the device checks, so a rejected WIFI selection still
                // persists WIFI.
                _configService.SaveString("ConnectionType", SelectedConnectionType);

                if (SelectedConnectionType == "WIFI" && !WifiDevices.Any(d => d.IsChecked))
                {
                    MessageBox.Show("יש לסמן לפחות טאבלט אחד");
                    return;
                }
                else if (SelectedConnectionType == "WIFI" && _configService.ReadBool("MultiDocumentMode", false) && WifiDevices.Count(d => d.IsChecked) > 1)
                {
                    MessageBox.Show("במצב של ריבוי מסמכים, יש לסמן טאבלט אחד בלבד");
                    return;
                }
                // The checked devices are stored as a JSON list even in USB mode, where the list
                // may be empty.
                _configService.SaveString("Tablets", JsonConvert.SerializeObject(WifiDevices.Where(d => d.IsChecked).ToList()));

                ModeSelected = true;
            }
            finally
            {
                IsReady = true;
            }

            // Reached only when no early return happened, because a return inside try skips this
            // line.
            ControlSwitcher.SwitchTo_ShowPDF_Control();
        }

        [RelayCommand]
        public void ShowLawyersForms()
        {
            // ShowDialog is modal, so this command returns only after the dialog closes; the two
            // commands below work the same way.
            ManageLawyersDialog dialog = new ManageLawyersDialog();
            dialog.ShowDialog();
        }

        [RelayCommand]
        public void ShowParticipants()
        {
            ManageParticipantsDialog dialog = new ManageParticipantsDialog();
            dialog.ShowDialog();
        }

        [RelayCommand]
        public void ShowSettings()
        {
            SettingsDialog dialog = new SettingsDialog();
            dialog.ShowDialog();
        }

        [RelayCommand]
        public void ClearParticipants()
        {
            // The result is nullable, and only an explicit true clears the list.
            bool? result = MessageBoxWarning.ShowDialog("האם ברצונך למחוק את רשימת המשתתפים הקיימת?");
            if (result == true)
            {
                // The list is replaced with an empty array rather than null, so code that reads
                // Participants still gets a valid array.
                _appStateService.CurrentParticipants = new ParticipantsInfo() { Participants = new SignerInfo[0] };
                MessageBox.Show("רשימת משתתפים אופסה");
            }
        }
    }
}
