/*
 * Drives a WPF page that shows USB storage devices in numbered slots, blocks or re-enables them
 * through UsbControlService, and scans newly mounted removable drives for threats. On load it
 * restores the whitelist, history and settings from JSON files, snapshots internal USB devices so
 * they can be filtered out, and fills the slots from WMI queries. A WMI device-change watcher then
 * refreshes the slots on each arrival or removal and compares each slot's old and new connection
 * state. Depending on the result, it auto-blocks the device, disables it again or scans it. A scan
 * sends a JSON command through the service, quarantines reported files through IPCClient, and
 * starts a 5-second poll that scans watched files copied to the drive afterwards. Per-slot block
 * state and the instance paths needed to re-enable devices share one config file with the checkbox
 * settings, and every save merges into that file.
 */
using System.Collections.ObjectModel;
using System.Management;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LORRINIA.UI.Services;
using Path = System.IO.Path;

namespace LORRINIA.UI.Pages
{
    public partial class UsbControlPage : Page
    {
        /// <summary>
        /// Runs RefreshStatusAsync every 15 seconds while the page is loaded; it is stopped and set
        /// to null on unload.
        /// </summary>
        private DispatcherTimer? _refreshTimer;
        /// <summary>
        /// WMI watcher for device arrival and removal. Its EventArrived handler runs off the UI
        /// thread, which is why OnDeviceChanged marshals its work to the dispatcher.
        /// </summary>
        private ManagementEventWatcher? _deviceWatcher;
        /// <summary>
        /// Set to true around every programmatic change of UsbToggle.IsChecked. The Checked and
        /// Unchecked handlers then return at once instead of enabling storage again or showing the
        /// confirmation dialog.
        /// </summary>
        private bool _suppressToggleEvents;
        /// <summary>
        /// Created by the first StartUsbPolling call and reused afterwards; the tick handler stops
        /// it once no drive is left to watch.
        /// </summary>
        private DispatcherTimer? _usbPollingTimer;
        /// <summary>
        /// True while a manual enable is in progress. It is read on the WMI event thread in
        /// OnDeviceChanged, hence volatile, so that arrivals caused by re-enabling a device are not
        /// treated as new connections and auto-blocked.
        /// </summary>
        private volatile bool _isManuallyEnabling = false;
        /// <summary>
        /// Stays false until LoadConfig has run, so checkbox change events raised while the
        /// settings are being applied do not write the config file.
        /// </summary>
        private bool _configLoaded;

        // Properties to avoid null warnings
        private bool AutoScanEnabled => ChkAutoScanUsb?.IsChecked ?? false;
        /// <summary>
        /// Like AutoScanEnabled above, each of these reads false both when its checkbox does not
        /// exist yet and when it is indeterminate.
        /// </summary>
        private bool NotifyOnConnect => ChkNotifyOnConnect?.IsChecked ?? false;
        private bool BlockUnknownUsb => ChkBlockUnknownUsb?.IsChecked ?? false;
        private bool LogUsbEvents => ChkLogUsbEvents?.IsChecked ?? false;

        /// <summary>
        /// One service instance per page. It performs the storage-driver switch, the per-device
        /// disable and enable calls, and the scan commands.
        /// </summary>
        private readonly UsbControlService _usbService = new UsbControlService();
        /// <summary>
        /// Slot i holds PortNumber i, starting at 1. That holds because slots are only created in
        /// order and only appended with PortNumber = Count + 1.
        /// </summary>
        private readonly ObservableCollection<UsbPortDisplay> _ports = new ObservableCollection<UsbPortDisplay>();
        /// <summary>
        /// Bound to WhitelistItemsControl. It is matched against a port's VidPid with a
        /// case-insensitive comparison when unknown devices are blocked.
        /// </summary>
        private readonly ObservableCollection<WhitelistEntry> _whitelist = new ObservableCollection<WhitelistEntry>();
        /// <summary>
        /// Newest entry first, capped at 200 by AddHistoryEntry. The whole list is rewritten to
        /// HistoryPath after every change.
        /// </summary>
        private readonly ObservableCollection<UsbHistoryEntry> _history = new ObservableCollection<UsbHistoryEntry>();
        /// <summary>
        /// Maps a drive root such as "E:\" to the watched files seen at the last poll. A drive
        /// being a key is what makes the polling timer watch it, and StartUsbPolling refuses to add
        /// a drive twice.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> _usbKnownFiles = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Drive roots that were already given a full scan, so that a second connection event picks
        /// a different drive. A root is removed once it no longer exists after a disconnection,
        /// which lets the drive be scanned again when it is reinserted.
        /// </summary>
        private readonly HashSet<string> _scannedDrives = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// DeviceIDs of internal-class USB devices present when the page loaded.
        /// GetExternalUsbDevices skips them even if WMI later reports a different class.
        /// </summary>
        private HashSet<string> _internalDeviceIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps a slot number to the device instance path returned by DisableUsbPortAsync, which is
        /// the value EnableUsbPortAsync needs later. It is persisted under "disabled_device_ids" so
        /// blocks made in earlier sessions can still be undone.
        /// </summary>
        private Dictionary<int, string> _disabledDeviceIds = new Dictionary<int, string>();

        /// <summary>
        /// Clases de dispositivos USB internos que NO deben mostrarse como puertos externos.
        /// </summary>
        private static readonly HashSet<string> InternalClasses = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Bluetooth", "Camera", "Image", "Biometric", "Media",
            "Net", "HIDClass", "USBDevice", "USB"
        };

        /// <summary>
        /// Whitelist file. All three JSON files live in the same folder under
        /// CommonApplicationData, and each save creates that folder first.
        /// </summary>
        private static readonly string WhitelistPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LORRINIA", "usb_whitelist.json");

        /// <summary>
        /// History file, holding the same newest-first list that is shown in HistoryDataGrid.
        /// </summary>
        private static readonly string HistoryPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LORRINIA", "usb_history.json");

        /// <summary>
        /// Shared by SaveBlockedPorts (keys "blocked_ports" and "disabled_device_ids") and by
        /// SaveConfig (the four checkbox keys). Each of them reads the file, replaces only its own
        /// keys and writes the file back, so neither one erases the other's data.
        /// </summary>
        private static readonly string ConfigPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LORRINIA", "usb_config.json");

        /// <summary>
        /// Extensiones de archivo vigiladas en el USB tras el escaneo inicial.
        /// </summary>
        private static readonly HashSet<string> ScanExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".exe", ".dll", ".bat", ".cmd", ".ps1", ".vbs", ".js", ".msi", ".scr",
            ".doc", ".docx", ".xls", ".xlsx", ".pdf", ".zip", ".rar", ".7z", ".iso",
            ".img", ".lnk", ".inf", ".com", ".pif", ".hta", ".wsf"
        };

        /// <summary>
        /// Binds the three collections and gives the two whitelist text boxes placeholder hints.
        /// </summary>
        public UsbControlPage()
        {
            InitializeComponent();
            // Binding the observable collections once lets every later Add, Remove, Clear or
            // Insert update the views without resetting ItemsSource.
            PortsItemsControl.ItemsSource = _ports;
            WhitelistItemsControl.ItemsSource = _whitelist;
            HistoryDataGrid.ItemsSource = _history;
            // The placeholder is real text, not a hint. The focus handlers below clear it on focus
            // and put it back when the box is left blank, and AddWhitelist_Click treats this exact
            // text as no input.
            TxtWhitelistVidPid.Text = "VID:PID";
            TxtWhitelistName.Text = "Nombre del dispositivo";
            TxtWhitelistVidPid.GotFocus += (s, e) => { if (TxtWhitelistVidPid.Text == "VID:PID") TxtWhitelistVidPid.Text = ""; };
            TxtWhitelistVidPid.LostFocus += (s, e) => { if (string.IsNullOrWhiteSpace(TxtWhitelistVidPid.Text)) TxtWhitelistVidPid.Text = "VID:PID"; };
            TxtWhitelistName.GotFocus += (s, e) => { if (TxtWhitelistName.Text == "Nombre del dispositivo") TxtWhitelistName.Text = ""; };
            TxtWhitelistName.LostFocus += (s, e) => { if (string.IsNullOrWhiteSpace(TxtWhitelistName.Text)) TxtWhitelistName.Text = "Nombre del dispositivo"; };
        }

        #region Page Lifecycle

        /// <summary>
        /// Order matters here. Settings and the disabled-device map must be loaded before the first
        /// port refresh and the first scan read them, and the internal devices must be snapshotted
        /// before the first device query filters against them.
        /// </summary>
        private async void Page_Loaded(object sender, RoutedEventArgs e)
        {
            LoadWhitelist();
            LoadHistory();
            // Applies the saved checkbox values and then sets _configLoaded. From that point on,
            // checkbox changes are saved.
            LoadConfig();
            // Must precede RefreshPortStates, because the keys of this map are merged into the set
            // of blocked slots.
            LoadDisabledDeviceIds();
            // If this ran after the first device query, internal devices such as cameras would
            // show up as external slots.
            SnapshotInternalDevices();
            // Creates empty slots, which RefreshPortStates then fills with the devices found.
            InitializeExternalPorts();
            // Syncs UsbToggle and the status texts with the local storage-driver state before the
            // port list is drawn.
            await RefreshStatusAsync();
            RefreshPortStates();
            ThemeManager.ThemeChanged += OnThemeChanged;
            // Started after the first refresh, so the first event compares its results against
            // slots that are already populated.
            StartDeviceWatcher();

            // Scan any device connected during page load
            foreach (var port in _ports.Where(p => p.IsConnected && p.IsPortEnabled))
            {
                // Fire-and-forget. Each call picks a different unscanned removable drive and
                // returns at once when auto-scan is off or the slot is blocked.
                _ = ScanUsbDeviceAsync(port);
            }

            // Only the storage-driver status is polled here; slot contents change only through the
            // watcher, a toggle or the Refresh button.
            _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
            _refreshTimer.Tick += async (s, _) => await RefreshStatusAsync();
            _refreshTimer.Start();
        }

        /// <summary>
        /// Reverses what Page_Loaded started, so a page that has been navigated away from stops
        /// reacting to device events and timers.
        /// </summary>
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // ThemeChanged is reached through the type name, so it is a static event. Leaving the
            // handler attached would keep this page referenced.
            ThemeManager.ThemeChanged -= OnThemeChanged;
            StopDeviceWatcher();
            // Forgets every watched drive. _scannedDrives is kept, so a drive that is still
            // mounted is not scanned again if the same page instance loads again.
            StopUsbPolling();
            _refreshTimer?.Stop();
            _refreshTimer = null;
        }

        /// <summary>
        /// Each slot redraws its theme-dependent values when the application theme changes.
        /// </summary>
        private void OnThemeChanged(object? sender, AppTheme theme)
        {
            foreach (var port in _ports)
                port.RefreshTheme();
        }

        #endregion

        #region Internal Device Snapshot (avoid false positives from Camera, BT, etc.)

        /// <summary>
        /// Captura los dispositivos USB internos (Camera, Bluetooth, etc.) que
        /// ya están conectados al arranque para NO tratarlos como puertos externos.
        /// </summary>
        private void SnapshotInternalDevices()
        {
            // Cleared first so that repeated calls rebuild the set instead of adding to it.
            _internalDeviceIds.Clear();
            try
            {
                // The four backslashes in C# become two in WQL, where a backslash is escaped, so
                // the LIKE pattern matches DeviceIDs starting with "USB\VID_".
                using var pnpSearcher = new ManagementObjectSearcher(
                    "SELECT DeviceID, PNPClass FROM Win32_PnPEntity WHERE DeviceID LIKE 'USB\\\\VID_%'");
                foreach (ManagementObject obj in pnpSearcher.Get())
                {
                    string id = obj["DeviceID"]?.ToString() ?? "";
                    string pnpClass = obj["PNPClass"]?.ToString() ?? "";
                    // Only the PnP class decides. A WMI failure is swallowed and leaves the set
                    // empty, and then the class filter in GetExternalUsbDevices is the only thing
                    // keeping internal devices out.
                    if (InternalClasses.Contains(pnpClass))
                    {
                        _internalDeviceIds.Add(id);
                    }
                }
            }
            catch { }
        }

        #endregion

        #region USB Port Scanner

        /// <summary>
        /// Rebuilds the slot list with empty slots numbered from 1. RefreshPortStates can append
        /// more slots later when more devices are present than slots.
        /// </summary>
        private void InitializeExternalPorts()
        {
            _ports.Clear();
            // For example, 1 USB controller gives 2 slots, and 4 controllers give 4 slots.
            int detected = DetectExternalPortCount();
            for (int i = 1; i <= detected; i++)
            {
                _ports.Add(new UsbPortDisplay
                {
                    PortNumber = i,
                    IsConnected = false
                });
            }

            // DeviceCountText shows the number of slots created here, not the number of connected
            // devices.
            DeviceCountText.Text = detected.ToString();
            if (TxtDetectedPorts != null)
                TxtDetectedPorts.Text = detected.ToString();
        }

        /// <summary>
        /// Estima el número de puertos USB externos contando los
        /// controladores de Win32_USBController (mínimo 2).
        /// </summary>
        private int DetectExternalPortCount()
        {
            try
            {
                // Contar controladores USB
                int controllerCount = 0;
                // Only the number of returned rows is used; no property of a controller is read.
                using (var searcher = new ManagementObjectSearcher(
                    @"SELECT * FROM Win32_USBController"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        controllerCount++;
                    }
                    // Raises the count to at least 2. The same minimum is returned when the query
                    // throws.
                    return Math.Max(2, controllerCount);
                }
            }
            catch { }
            return 2; // Mínimo asumido
        }

        #endregion

        #region Port State

        /// <summary>
        /// Recomputes every slot from scratch: all slots are cleared, their enabled flag is
        /// restored from the blocked set, and the external devices are assigned to slots in the
        /// order WMI returns them. Any failure is swallowed and leaves the slots as far as the
        /// refresh got.
        /// </summary>
        private void RefreshPortStates()
        {
            try
            {
                var extDevices = GetExternalUsbDevices();
                // Blocked slots come from two sources: slots marked blocked in the config file,
                // and slots with a recorded instance path.
                var blockedPorts = GetBlockedPorts();
                var disabledPorts = new HashSet<int>(_disabledDeviceIds.Keys);
                // For example, "blocked_ports" [2] together with a disabled map holding key 3
                // gives the blocked set {2, 3}.
                blockedPorts.UnionWith(disabledPorts);

                foreach (var port in _ports)
                {
                    // Every slot starts as disconnected, so a device that is gone simply leaves
                    // its slot empty.
                    port.IsConnected = false;
                    port.DeviceName = "";
                    port.DeviceType = "";
                    port.DeviceId = "";
                    port.Vid = "";
                    port.Pid = "";
                    port.IsPortEnabled = !blockedPorts.Contains(port.PortNumber);
                }

                // Devices go to slots by enumeration position, not by physical port. The first
                // device found goes to slot 1, the second to slot 2, and so on.
                int extIndex = 0;
                foreach (var ext in extDevices)
                {
                    if (extIndex >= _ports.Count)
                    {
                        // Both uses of _ports.Count + 1 are evaluated before Add runs. With 2
                        // slots, a third device therefore becomes PortNumber 3 and is checked as
                        // slot 3.
                        _ports.Add(new UsbPortDisplay
                        {
                            PortNumber = _ports.Count + 1,
                            IsPortEnabled = !blockedPorts.Contains(_ports.Count + 1),
                            IsConnected = true,
                            DeviceName = ext.Name,
                            DeviceType = ext.DeviceType,
                            DeviceId = ext.DeviceId,
                            Vid = ext.Vid,
                            Pid = ext.Pid
                        });
                    }
                    else
                    {
                        _ports[extIndex].IsConnected = true;
                        _ports[extIndex].DeviceName = ext.Name;
                        _ports[extIndex].DeviceType = ext.DeviceType;
                        _ports[extIndex].DeviceId = ext.DeviceId;
                        _ports[extIndex].Vid = ext.Vid;
                        _ports[extIndex].Pid = ext.Pid;
                    }
                    extIndex++;
                }

                // A device sitting in a blocked slot does not count as connected.
                var connected = _ports.Count(p => p.IsConnected && p.IsPortEnabled);
                ConnectedCountText.Text = connected.ToString();
            }
            catch { }
        }

        /// <summary>
        /// Blocks or unblocks the clicked slot. Blocking a connected device disables it through the
        /// service; unblocking re-enables the storage driver if it is off and then the recorded
        /// device instance.
        /// </summary>
        private async void TogglePort_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.DataContext is not UsbPortDisplay port) return;

            // Disabled for the whole operation and turned back on in the outer finally block, so a
            // second click cannot start an overlapping service call.
            btn.IsEnabled = false;
            try
            {
            if (port.IsPortEnabled)
            {
                if (port.IsConnected && !string.IsNullOrEmpty(port.DeviceId))
                {
                    // On success, the second value is the instance path that EnableUsbPortAsync
                    // will need later to re-enable the device.
                    var (success, instancePath) = await _usbService.DisableUsbPortAsync(port.DeviceId);
                    if (success)
                    {
                        _disabledDeviceIds[port.PortNumber] = instancePath;
                        port.IsPortEnabled = false;
                        AddHistoryEntry("Puerto bloqueado", $"Puerto USB {port.PortNumber} - {port.DeviceName}", port.VidPid);
                        LogUsbEvent("Puerto bloqueado", $"Puerto {port.PortNumber} - {port.DeviceName} [{port.VidPid}]");
                    }
                    else
                    {
                        // On failure, the second value carries the error text. The return skips
                        // the save below, and the slot stays enabled.
                        MessageBox.Show("No se pudo deshabilitar el dispositivo.\n" + instancePath, "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                }
                else
                {
                    // With no device in the slot, the block exists only as a saved flag.
                    // OnDeviceChanged disables whatever device later lands in this slot.
                    port.IsPortEnabled = false;
                    AddHistoryEntry("Puerto bloqueado", $"Puerto USB {port.PortNumber}", "");
                }
            }
            else
            {
                // Re-enable dispositivo: ensure driver first, then enable port
                _isManuallyEnabling = true;
                // _isManuallyEnabling is reset in the finally block even if a service call throws.
                try
                {
                    // Ensure USB storage driver is enabled (manually enabling a port implies intent)
                    if (!_usbService.IsUsbStorageEnabledLocal())
                        await _usbService.EnableUsbStorageAsync();

                    // A recorded instance path means a real device was disabled earlier, so it has
                    // to be re-enabled through the service and not just flagged.
                    if (_disabledDeviceIds.TryGetValue(port.PortNumber, out string? instancePath)
                        && !string.IsNullOrEmpty(instancePath))
                    {
                        var (success, error) = await _usbService.EnableUsbPortAsync(instancePath);
                        if (success)
                        {
                            _disabledDeviceIds.Remove(port.PortNumber);
                            port.IsPortEnabled = true;
                            SaveBlockedPorts();
                            AddHistoryEntry("Puerto activado", $"Puerto USB {port.PortNumber}", "");
                        // Unblocking a slot also turns the main toggle on, because the storage
                        // driver was enabled above. Suppressing the toggle events stops
                        // UsbToggle_Checked from enabling every other slot.
                        _suppressToggleEvents = true;
                        UsbToggle.IsChecked = true;
                        _suppressToggleEvents = false;

                            // Gives Windows time to enumerate the re-enabled device again before
                            // the slots are rebuilt from WMI.
                            await Task.Delay(2000);
                            RefreshPortStates();
                        }
                        else
                        {
                            MessageBox.Show("No se pudo habilitar el dispositivo.\n" + error, "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }
                    }
                    else
                    {
                        // The slot had no recorded instance path, so it is only marked enabled and
                        // no service call is made.
                        port.IsPortEnabled = true;
                        SaveBlockedPorts();
                        AddHistoryEntry("Puerto activado", $"Puerto USB {port.PortNumber}", "");
                        _suppressToggleEvents = true;
                        UsbToggle.IsChecked = true;
                        _suppressToggleEvents = false;
                    }
                }
                finally
                {
                    _isManuallyEnabling = false;
                }
            }
                // Persists the new blocked list for both directions of the toggle. Failure paths
                // return before reaching this line.
                SaveBlockedPorts();
                var connected = _ports.Count(p => p.IsConnected && p.IsPortEnabled);
                ConnectedCountText.Text = connected.ToString();
            }
            finally
            {
                btn.IsEnabled = true;
            }
        }

        /// <summary>
        /// Values of a Dictionary&lt;string, object&gt; read by Json.NET are JSON tokens. ToString
        /// turns the array back into JSON text, which is then parsed as a list of ints, so [2,3]
        /// becomes {2, 3}. A missing file, a missing key or any parse error gives an empty set.
        /// </summary>
        private HashSet<int> GetBlockedPorts()
        {
            try
            {
                if (File.Exists(ConfigPath))
                {
                    var json = File.ReadAllText(ConfigPath);
                    var cfg = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
                    if (cfg != null && cfg.TryGetValue("blocked_ports", out var bp))
                    {
                        var list = JsonConvert.DeserializeObject<List<int>>(bp.ToString()!);
                        if (list != null) return new HashSet<int>(list);
                    }
                }
            }
            catch { }
            return new HashSet<int>();
        }

        /// <summary>
        /// Writes the currently blocked slots and the disabled-device map into the shared config
        /// file, keeping every other key. For example, slots 1 and 3 blocked give "blocked_ports":
        /// [1, 3].
        /// </summary>
        private void SaveBlockedPorts()
        {
            try
            {
                var blocked = _ports.Where(p => !p.IsPortEnabled).Select(p => p.PortNumber).ToList();
                Dictionary<string, object> cfg;
                if (File.Exists(ConfigPath))
                {
                    var json = File.ReadAllText(ConfigPath);
                    cfg = JsonConvert.DeserializeObject<Dictionary<string, object>>(json) ?? new Dictionary<string, object>();
                }
                else
                {
                    cfg = new Dictionary<string, object>();
                }
                cfg["blocked_ports"] = blocked;
                // The int keys become JSON property names such as "2". LoadDisabledDeviceIds
                // converts them back into int keys.
                cfg["disabled_device_ids"] = _disabledDeviceIds;

                Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
                File.WriteAllText(ConfigPath, JsonConvert.SerializeObject(cfg, Newtonsoft.Json.Formatting.Indented));
            }
            catch { }
        }

        /// <summary>
        /// The map is replaced only when the stored value parses. Otherwise it stays as it was,
        /// which on first load is empty.
        /// </summary>
        private void LoadDisabledDeviceIds()
        {
            try
            {
                if (File.Exists(ConfigPath))
                {
                    var json = File.ReadAllText(ConfigPath);
                    var cfg = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
                    if (cfg != null && cfg.TryGetValue("disabled_device_ids", out var did))
                    {
                        var dict = JsonConvert.DeserializeObject<Dictionary<int, string>>(did.ToString()!);
                        if (dict != null) _disabledDeviceIds = dict;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Devuelve SOLO dispositivos USB externos (removibles).
        /// Excluye USB HID, Bluetooth, Camera, audio interno, etc.
        /// </summary>
        private List<ExternalUsbDevice> GetExternalUsbDevices()
        {
            // Builds the list in two passes: USB mass-storage entries first, then other USB
            // devices, which are either merged into a storage entry or added as devices of their
            // own.
            var list = new List<ExternalUsbDevice>();
            try
            {
                // Selects only USB mass-storage device entries.
                using var searcher = new ManagementObjectSearcher(
                      "SELECT * FROM Win32_PnPEntity WHERE DeviceID LIKE 'USBSTOR%'");
                foreach (ManagementObject obj in searcher.Get())
                {
                    string name = obj["Name"]?.ToString() ?? "";
                    string id = obj["DeviceID"]?.ToString() ?? "";
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    string vid = ""; string pid = "";
                    // The length check makes sure four characters follow "VID_". For
                    // "USB\VID_0781&PID_5567\123", IndexOf is 4, the length 25 is at least 12, and
                    // Substring(8, 4) gives "0781". Without four characters after the marker, VID
                    // or PID stays empty.
                    if (id.Contains("VID_") && id.Length >= id.IndexOf("VID_") + 8)
                        vid = id.Substring(id.IndexOf("VID_") + 4, 4);
                    if (id.Contains("PID_") && id.Length >= id.IndexOf("PID_") + 8)
                        pid = id.Substring(id.IndexOf("PID_") + 4, 4);
                    list.Add(new ExternalUsbDevice { Name = name, DeviceType = "Almacenamiento USB", DeviceId = id, Vid = vid, Pid = pid });
                }
            }
            catch { }

            try
            {
                // Second pass over all USB devices, filtered so that only external, non-internal
                // devices remain.
                using var pnpSearcher = new ManagementObjectSearcher(
                    "SELECT * FROM Win32_PnPEntity WHERE DeviceID LIKE 'USB\\\\VID_%'");
                foreach (ManagementObject obj in pnpSearcher.Get())
                {
                    string devId = obj["DeviceID"]?.ToString() ?? "";

                    // FILTRO PRINCIPAL: Excluir dispositivos internos detectados al arranque
                    if (_internalDeviceIds.Contains(devId)) continue;

                    // FILTRO INTERFACE: USB\VID_xxxx&PID_xxxx&MI_xx = sub-interfaz de un dispositivo compuesto
                    // Estas no son conexiones reales de dispositivos externos
                    if (devId.Contains("&MI_")) continue;

                    string name = obj["Name"]?.ToString() ?? "";
                    string pnpClass = obj["PNPClass"]?.ToString() ?? "";

                    // FILTRO SECUNDARIO: Excluir por clase PnP
                    if (InternalClasses.Contains(pnpClass))
                        continue;

                    if (string.IsNullOrWhiteSpace(name)) continue;
                    // A PnP entry whose last DeviceID segment already appears inside a USBSTOR
                    // entry's DeviceID is that storage device's USB parent: it is not listed a
                    // second time, but its VID/PID go to the storage entry, whose id has none.
                    var listed = list.FirstOrDefault(d => d.DeviceId.Contains(devId.Split('\\').LastOrDefault() ?? ""));
                    string vid = ""; string pid = "";
                    if (devId.Contains("VID_") && devId.Length >= devId.IndexOf("VID_") + 8)
                        vid = devId.Substring(devId.IndexOf("VID_") + 4, 4);
                    if (devId.Contains("PID_") && devId.Length >= devId.IndexOf("PID_") + 8)
                        pid = devId.Substring(devId.IndexOf("PID_") + 4, 4);
                    // Only the first matching storage entry is updated, and only when it has no
                    // VID yet, so an entry never gets its IDs overwritten by a second parent.
                    if (listed != null)
                    {
                        if (listed.Vid == "") { listed.Vid = vid; listed.Pid = pid; }
                        continue;
                    }
                    // Non-storage devices that pass the filters are kept with their raw PnP class
                    // as their type.
                    list.Add(new ExternalUsbDevice { Name = name, DeviceType = pnpClass, DeviceId = devId, Vid = vid, Pid = pid });
                }
            }
            catch { }
            return list;
        }

        #endregion

        #region Device Watcher

        /// <summary>
        /// Win32_DeviceChangeEvent uses EventType 2 for device arrival and 3 for device removal. If
        /// the watcher cannot start, the error is swallowed and the slots change only through a
        /// refresh or a toggle.
        /// </summary>
        private void StartDeviceWatcher()
        {
            try
            {
                _deviceWatcher = new ManagementEventWatcher(
                    new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 2 OR EventType = 3"));
                _deviceWatcher.EventArrived += OnDeviceChanged;
                _deviceWatcher.Start();
            }
            catch { }
        }

        /// <summary>
        /// Detaching the handler before stopping the watcher means no further events reach this
        /// page. The watcher is disposed and the field set to null.
        /// </summary>
        private void StopDeviceWatcher()
        {
            try
            {
                if (_deviceWatcher != null)
                {
                    _deviceWatcher.EventArrived -= OnDeviceChanged;
                    _deviceWatcher.Stop();
                    _deviceWatcher.Dispose();
                    _deviceWatcher = null;
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs on the WMI event thread, so sleeping here does not block the UI. It rebuilds the
        /// slots, compares each slot's connection state with the state before the refresh, and
        /// handles new connections and disconnections.
        /// </summary>
        private void OnDeviceChanged(object sender, EventArrivedEventArgs e)
        {
            // Small delay to let Windows finish enumeration
            Thread.Sleep(800);

            // Skip auto-disable while a manual EnableUsbPort operation is in progress
            if (_isManuallyEnabling) return;

            // Invoke is synchronous, so the WMI thread waits until the UI work below has finished,
            // and events are handled one at a time.
            Dispatcher.Invoke(() =>
            {
                // Checked again because a manual enable may have started while this call was
                // waiting in the dispatcher queue.
                if (_isManuallyEnabling) return;

                // Snapshot current port states BEFORE refreshing
                var oldStates = _ports.ToDictionary(p => p.PortNumber, p => p.IsConnected);

                // The slot states after this refresh are compared with oldStates, keyed by slot
                // number.
                RefreshPortStates();

                // Detect NEW connections and disconnections
                foreach (var port in _ports)
                {
                    // A slot added by this refresh (more devices than ports) was not connected
                    // before, so its device is handled as a new connection too.
                    oldStates.TryGetValue(port.PortNumber, out var wasConnected);

                    // NEW CONNECTION: port was disconnected, now connected
                    if (!wasConnected && port.IsConnected)
                    {
                        // Logging and history happen for every new connection, before it is
                        // decided whether the device is blocked.
                        LogUsbEvent("Conectado", $"{port.DeviceName} [{port.VidPid}] en Puerto {port.PortNumber}");
                        AddHistoryEntry("Conectado", port.DeviceName, port.VidPid);

                        // Notify user
                        NotifyUsbConnected(port);

                        // Check whitelist if blocking unknown USB is enabled
                        if (BlockUnknownUsb && !IsDeviceInWhitelist(port) && port.IsPortEnabled)
                        {
                            // Block this device immediately
                            port.IsPortEnabled = false;
                            AddHistoryEntry("Bloqueado (no en lista blanca)", port.DeviceName, port.VidPid);
                            LogUsbEvent("Auto-bloqueado", $"Dispositivo no autorizado: {port.DeviceName} [{port.VidPid}]");
                            NotificationService.Instance.ShowWarning(
                                "USB no autorizado",
                                $"{port.DeviceName} no está en la lista blanca y fue bloqueado",
                                8);
                            // The flag above blocks the slot in the UI. A real driver-level
                            // disable is only attempted when the device has an ID.
                            if (!string.IsNullOrEmpty(port.DeviceId))
                                _ = AutoDisablePortAsync(port);
                        }
                        else if (!port.IsPortEnabled && !string.IsNullOrEmpty(port.DeviceId))
                        {
                            // The slot was already blocked, either from the config file or by a
                            // recorded disable, so the device that just arrived is disabled too.
                            _ = AutoDisablePortAsync(port);
                        }
                        else if (port.IsPortEnabled)
                        {
                            // Device is allowed — scan it automatically
                            _ = ScanUsbDeviceAsync(port);
                        }
                    }
                    // NEW DISCONNECTION: port was connected, now disconnected
                    else if (wasConnected && !port.IsConnected)
                    {
                        // The message names the slot only, because the slot's device fields were
                        // already cleared by the refresh.
                        LogUsbEvent("Desconectado", $"Dispositivo removido de Puerto {port.PortNumber}");
                        AddHistoryEntry("Desconectado", "Dispositivo removido", "");
                        NotifyUsbDisconnected();

                        // Clean up polling for drives that are no longer available
                        foreach (var drive in _usbKnownFiles.Keys.ToList())
                        {
                            try
                            {
                                // Only drives whose root has disappeared are dropped from polling.
                                // Other drives that are still mounted keep being watched.
                                if (!Directory.Exists(drive))
                                {
                                    _usbKnownFiles.Remove(drive);
                                }
                            }
                            catch { }
                        }

                        // Also remove from scanned drives so rescanning is possible on reconnect
                        foreach (var drive in _scannedDrives.ToList())
                        {
                            try
                            {
                                // Dropping the root lets ScanUsbDeviceAsync scan this drive again
                                // when it is reinserted.
                                if (!Directory.Exists(drive))
                                {
                                    _scannedDrives.Remove(drive);
                                }
                            }
                            catch { }
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Fire-and-forget disable used by the watcher. On success, the instance path is recorded
        /// and saved so that a later unblock can re-enable the device; failures and exceptions are
        /// swallowed.
        /// </summary>
        private async Task AutoDisablePortAsync(UsbPortDisplay port)
        {
            try
            {
                var (success, instancePath) = await _usbService.DisableUsbPortAsync(port.DeviceId);
                if (success)
                {
                    _disabledDeviceIds[port.PortNumber] = instancePath;
                    SaveBlockedPorts();
                    AddHistoryEntry("Auto-bloqueado", port.DeviceName, port.VidPid);
                }
            }
            catch { }
        }

        /// <summary>
        /// Shown only when the notify checkbox is on. A notification error is swallowed so it
        /// cannot stop the connection handling.
        /// </summary>
        private void NotifyUsbConnected(UsbPortDisplay port)
        {
            if (!NotifyOnConnect) return;
            try
            {
                NotificationService.Instance.ShowInfo(
                    "Dispositivo USB conectado",
                    $"{port.DeviceName}\nPuerto USB {port.PortNumber}",
                    5);
            }
            catch { }
        }

        /// <summary>
        /// Also controlled by the notify checkbox, so one setting covers both connection and
        /// removal notices.
        /// </summary>
        private void NotifyUsbDisconnected()
        {
            if (!NotifyOnConnect) return;
            try
            {
                NotificationService.Instance.ShowInfo(
                    "Dispositivo USB desconectado",
                    "Se ha removido un dispositivo USB",
                    3);
            }
            catch { }
        }

        /// <summary>
        /// Full scan of one removable drive, then quarantine of the infected files, a notification,
        /// and file polling for later copies. The drive is not derived from the slot's device: it
        /// is the first ready removable drive that has not been scanned yet.
        /// </summary>
        private async Task ScanUsbDeviceAsync(UsbPortDisplay port)
        {
            if (!AutoScanEnabled || !port.IsConnected || !port.IsPortEnabled) return;

            // All drive logic, logging, and UI notifications wrapped together — no crash possible
            DriveInfo? usbDrive = null;
            try
            {
                // Drives that are not ready, such as an empty card reader, are skipped.
                var removableDrives = DriveInfo.GetDrives()
                    .Where(d => d.DriveType == DriveType.Removable && d.IsReady)
                    .Where(d => !_scannedDrives.Contains(d.Name))
                    .ToList();

                if (!removableDrives.Any()) return;

                usbDrive = removableDrives.First();
                // Marked as scanned before the await below, so a second connection event arriving
                // meanwhile picks another drive.
                _scannedDrives.Add(usbDrive.Name);

                LogUsbEvent("Escaneo iniciado", $"Escaneando {usbDrive.Name} ({port.DeviceName})");
                AddHistoryEntry("Escaneo USB", port.DeviceName, port.VidPid);
            }
            catch (Exception ex)
            {
                AddHistoryEntry("Error preparando escaneo", ex.Message, "");
                return;
            }

            // usbDrive is non-null here, because every path that leaves it null returns earlier.
            string driveName = usbDrive.Name;
            int threats = 0;
            int scanned = 0;
            JObject? scanResult = null;

            try
            {
                // Sent as {"command":"scan","path":"E:\\"}, where the drive root is the path.
                var command = JsonConvert.SerializeObject(new { command = "scan", path = driveName });
                var response = await _usbService.SendScanCommandAsync(command);
                scanResult = JObject.Parse(response);
                // A missing key counts as 0. If the IPC call or the parse fails, both counts stay
                // 0, so no result branch runs below, but polling still starts.
                threats = (int)(scanResult["threats_found"] ?? 0);
                scanned = (int)(scanResult["files_scanned"] ?? 0);
            }
            catch (Exception ex)
            {
                AddHistoryEntry("Error escaneo IPC", ex.Message, "");
                LogUsbEvent("Error escaneo", ex.Message);
            }

            try
            {
                // The threat count comes from "threats_found". The files to quarantine come
                // separately from "infected_files", so the two numbers can differ.
                if (threats > 0)
                {
                    var infectedFiles = ParseInfectedFiles(scanResult);

                    foreach (var (filePath, threatName) in infectedFiles)
                    {
                        var fName = Path.GetFileName(filePath);
                        AddHistoryEntry("Archivo infectado", $"{fName} → {threatName}", port.VidPid);
                        LogUsbEvent("Archivo infectado", $"{filePath} | Amenaza: {threatName}");
                    }

                    // Files are quarantined one after another; the count returned covers only the
                    // successful ones.
                    int quarantinedCount = await QuarantineInfectedFilesAsync(infectedFiles);

                    var title = $"AMENAZAS en USB — {quarantinedCount} en cuarentena";
                    var message = $"Se detectaron {threats} amenaza(s) en {driveName}\n{quarantinedCount} enviadas a cuarentena, {scanned} archivos escaneados";
                    AddHistoryEntry("Amenaza detectada", $"{threats} amenaza(s) en {driveName} — {quarantinedCount} en cuarentena", port.VidPid);
                    LogUsbEvent("Amenaza detectada", $"{threats} amenazas en {driveName}, {quarantinedCount} en cuarentena");

                    // Passed to the notification so that acting on it opens the quarantine page.
                    Action action = () =>
                    {
                        try { App.AppInstance?.ShowQuarantinePage(); } catch { }
                    };

                    try
                    {
                        NotificationService.Instance.ShowThreat(title, message, action);
                    }
                    catch
                    {
                        // Fallback used when the notification service throws, so the user still
                        // learns about the threats.
                        MessageBox.Show(
                            $"Se detectaron {threats} AMENAZA(S) en el dispositivo USB {driveName}\n{quarantinedCount} archivo(s) enviados a cuarentena.\n\n{scanned} archivos escaneados.",
                            "Amenazas detectadas en USB",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
                else if (scanned > 0)
                {
                    // A scan that reported zero files adds no history entry and shows no
                    // notification.
                    AddHistoryEntry("Escaneo limpio", $"{scanned} archivos en {driveName}", port.VidPid);
                    try
                    {
                        NotificationService.Instance.ShowSuccess(
                            "USB limpio",
                            $"{scanned} archivos escaneados en {driveName}\nNo se encontraron amenazas",
                            5);
                    }
                    catch { }
                }
            }
            catch { }

            // Starts watching the drive even when the scan failed. StartUsbPolling itself checks
            // the auto-scan setting and ignores a drive that is already watched.
            try { StartUsbPolling(driveName); }
            catch { }
        }

        /// <summary>
        /// Extrae nombre de archivo + amenaza de la respuesta JSON del scanner.
        /// Formato: "file.exe (Trojan:Win32/Malgent!Ml)"
        /// </summary>
        private List<(string FilePath, string ThreatName)> ParseInfectedFiles(JObject? scanResult)
        {
            // Splits each entry at its last " (". For "E:\a.exe (X)", the index is 8, the path is
            // "E:\a.exe" and the threat is Substring(10, 12 - 8 - 3) = "X". An entry without this
            // pattern keeps its full text as the path and gets "Unknown" as the threat.
            var result = new List<(string, string)>();
            if (scanResult == null) return result;

            var infectedFiles = scanResult["infected_files"] as JArray;
            if (infectedFiles == null) return result;

            foreach (var item in infectedFiles)
            {
                var str = item.ToString();
                // Format: "path (ThreatName)"
                int parenIdx = str.LastIndexOf(" (");
                // The index must be above 0 so that the path part is not empty, and the text must
                // end with ")" so that the threat name is really enclosed.
                if (parenIdx > 0 && str.EndsWith(")"))
                {
                    var filePath = str.Substring(0, parenIdx);
                    var threat = str.Substring(parenIdx + 2, str.Length - parenIdx - 3);
                    result.Add((filePath, threat));
                }
                else
                {
                    result.Add((str, "Unknown"));
                }
            }

            return result;
        }

        /// <summary>
        /// Quarantines the files one at a time, each through a new IPCClient. Failures and
        /// exceptions are logged and the loop moves on. The return value counts only the successful
        /// requests.
        /// </summary>
        private async Task<int> QuarantineInfectedFilesAsync(List<(string FilePath, string ThreatName)> infectedFiles)
        {
            int quarantined = 0;
            foreach (var (filePath, threatName) in infectedFiles)
            {
                try
                {
                    var ipc = new IPCClient();
                    var resp = await ipc.QuarantineFileAsync(filePath, threatName);
                    if (resp.IsSuccess)
                    {
                        quarantined++;
                        var fileName = Path.GetFileName(filePath);
                        AddHistoryEntry("Cuarentena", $"{fileName} → cuarentena ({threatName})", "");
                        LogUsbEvent("Cuarentena", $"{filePath} enviado a cuarentena | {threatName}");
                    }
                    else
                    {
                        LogUsbEvent("Error cuarentena", $"No se pudo cuarentenar {filePath}: {resp.Message}");
                    }
                }
                catch (Exception ex)
                {
                    LogUsbEvent("Error cuarentena", $"Excepcion al cuarentenar {filePath}: {ex.Message}");
                }
            }
            return quarantined;
        }

        /// <summary>
        /// Inicia monitoreo de archivos en el USB para detectar archivos copiados DESPUÉS del escaneo inicial.
        /// </summary>
        private void StartUsbPolling(string drivePath)
        {
            // Does nothing when auto-scan is off or the drive is already watched, so repeated
            // scans never stack up snapshots for the same drive.
            if (!AutoScanEnabled) return;
            if (_usbKnownFiles.ContainsKey(drivePath)) return;

            try
            {
                // The first snapshot is the baseline: files already on the drive are not scanned
                // again by the poll, only files that appear later.
                var snapshot = SnapshotUsbFiles(drivePath);
                _usbKnownFiles[drivePath] = snapshot;

                if (_usbPollingTimer == null)
                {
                    _usbPollingTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
                    _usbPollingTimer.Tick += UsbPollingTimer_Tick;
                }
                // The single timer serves every watched drive; the tick handler loops over all
                // keys of _usbKnownFiles.
                _usbPollingTimer.Start();
                LogUsbEvent("Monitor archivos", $"Vigilando cambios en {drivePath} (polling cada 5s)");
            }
            catch { }
        }

        /// <summary>
        /// Clears all watched drives together with the timer. A later StartUsbPolling builds new
        /// baselines.
        /// </summary>
        private void StopUsbPolling()
        {
            _usbPollingTimer?.Stop();
            _usbKnownFiles.Clear();
        }

        /// <summary>
        /// Returns the full paths of every file on the drive whose extension is in ScanExtensions,
        /// compared case-insensitively. Errors give a partial or empty set instead of an exception.
        /// </summary>
        private HashSet<string> SnapshotUsbFiles(string drivePath)
        {
            var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // One recursive walk per extension, which makes 25 walks over the drive. The set
                // merges any path that more than one pattern matches.
                foreach (var ext in ScanExtensions)
                {
                    // AttributesToSkip = 0 replaces the default of skipping Hidden and System
                    // entries, so hidden files on the drive are watched too.
                    try
                    {
                        // Folders without access are skipped instead of ending the walk
                        var found = Directory.GetFiles(drivePath, $"*{ext}", new System.IO.EnumerationOptions
                            { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 });
                        foreach (var f in found)
                        {
                            files.Add(f);
                        }
                    }
                    catch (UnauthorizedAccessException) { }
                    catch (DirectoryNotFoundException) { }
                }
            }
            catch { }
            return files;
        }

        /// <summary>
        /// Every 5 seconds, compares each watched drive with its stored snapshot and scans every
        /// watched file that appeared since. It runs on the UI thread because the timer is a
        /// DispatcherTimer.
        /// </summary>
        private async void UsbPollingTimer_Tick(object? sender, EventArgs e)
        {
            if (!AutoScanEnabled) return;

            foreach (var drive in _usbKnownFiles.Keys.ToList())
            {
                try
                {
                    // A drive that was removed stops being watched. When no drives remain, the
                    // timer is stopped at the end of the tick.
                    if (!Directory.Exists(drive))
                    {
                        _usbKnownFiles.Remove(drive);
                        continue;
                    }

                    var currentFiles = SnapshotUsbFiles(drive);
                    var knownFiles = _usbKnownFiles[drive];

                    // Only additions count. For example, known {a, b} and current {b, c} give the
                    // new file c, and the deletion of a does not trigger a scan.
                    var newFiles = currentFiles.Where(f => !knownFiles.Contains(f)).ToList();
                    if (newFiles.Count == 0) continue;

                    // The snapshot is replaced only when new files exist, so deletions alone leave
                    // the old baseline in place.
                    _usbKnownFiles[drive] = currentFiles;

                    LogUsbEvent("Archivos nuevos", $"{newFiles.Count} archivo(s) nuevo(s) en {drive}");

                    int threats = 0;
                    int scanned = 0;
                    int quarantined = 0;
                    var detectedThreats = new List<(string FilePath, string ThreatName)>();

                    foreach (var filePath in newFiles)
                    {
                        try
                        {
                            // A file removed between the snapshot and the scan is skipped and not
                            // counted as scanned.
                            if (!File.Exists(filePath)) continue;
                            scanned++;
                            // Each new file gets its own request, such as
                            // {"command":"scan_realtime","path":"E:\\a.exe"}, and the calls are
                            // awaited one after another.
                            var command = JsonConvert.SerializeObject(new { command = "scan_realtime", path = filePath });
                            var response = await _usbService.SendScanCommandAsync(command);
                            var scanResult = JObject.Parse(response);

                            var status = (scanResult["status"])?.ToString() ?? "";
                            // Only a "status" of exactly "threat" counts. A missing threat name is
                            // recorded as "Desconocido".
                            if (status == "threat")
                            {
                                threats++;
                                var threatName = (scanResult["threat"])?.ToString() ?? "Desconocido";
                                detectedThreats.Add((filePath, threatName));
                                AddHistoryEntry("Archivo infectado", $"{Path.GetFileName(filePath)} → {threatName}", "");
                                LogUsbEvent("Archivo infectado", $"{filePath} | Amenaza: {threatName}");
                            }
                        }
                        catch { }
                    }

                    // Quarantine runs once per drive per tick, after every new file on that drive
                    // has been scanned.
                    if (detectedThreats.Count > 0)
                    {
                        quarantined = await QuarantineInfectedFilesAsync(detectedThreats);
                    }

                    if (threats > 0)
                    {
                        AddHistoryEntry("Amenaza detectada", $"{threats} archivo(s) infectado(s) — {quarantined} en cuarentena", "");
                        Action action = () =>
                        {
                            try { App.AppInstance?.ShowQuarantinePage(); } catch { }
                        };
                        try
                        {
                            NotificationService.Instance.ShowThreat(
                                $"AMENAZA en USB — {quarantined} en cuarentena",
                                $"{threats} de {scanned} archivo(s) infectado(s) copiados al USB\n{quarantined} enviados a cuarentena",
                                action);
                        }
                        catch
                        {
                            MessageBox.Show(
                                $"{threats} archivo(s) infectado(s) detectado(s) al copiar al USB.\n{quarantined} enviados a cuarentena.",
                                "Amenaza en USB",
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                    }
                    else if (scanned > 0)
                    {
                        AddHistoryEntry("Archivos escaneados", $"{scanned} archivo(s) nuevo(s) en USB - Limpio", "");
                        try
                        {
                            NotificationService.Instance.ShowSuccess(
                                "USB: archivos nuevos escaneados",
                                $"{scanned} archivo(s) nuevo(s) analizados - Sin amenazas",
                                4);
                        }
                        catch { }
                    }
                }
                catch { }
            }

            // Once no drive remains, the timer stops; StartUsbPolling starts it again for the next
            // drive.
            if (_usbKnownFiles.Count == 0)
                _usbPollingTimer?.Stop();
        }

        /// <summary>
        /// An empty whitelist or a slot without VID/PID returns false. With block-unknown turned
        /// on, every new device is then blocked.
        /// </summary>
        private bool IsDeviceInWhitelist(UsbPortDisplay port)
        {
            if (_whitelist.Count == 0) return false;

            var vidPid = port.VidPid;
            if (string.IsNullOrEmpty(vidPid)) return false;

            return _whitelist.Any(w => w.VidPid.Equals(vidPid, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Appends one line to a daily file named usb-events-yyyy-MM-dd.log in a logs folder next
        /// to the JSON files. It does nothing when the logging checkbox is off, and write errors
        /// are swallowed.
        /// </summary>
        private void LogUsbEvent(string action, string detail)
        {
            if (!LogUsbEvents) return;
            try
            {
                var logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LORRINIA", "logs");
                Directory.CreateDirectory(logDir);
                var logFile = Path.Combine(logDir, $"usb-events-{DateTime.Now:yyyy-MM-dd}.log");
                // "Error" is checked first and case-sensitively. "Error cuarentena" becomes ERR,
                // "Auto-bloqueado" becomes WRN through "bloqueado", and "Conectado" becomes INF.
                var level = action.Contains("Error") ? "ERR" : (action.Contains("Amenaza") || action.Contains("infectado", StringComparison.OrdinalIgnoreCase) || action.Contains("bloqueado", StringComparison.OrdinalIgnoreCase) || action.Contains("Cuarentena", StringComparison.OrdinalIgnoreCase)) ? "WRN" : "INF";
                // Uses the local time with its UTC offset, for example "2000-01-01 09:30:00.000
                // +01:00".
                var ts = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz");
                var line = $"{ts} [{level}] USB {action}: {detail}{Environment.NewLine}";
                File.AppendAllText(logFile, line);
            }
            catch { }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Runs synchronously and contains no await. It reads the local storage-driver state and
        /// mirrors it in the toggle, the status texts and the status brushes.
        /// </summary>
        private async Task RefreshStatusAsync()
        {
            try
            {
                var usbEnabled = _usbService.IsUsbStorageEnabledLocal();

                // The suppression stops this programmatic change from starting UsbToggle_Checked
                // or UsbToggle_Unchecked.
                _suppressToggleEvents = true;
                UsbToggle.IsChecked = usbEnabled;
                _suppressToggleEvents = false;

                UsbStateText.Text = usbEnabled ? "Habilitado" : "Bloqueado";
                // SetResourceReference keeps the color tied to the theme resource, so the brush
                // follows a later theme change.
                UsbStateText.SetResourceReference(TextBlock.ForegroundProperty,
                    usbEnabled ? "SuccessBrush" : "DangerBrush");
                UsbStatusDot.SetResourceReference(Shape.FillProperty,
                    usbEnabled ? "SuccessBrush" : "DangerBrush");

                UsbStateDetail.Text = usbEnabled ? "almacenamiento USB permitido" : "almacenamiento USB denegado";
                StatusText.Text = usbEnabled
                    ? "Los puertos USB aceptan dispositivos de almacenamiento"
                    : "Los puertos USB bloquean dispositivos de almacenamiento";
            }
            catch (Exception ex)
            {
                StatusText.Text = "Error: " + ex.Message;
            }
        }

        /// <summary>
        /// Enables the storage driver and then re-enables every blocked slot, re-enabling each
        /// slot's recorded device instance through the service first.
        /// </summary>
        private async void UsbToggle_Checked(object sender, RoutedEventArgs e)
        {
            if (_suppressToggleEvents) return;
            // Stops OnDeviceChanged from auto-blocking devices that reappear while they are
            // re-enabled.
            _isManuallyEnabling = true;
            try
            {
                var (success, msg) = await _usbService.EnableUsbStorageAsync();
                if (success)
                {
                    foreach (var port in _ports)
                    {
                        if (!port.IsPortEnabled)
                        {
                            // A port with no recorded instance path is only marked enabled in the
                            // UI; no driver call is made for it.
                            // A device that could not be re-enabled keeps its port blocked and
                            // its instance path saved, so it can be tried again.
                            if (_disabledDeviceIds.TryGetValue(port.PortNumber, out string? path) && !string.IsNullOrEmpty(path))
                            {
                                if (!(await _usbService.EnableUsbPortAsync(path)).Success) continue;
                            }
                            _disabledDeviceIds.Remove(port.PortNumber);
                            port.IsPortEnabled = true;
                        }
                    }
                    SaveBlockedPorts();
                    AddHistoryEntry("Habilitado", "Todos los puertos USB", "");
                    await RefreshStatusAsync();
                    // Gives Windows time to enumerate the re-enabled devices before the slots are
                    // rebuilt.
                    await Task.Delay(1500);
                    RefreshPortStates();
                }
                else
                {
                    // On failure, the toggle is set back to unchecked under suppression, so it
                    // still matches the driver state.
                    MessageBox.Show(msg, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    _suppressToggleEvents = true;
                    UsbToggle.IsChecked = false;
                    _suppressToggleEvents = false;
                }
            }
            finally
            {
                _isManuallyEnabling = false;
            }
        }

        /// <summary>
        /// Asks for confirmation, disables the storage driver, and then blocks every enabled slot,
        /// disabling connected devices individually and recording their instance paths.
        /// </summary>
        private async void UsbToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_suppressToggleEvents) return;
            var confirm = MessageBox.Show(
                "¿Está seguro de que desea deshabilitar los puertos USB de almacenamiento?\n\n" +
                "Los dispositivos como memorias USB y discos externos dejarán de funcionar.\n" +
                "Los periféricos (teclado, ratón, webcam) no se verán afectados.",
                "Confirmar bloqueo USB", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            // Declining puts the toggle back to checked. The suppression prevents this from
            // running UsbToggle_Checked and enabling everything again.
            if (confirm != MessageBoxResult.Yes)
            {
                _suppressToggleEvents = true;
                UsbToggle.IsChecked = true;
                _suppressToggleEvents = false;
                return;
            }

            var (success, msg) = await _usbService.DisableUsbStorageAsync();
            if (success)
            {
                foreach (var port in _ports)
                {
                    if (port.IsPortEnabled)
                    {
                        if (port.IsConnected && !string.IsNullOrEmpty(port.DeviceId))
                        {
                            // Only a disable that succeeded records an instance path. Without one,
                            // a later unblock has no device to re-enable through the service.
                            var (disOk, disPath) = await _usbService.DisableUsbPortAsync(port.DeviceId);
                            if (disOk) _disabledDeviceIds[port.PortNumber] = disPath;
                        }
                        // The slot is marked blocked whether or not a device was disabled, so a
                        // device plugged in later is disabled by OnDeviceChanged.
                        port.IsPortEnabled = false;
                    }
                }
                SaveBlockedPorts();
                AddHistoryEntry("Bloqueado", "Todos los puertos USB", "");
                await RefreshStatusAsync();
                // Rebuilds the slots, which now all read as blocked.
                RefreshPortStates();
            }
            else
            {
                MessageBox.Show(msg, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                _suppressToggleEvents = true;
                UsbToggle.IsChecked = true;
                _suppressToggleEvents = false;
            }
        }

        /// <summary>
        /// Manual refresh of the slot contents. It does not compare old and new states, so it
        /// raises no connection events.
        /// </summary>
        private void RefreshDevices_Click(object sender, RoutedEventArgs e)
        {
            RefreshPortStates();
        }

        #endregion

        #region Whitelist

        /// <summary>
        /// Adds a whitelist entry from the two text boxes, rejecting empty input and duplicates,
        /// then saves the list and resets both boxes to their placeholders.
        /// </summary>
        private void AddWhitelist_Click(object sender, RoutedEventArgs e)
        {
            var vidPid = TxtWhitelistVidPid.Text.Trim();
            var name = TxtWhitelistName.Text.Trim();
            // The placeholder counts as no input. The text is not checked against any VID:PID
            // format.
            if (vidPid == "VID:PID" || string.IsNullOrWhiteSpace(vidPid))
            {
                MessageBox.Show("Ingrese un VID:PID válido (ej. 0781:5567)", "Datos requeridos",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Without a name, the VID:PID itself is shown as the name.
            if (name == "Nombre del dispositivo") name = vidPid;

            // Duplicates are found case-insensitively, so "0781:5567" and "0781:5567" in another
            // case count as the same entry.
            if (_whitelist.Any(w => w.VidPid.Equals(vidPid, StringComparison.OrdinalIgnoreCase)))
            {
                MessageBox.Show("Este dispositivo ya está en la lista blanca.", "Duplicado",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            _whitelist.Add(new WhitelistEntry { Name = name, VidPid = vidPid });
            SaveWhitelist();
            UpdateWhitelistCount();
            AddHistoryEntry("Lista blanca +", name, vidPid);
            TxtWhitelistVidPid.Text = "VID:PID";
            TxtWhitelistName.Text = "Nombre del dispositivo";
        }

        /// <summary>
        /// The button's Tag carries the VID:PID. This lookup compares exactly, unlike the
        /// case-insensitive duplicate check used when adding.
        /// </summary>
        private void RemoveWhitelist_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string vidPid)
            {
                var entry = _whitelist.FirstOrDefault(w => w.VidPid == vidPid);
                if (entry != null)
                {
                    _whitelist.Remove(entry);
                    SaveWhitelist();
                    UpdateWhitelistCount();
                    AddHistoryEntry("Lista blanca -", entry.Name, vidPid);
                }
            }
        }

        /// <summary>
        /// Replaces the in-memory list with the file contents. A missing or unreadable file leaves
        /// the list empty, and the count label is updated in every case.
        /// </summary>
        private void LoadWhitelist()
        {
            _whitelist.Clear();
            try
            {
                if (File.Exists(WhitelistPath))
                {
                    var json = File.ReadAllText(WhitelistPath);
                    var entries = JsonConvert.DeserializeObject<List<WhitelistEntry>>(json);
                    if (entries != null)
                    {
                        foreach (var en in entries) _whitelist.Add(en);
                    }
                }
            }
            catch { }
            UpdateWhitelistCount();
        }

        /// <summary>
        /// Overwrites the whole file with the current list. Write errors are swallowed.
        /// </summary>
        private void SaveWhitelist()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(WhitelistPath)!);
                File.WriteAllText(WhitelistPath, JsonConvert.SerializeObject(_whitelist.ToList(), Newtonsoft.Json.Formatting.Indented));
            }
            catch { }
        }

        /// <summary>
        /// Shows the number of whitelist entries in WhitelistCountText.
        /// </summary>
        private void UpdateWhitelistCount()
        {
            WhitelistCountText.Text = _whitelist.Count.ToString();
        }

        #endregion

        #region Event History

        /// <summary>
        /// Adds a history entry from any thread. It inserts the entry at the top, trims the list
        /// and saves it.
        /// </summary>
        private void AddHistoryEntry(string eventType, string deviceName, string vidPid)
        {
            // Ensure UI thread access
            if (!Dispatcher.CheckAccess())
            {
                // Invoke waits for the UI thread, so the entry exists by the time the caller
                // continues.
                Dispatcher.Invoke(() => AddHistoryEntry(eventType, deviceName, vidPid));
                return;
            }

            var entry = new UsbHistoryEntry
            {
                Timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                Event = eventType,
                DeviceName = deviceName,
                VidPid = vidPid
            };
            // With 200 entries present, inserting one makes 201, and the oldest entry, now last,
            // is removed.
            _history.Insert(0, entry);
            while (_history.Count > 200) _history.RemoveAt(_history.Count - 1);
            SaveHistory();
        }

        /// <summary>
        /// Reloads the history from the file, replacing the list on screen.
        /// </summary>
        private void RefreshHistory_Click(object sender, RoutedEventArgs e)
        {
            LoadHistory();
        }

        /// <summary>
        /// Clears the list and saves the empty list only after the user confirms with Yes.
        /// </summary>
        private void ClearHistory_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("¿Limpiar todo el historial USB?", "Confirmar",
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                _history.Clear();
                SaveHistory();
            }
        }

        /// <summary>
        /// Loads the entries in file order, which is newest first, because they were saved in that
        /// order. The 200-entry cap is only enforced on the next insert.
        /// </summary>
        private void LoadHistory()
        {
            _history.Clear();
            try
            {
                if (File.Exists(HistoryPath))
                {
                    var json = File.ReadAllText(HistoryPath);
                    var entries = JsonConvert.DeserializeObject<List<UsbHistoryEntry>>(json);
                    if (entries != null)
                    {
                        foreach (var en in entries) _history.Add(en);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes the full list on every change. Write errors are swallowed.
        /// </summary>
        private void SaveHistory()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(HistoryPath)!);
                File.WriteAllText(HistoryPath, JsonConvert.SerializeObject(_history.ToList(), Newtonsoft.Json.Formatting.Indented));
            }
            catch { }
        }

        #endregion

        #region Config

        /// <summary>
        /// Saves on every checkbox change once loading has finished, so the Save button below only
        /// adds a confirmation message.
        /// </summary>
        private void ConfigCheckbox_Changed(object sender, RoutedEventArgs e)
        {
            if (!_configLoaded) return;
            SaveConfig();
        }

        /// <summary>
        /// Saves immediately and confirms; SaveConfig swallows its own errors, so the message
        /// appears even when the write fails.
        /// </summary>
        private void SaveConfig_Click(object sender, RoutedEventArgs e)
        {
            SaveConfig();
            MessageBox.Show("Configuración guardada correctamente.", "Guardado",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Applies the saved checkbox values. A missing key leaves its checkbox as it is.
        /// </summary>
        private void LoadConfig()
        {
            try
            {
                if (File.Exists(ConfigPath))
                {
                    var json = File.ReadAllText(ConfigPath);
                    var cfg = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
                    if (cfg != null)
                    {
                        // A value that cannot be converted throws, and the catch then leaves this
                        // and the remaining checkboxes unchanged.
                        if (cfg.TryGetValue("notify_on_connect", out var v1)) ChkNotifyOnConnect.IsChecked = Convert.ToBoolean(v1);
                        if (cfg.TryGetValue("auto_scan_usb", out var v2)) ChkAutoScanUsb.IsChecked = Convert.ToBoolean(v2);
                        if (cfg.TryGetValue("block_unknown_usb", out var v3)) ChkBlockUnknownUsb.IsChecked = Convert.ToBoolean(v3);
                        if (cfg.TryGetValue("log_usb_events", out var v4)) ChkLogUsbEvents.IsChecked = Convert.ToBoolean(v4);
                    }
                }
            }
            catch { }
            // Set even after an error, so that later checkbox changes are saved.
            _configLoaded = true;
        }

        /// <summary>
        /// Merges the four checkbox keys into the existing config file, so "blocked_ports" and
        /// "disabled_device_ids" written by SaveBlockedPorts are kept.
        /// </summary>
        private void SaveConfig()
        {
            try
            {
                var cfg = File.Exists(ConfigPath)
                    ? JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(ConfigPath)) ?? new Dictionary<string, object>()
                    : new Dictionary<string, object>();
                // An indeterminate checkbox is saved as false, which matches how the properties at
                // the top of the class read it.
                cfg["notify_on_connect"] = ChkNotifyOnConnect.IsChecked ?? false;
                cfg["auto_scan_usb"] = ChkAutoScanUsb.IsChecked ?? false;
                cfg["block_unknown_usb"] = ChkBlockUnknownUsb.IsChecked ?? false;
                cfg["log_usb_events"] = ChkLogUsbEvents.IsChecked ?? false;
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
                File.WriteAllText(ConfigPath, JsonConvert.SerializeObject(cfg, Newtonsoft.Json.Formatting.Indented));
            }
            catch { }
        }



        #endregion
    }
}
