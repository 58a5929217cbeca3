/*
 * Part of the controller that lays PDF form fields over the page images and drives an Android
 * tablet over adb. Checkbox and text-box controls are created on the viewer canvas and registered
 * in dictionaries keyed by their field objects. Their event handlers update those field objects,
 * mirror the change to the client document and text windows and raise the value-changed callbacks.
 * The adb members share m_ip and the reset timestamp. DoResetApp calls ResetAdbServer,
 * GetConnectedAndroidDevices, DoPortForwarding and DoTabletScreenAction in that order to bring the
 * tablet app back to a known state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Security.Permissions;
using System.Security;
using System.Windows.Threading;
using log4net;

using PDFSigningApp.Interfaces;
using PDFSigningApp.Classes;
using PDFSigningApp.Primitives;
using Newtonsoft.Json.Linq;
using PDFSigningApp.Classes.PdfScan;
using RegawMOD.Android;
using SharpAdbClient;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Drawing;
using System.Windows.Forms.Integration;
using System.Windows.Media.Animation;
using SharpAdbClient.Exceptions;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace PDFSigningApp
{
	public partial class Controller : UserControl, IController
	{
		/// <summary>
		/// Builds one WPF CheckBox per field of the group and registers it in both lookup
		/// dictionaries. Dictionary.Add throws on a field object that is already registered, so a
		/// group must not be created twice without clearing those maps. A field whose page has no
		/// entry in m_page2pic throws KeyNotFoundException.
		/// </summary>
		private void CheckBoxGroupCreate(CheckBoxGroup chkGroup)
        {
            foreach (CheckBoxFieldPosition checkFieldPosition in chkGroup.Fields)
            {
                CheckBox checkBox = new CheckBox()
                {
                    Width = checkFieldPosition.Width,
                    Height = checkFieldPosition.Height,
                    TabIndex = checkFieldPosition.TabIndex
                };
                // Field coordinates are relative to their page image, so the image's canvas offset
                // is added. For example, a page at Left 0 and Top 1200 with X1 40 and Y1 85 places
                // the box at 40, 1285.
                double left = Canvas.GetLeft(this.m_page2pic[checkFieldPosition.Page]);
                double top = Canvas.GetTop(this.m_page2pic[checkFieldPosition.Page]);
                this.pnlViewer.Children.Add(checkBox);
                Canvas.SetLeft(checkBox, left + checkFieldPosition.X1);
                Canvas.SetTop(checkBox, top + checkFieldPosition.Y1);
                Canvas.SetRight(checkBox, left + checkFieldPosition.X2);
                Canvas.SetBottom(checkBox, top + checkFieldPosition.Y2);
                checkBox.IsChecked = checkFieldPosition.IsChecked;
                checkBox.Tag = checkFieldPosition;
                checkBox.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(232, byte.MaxValue, 224));
                checkBox.Padding = new Thickness(0.0);
                // Handlers are attached before IsChecked is set again elsewhere, so later
                // programmatic changes reach them.
                this.CheckBoxSetClick(checkBox);
                // These two maps let the Checked and Unchecked handlers find sibling widgets and
                // the owning group from the field stored in Tag.
                this.m_checkBoxField2CheckBox.Add(checkFieldPosition, checkBox);
                this.m_checkBoxField2CheckBoxGroup.Add(checkFieldPosition, chkGroup);
                // Queued at ContextIdle, so it runs after the pending higher-priority dispatcher
                // work on this thread. The captured checkBox is read at that later time, and a
                // null client document window simply skips the call.
                this.Dispatcher.BeginInvoke(() => this.m_clientDocWindow?.AddCheckBox(checkFieldPosition.ID, Canvas.GetLeft(checkBox), Canvas.GetTop(checkBox), checkBox.Width, checkBox.Height, chkGroup.Name, checkFieldPosition.IsChecked), DispatcherPriority.ContextIdle);
            }
        }
        
        /// <summary>
        /// Wires a form text box so that edits update its TextFieldPosition and are mirrored to the
        /// client document and text windows.
        /// </summary>
        private void EditTextSetClick(TextBox textFieldButton, Guid textFieldID)
        {
            textFieldButton.GotFocus += (o, e) =>
            {
                // Scroll events are turned off while focus moves to the field, and
                // EnableScrollerWithDelay is called at the end of this handler.
                this.m_enableEmitScrollEvents = false;
                // Outside alt mode the client document window is shown whenever a field gains
                // focus.
                if (!m_isAltMode)
                    this.m_clientDocWindow.Show();
                this.m_clientTextWindow.Show(textFieldButton.Text);
                this.EnableScrollerWithDelay();
            };

            textFieldButton.TextChanged += (o, e) =>
            {
                // Programmatic text loads can set the read-only flag or the field's EventLock, so
                // those changes are not treated as user edits.
                if (m_isReadonlyTextBox)
                    return;

                if (((TextFieldPosition)textFieldButton.Tag).EventLock)
                    return;

                // First throws InvalidOperationException if no registered field has this ID.
                var textFieldPosition = this.m_textField2Button.First(a => a.Key.ID.Equals(textFieldID)).Key;
                textFieldPosition.Text = textFieldButton.Text;
                textFieldPosition.IsModified = true;
                // The field object is always updated, but the client windows and the
                // OnTextFieldValueChanged callback are only updated while the control is IDLE.
                // Edits made during loading stay in the model but are not sent.
                if (this.m_controlStatus == ControlStatus.IDLE)
                {
                    this.m_clientTextWindow.SetText(textFieldPosition.Text);
                    this.m_clientDocWindow.SetText(textFieldPosition.ID, textFieldPosition.Text);
                    OnTextFieldValueChanged?.Invoke(textFieldPosition.Name, textFieldPosition.Text);
                }
                else
                {
                    log.Warn("Document is still loading, ignoring text change...");
                }
            };

            textFieldButton.LostFocus += (o, e) =>
            {
                // On leaving the field the text window is hidden and the final text is pushed once
                // more, again only when IDLE.
                this.m_clientTextWindow.Hide();
                var textFieldPosition = textFieldButton.Tag as TextFieldPosition;
                if (this.m_controlStatus == ControlStatus.IDLE)
                    this.m_clientDocWindow.SetText(textFieldPosition.ID, textFieldPosition.Text);
            };
        }
        
        /// <summary>
        /// Gives the checkboxes of a group radio-button behaviour: checking one subname unchecks
        /// every other subname in the same group.
        /// </summary>
        private void CheckBoxSetClick(CheckBox checkBox)
        {
            // When ClientOnlyCheckBoxFields is set, local mouse clicks do not reach the box.
            // Programmatic IsChecked changes still raise the handlers below.
            checkBox.IsHitTestVisible = !AppSettingsData.ClientOnlyCheckBoxFields;
            checkBox.Checked += (o, e) =>
            {
                if (this.m_isReadonlyCheckBox)
                    return;

                if (!m_isAltMode)
                    this.m_clientDocWindow.Show();

                var checkFieldPosition = checkBox.Tag as CheckBoxFieldPosition;
                checkFieldPosition.IsModified = true;
                var checkBoxGroup = this.m_checkBoxField2CheckBoxGroup[checkFieldPosition];
                // Setting IsChecked to false on a sibling that was checked raises that sibling's
                // Unchecked handler. That handler marks it modified, sends false to the client and
                // raises the callback with an empty value.
                foreach (var checkBoxField in checkBoxGroup.Fields.Where(a => a.Subname != checkFieldPosition.Subname))
                {
                    this.m_checkBoxField2CheckBox[checkBoxField].IsChecked = false;
                    checkBoxField.IsChecked = false;
                }
                // Several widgets can share one subname. For example, with subnames Yes, Yes and
                // No, checking one Yes checks both Yes boxes and clears No.
                foreach (var checkBoxField in checkBoxGroup.Fields.Where(a => a.Subname == checkFieldPosition.Subname))
                {
                    this.m_checkBoxField2CheckBox[checkBoxField].IsChecked = true;
                    checkBoxField.IsChecked = true;
                }
                // Only the field that raised the event is reported to the client document window.
                // Siblings report through their own handlers when their value changes.
                this.m_clientDocWindow.SetCheckBoxValue(checkFieldPosition.ID, true);
                OnCheckBoxFieldValueChanged?.Invoke(checkBoxGroup.Name, checkFieldPosition.Subname);
            };

            checkBox.Unchecked += (o, e) =>
            {
                if (!m_isAltMode)
                    this.m_clientDocWindow.Show();

                var checkFieldPosition = (o as CheckBox).Tag as CheckBoxFieldPosition;
                checkFieldPosition.IsChecked = false;
                checkFieldPosition.IsModified = true;
                this.m_clientDocWindow.SetCheckBoxValue(checkFieldPosition.ID, false);

                var checkBoxGroup = this.m_checkBoxField2CheckBoxGroup[checkFieldPosition];
                // Clears every widget that shares the subname, so the matching boxes always change
                // together.
                foreach (var checkBoxField in checkBoxGroup.Fields.Where(a => a.Subname == checkFieldPosition.Subname))
                {
                    this.m_checkBoxField2CheckBox[checkBoxField].IsChecked = false;
                    checkBoxField.IsChecked = false;
                }
                OnCheckBoxFieldValueChanged?.Invoke(checkFieldPosition.Name, string.Empty);
            };
        }

        /// <summary>
        /// Tears down native, window, camera and connection resources when the control leaves the
        /// visual tree. If NoControlUnload is set, nothing is released and all subscriptions stay
        /// in place.
        /// </summary>
        private void UserControl_Unloaded(object sender, System.Windows.RoutedEventArgs a)
        {
            log.Info("User control unloaded");

            if (AppSettingsData.NoControlUnload)
                return;

            this.pdf2ImgService.FreeLibrary();
            this.m_clientDocWindow?.Close();
            this.m_clientSigWindow?.Close();
            this.m_clientTextWindow?.Close();
            this.m_clientCamera?.CloseCamera();
            this.m_clientConnection?.Disconnect();
            this.m_clientSigWindow?.ClearEventHandlers();
            this.m_clientTextWindow?.ClearEventHandlers();
            this.m_clientCamera?.ClearEventHandlers();
            // The mouse and progress handlers are detached last, after the services have been shut
            // down.
            this.ClearWorkingFiles();

            this.pnlViewer.MouseLeftButtonDown -= this.PnlViewer_MouseLeftButtonDown;
            this.pnlViewer.MouseMove -= this.PnlViewer_MouseMove;
            this.pnlViewer.MouseLeftButtonUp -= this.PnlViewer_MouseLeftButtonUp;

            this.pdf2ImgService.SignatureProgress -= this.NotifyProgress;
        }

        /// <summary>
        /// Forwards the progress of the PDF service unchanged to the public OnProgressChanged
        /// event.
        /// </summary>
        private void NotifyProgress(int current, int total, string type)
        {
            OnProgressChanged?.Invoke(current, total, type);
        }

        /// <summary>
        /// Pairs with the unsubscribe in UserControl_Unloaded, so progress is delivered only while
        /// the control is loaded.
        /// </summary>
        private void UserControl_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            this.pdf2ImgService.SignatureProgress += this.NotifyProgress;
        }

        /// <summary>
        /// Reconfigures log4net at runtime from an embedded XML template, with level substituted
        /// into the root logger. The level must be a log4net level name such as DEBUG or INFO.
        /// </summary>
        public void ForceLog(string level)
        {
            // Only the %LEVEL% token is replaced here. The other % sequences are log4net pattern
            // syntax expanded by log4net itself, and the rolling file gets a date suffix per day
            // under the APPDATA folder.
            var template = @"<log4net>
                            <appender name = 'EventLogAppender' type='log4net.Appender.EventLogAppender' >
                            <applicationName value = 'PDFSigningApp'/>
                            <layout type = 'log4net.Layout.PatternLayout'>
                                <conversionPattern value ='%date %-5level %c [%M] - %message%newline'/>
                            </layout>
                            </appender>
                            <appender name='ConsoleLogAppender' type='log4net.Appender.ConsoleAppender'>
                            <layout type = 'log4net.Layout.PatternLayout'>
                                <conversionPattern value ='%date %-5level %c [%M] - %message%newline'/>
                            </layout>
                            </appender>
                            <appender name='RollingFileAppender' type='log4net.Appender.RollingFileAppender'>
                                <file type = 'log4net.Util.PatternString' value = '%env{APPDATA}\PDFSignApp\log' />
                                <appendToFile value = 'true' />
                                <rollingStyle value = 'Date' />
                                <datePattern value = '_yyyy.MM.dd.TXT' />
                                <staticLogFileName value = 'false' />
                                <layout type = 'log4net.Layout.PatternLayout' >
                                   <conversionPattern value = '%date %-5level %c [%M] - %message%newline' />
                                </layout >
                            </appender >
                            <root>
                                <level value='%LEVEL%' />
                                <appender-ref ref='EventLogAppender' />
                                <appender-ref ref='RollingFileAppender' />
                                <appender-ref ref='ConsoleLogAppender' />
                            </root>
                         </log4net>";

            var config = template.Replace("%LEVEL%", level);

            // The config is encoded as ASCII, so any non-ASCII character in level becomes '?'.
            using (var memoryStream = new MemoryStream(Encoding.ASCII.GetBytes(config)))
            {
                log4net.Config.XmlConfigurator.Configure(memoryStream);
                log.Info("logging started.");
            }
        }

        /// <summary>
        /// Saves the scroll position when the viewer leaves the tree, so scrollVwr_Loaded can
        /// restore it when the viewer is loaded again.
        /// </summary>
        private void scrollVwr_Unloaded(object sender, RoutedEventArgs e)
        {
            m_currentVerticalOffset = this.scrollVwr.VerticalOffset;
        }

        private void scrollVwr_Loaded(object sender, RoutedEventArgs e)
        {
            this.scrollVwr.ScrollToVerticalOffset(m_currentVerticalOffset);
        }

        /// <summary>
        /// Creates adb port forwards for the chosen device, or for the first connected device when
        /// device is null or empty. Returns false if the device cannot be found, if any fallback
        /// forward fails, or on any unexpected exception.
        /// </summary>
        public bool DoPortForwarding(String device, Dictionary<Int32, Int32> portPairs)
        {
            try
            {
                if (AndroidController.Instance == null)
                {
                    log.Error("Failed to detect adb resources");
                    return false;
                }

                if (portPairs == null)
                {
                    // With no pairs given, a single forward is made from the local port one above
                    // Adb.AdbPort to device port 8777.
                    portPairs = new Dictionary<Int32, Int32>();
                    log.Debug(string.Format("No ports provided, using default: {0} to 8777", Adb.AdbPort + 1));
                    portPairs.Add(Adb.AdbPort + 1, 8777);
                }

                log.Debug("DoPortForwarding, device: " + device);

                Device connectedDevice = null;
                if (!string.IsNullOrEmpty(device))
                {
                    // A serial that is not in the connected list leaves connectedDevice null, and
                    // the method returns false below.
                    DeviceInfo deviceInfo = this.GetConnectedAndroidDevices().FirstOrDefault(d => d.SerialNumber == device);
                    if (deviceInfo != null)
                    {
                        connectedDevice = new Device() { SerialNumber = deviceInfo.SerialNumber };
                    }
                }
                else
                {
                    var d = this.GetConnectedAndroidDevices().FirstOrDefault();
                    if (d != null)
                    {
                        connectedDevice = new Device() { SerialNumber = d.SerialNumber };
                    }
                }

                if (connectedDevice == null)
                {
                    log.Error("The device is not connected, device: " + device);
                    return false;
                }

                bool ret = true;

                foreach (KeyValuePair<Int32, Int32> portPair in portPairs)
                {
                    log.Debug(string.Format("Forwarding port: {0} to {1}", portPair.Key, portPair.Value));
                    try
                    {
                        var ip = m_ip;
                        // The adb server host is m_ip, or loopback when it is unset.
                        if (String.IsNullOrEmpty(ip)) ip = "127.0.0.1";
                        var client = SharpAdbClient.Factories.AdbClientFactory.Invoke(new DnsEndPoint(ip, Adb.AdbPort));
                        var ports = client.ListForward(new DeviceData() {Serial = connectedDevice.SerialNumber });
                        // ListForward returns entries for other devices as well, so the serial is
                        // compared together with the local and remote port specs.
                        bool exists = ports.Any(f => f.SerialNumber == connectedDevice.SerialNumber && f.Local == string.Format("tcp:{0}", portPair.Key) && f.Remote == string.Format("tcp:{0}", portPair.Value));
                        // An identical forward of this device that already exists is left alone
                        // and does not count as a failure; adb lists every device's forwards.
                        if (exists)
                            continue;
                        client.CreateForward(new DeviceData() { Serial = connectedDevice.SerialNumber }, string.Format("tcp:{0}", portPair.Key), string.Format("tcp:{0}", portPair.Value),false);
                        // On success the fallback below is skipped. Any exception from the client
                        // path falls through to Adb.PortForward instead.
                        continue;
                    }
                    catch
                    {
                    }

                    // Only a failure of this fallback marks the overall result false. Later pairs
                    // are still tried.
                    if (Adb.PortForward(connectedDevice, portPair.Key, portPair.Value))
                    {
                        log.Debug(string.Format("Successfully forwarded port: {0} to {1}, for device: {2}", portPair.Key, portPair.Value, connectedDevice.SerialNumber));
                    }
                    else
                    {
                        log.Error(string.Format("Failed in forwarding port: {0} to {1}", portPair.Key, portPair.Value));
                        ret = false;
                    }
                }

                log.Debug(string.Format("Forwarding result: {0}", ret));
                return ret;
            }
            catch (Exception ex)
            {
                log.Error(ex);
                return false;
            }
        }
        
        /// <summary>
        /// Restarts the adb server after installing the adb key files into the user's .android
        /// folder. Returns true without doing anything if the last successful reset was less than a
        /// minute ago.
        /// </summary>
        public bool ResetAdbServer()
        {
            try
            {
                // The timestamp is set only at the end of a successful run, so a failed reset is
                // not throttled.
                if (DateTime.Now - m_lastSuccessfullAdbReset<TimeSpan.FromMinutes(1)) return true;

                log.Debug("ResetAdbServer");
                Adb.ExecuteAdbCommandNoReturn(Adb.FormAdbCommand("kill-server"));

                // Both ways of resolving the user profile are tried, and Distinct collapses them
                // when they point to the same folder.
                string[] folders = new List<string>()
                {
                    System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),".android"),
                    System.IO.Path.Combine(Environment.GetEnvironmentVariable("userprofile"),".android")
                }.Distinct().ToArray();
                
                foreach (string folder in folders)
                {
                    log.Debug("Guess - android folder is in: " + folder);
                    if (!Directory.Exists(folder))
                        Directory.CreateDirectory(folder);
                    string pathADBKey = Path.Combine(folder, "adbkey");
                    string pathADBKeyPub = Path.Combine(folder, "adbkey.pub");

                    // A configured key file is used only if it exists; otherwise the embedded
                    // resource is written. Either way any existing key is overwritten.
                    if (!string.IsNullOrEmpty(AppSettingsData.CustomAdbKey) && File.Exists(AppSettingsData.CustomAdbKey))
                    {
                        log.Debug("Writing custom ADB key to: " + pathADBKey);
                        File.Copy(AppSettingsData.CustomAdbKey, pathADBKey, true);
                    }
                    else
                    {
                        log.Debug("Writing default ADB key to: " + pathADBKey);
                        File.WriteAllBytes(pathADBKey, PDFSigningApp.Properties.Resources.adbkey);
                    }
                    if (!string.IsNullOrEmpty(AppSettingsData.CustomAdbKeyPub) && File.Exists(AppSettingsData.CustomAdbKeyPub))
                        File.Copy(AppSettingsData.CustomAdbKeyPub, pathADBKeyPub, true);
                    else
                        File.WriteAllBytes(pathADBKeyPub, PDFSigningApp.Properties.Resources.adbkey_pub);
                }
                // The server is started only after the key files are in place, so the new server
                // reads the new keys.
                Adb.ExecuteAdbCommandNoReturn(Adb.FormAdbCommand("start-server"));

                m_lastSuccessfullAdbReset = DateTime.Now;
                return true;
            }
            catch (Exception ex)
            {
                log.Error(ex);
                return false;
            }
        }

        public bool HasConnectedDevices()
        {
            // Delegates to AndroidController and sends its diagnostic messages to the debug log.
            return AndroidController.Instance.HasConnectedDevices(msg => log.Debug(msg));
        }

        /// <summary>
        /// Brings the tablet app back to a running state on the chosen or first device. Returns
        /// false if the adb reset fails, no device matches, or the device does not come back online
        /// after a reboot.
        /// </summary>
        public bool DoResetApp(String device)
        {
            try
            {
                log.Debug("Device: " + device);

                Device connectedDevice = null;
                DeviceInfo deviceInfo = null;

                // This may be a no-op that returns true when a reset already ran within the last
                // minute.
                bool adbServerReset = ResetAdbServer();
                if (!adbServerReset)
                    return false;

                DeviceInfo[] connectedDevices = this.GetConnectedAndroidDevices();
                log.Debug(string.Format("Connected android devices: {0}", connectedDevices != null ? connectedDevices.Length : 0));
                if (!string.IsNullOrEmpty(device))
                {
                    log.Debug("Taking device with serial number: " + device + "...");
                    // A requested serial that is not connected leaves deviceInfo null, and the
                    // method fails below.
                    deviceInfo = connectedDevices.FirstOrDefault(d => d.SerialNumber == device);
                }
                else if (connectedDevices.Any())
                {
                    log.Debug("Taking first device...");
                    deviceInfo = connectedDevices.First();
                }

                if (deviceInfo == null)
                {
                    log.Error("Failure, no device with serial number: " + device);
                    return false;
                }

                log.Debug("DoResetApp, found device with serial number: " + deviceInfo.SerialNumber);
                connectedDevice = new Device() { SerialNumber = deviceInfo.SerialNumber };

                // An offline device is asked to reconnect before any shell command is sent to it.
                if (deviceInfo.State == "offline")
                {
                    log.Debug("Device with serial number: " + deviceInfo.SerialNumber + " is in offline state, reconnecting...");
                    AdbCommand reconectAdbCommand = Adb.FormAdbCommand(connectedDevice, "reconnect", "offline");
                    Adb.ExecuteAdbCommand(reconectAdbCommand);
                }

                AdbCommand grepCommand = Adb.FormAdbShellCommand(connectedDevice, false, "ps | grep syraropos");
                string result = Adb.ExecuteAdbCommand(grepCommand);
                // Empty grep output means no matching process, so the tablet is rebooted and
                // waited on instead of being restarted in place.
                if (String.IsNullOrWhiteSpace(result))
                {
                    log.Warn("Detected that the application is not running, rebooting tablet...");
                    AdbCommand rebootDeviceCommand = Adb.FormAdbShellCommand(connectedDevice, false, "reboot");
                    Adb.ExecuteAdbCommand(rebootDeviceCommand);
                    log.Debug("Waiting for device: " + device + "...");
                    AdbCommand waitCommand = Adb.FormAdbCommand("wait-for-device");
                    // The wait is bounded by the timeout passed to WithTimeout, and the exit code
                    // is ignored. The online check below decides success.
                    waitCommand = waitCommand.WithTimeout(100000);
                    Adb.ExecuteAdbCommandReturnExitCode(waitCommand);
                    log.Debug("Detected connected device: " + device);
                    // After the reboot the same device must be back online.
                    connectedDevice = AndroidController.Instance.GetConnectedDevices(log.Debug).FirstOrDefault(d => d.SerialNumber == deviceInfo.SerialNumber && d.State == RegawMOD.Android.DeviceState.ONLINE);
                    if (connectedDevice == null)
                    {
                        log.Error("Something went wrong, device is empty");
                        return false;
                    }
                }
                else
                {
                    log.Debug("Detected that the application is in running state.");
                }

                // Called with null pairs, so the default forward is made. Its result is not
                // checked, and the reset continues even if forwarding fails.
                DoPortForwarding(connectedDevice.SerialNumber, null);

                try
                {
                    // Runs with the shell flag set to true, and any exception is only logged so
                    // the reset goes on.
                    var stopMediaServerCommand = Adb.FormAdbShellCommand(connectedDevice, true, "ps", "|", "grep mediaserver", "|", "awk '{print $2}'", "|", "xargs kill");
                    Adb.ExecuteAdbCommandNoReturn(stopMediaServerCommand);
                }
                catch (Exception ex)
                {
                    log.Error(ex);
                }

                // The app is force-stopped and then started, so it restarts even if it was already
                // running.
                var forceStopCommand = Adb.FormAdbShellCommand(connectedDevice, false, "am", "force-stop", "com.syraro.www.syraropos");
                Adb.ExecuteAdbCommandNoReturn(forceStopCommand);

                var startCommand = Adb.FormAdbShellCommand(connectedDevice, false, "am", "start", "-n", "com.syraro.www.syraropos/.ClientDocWindow");
                Adb.ExecuteAdbCommandNoReturn(startCommand);

                // Passes the resolved device, so the screen action targets the same tablet instead
                // of the first connected one.
                DoTabletScreenAction(true, connectedDevice);

                log.Debug("Synchronizing tablet time.");
                try
                {
                    //Handle non-rooted tablets, so this command would fail
                    var syncTimeCommand = Adb.FormAdbShellCommand(connectedDevice, true, "date", "-s", DateTime.Now.ToString("yyyyMMdd.HHmmss", CultureInfo.InvariantCulture));
                    Adb.ExecuteAdbCommandNoReturn(syncTimeCommand);
                }
                catch (Exception ex)
                {
                    log.Error(ex);
                }

                // The client connection is resumed only after the app has been restarted.
                if (m_clientConnection != null)
                    m_clientConnection.Resume();
                return true;
            }
            catch (Exception ex)
            {
                log.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Public form that targets the first connected device.
        /// </summary>
        public bool DoTabletScreenAction(bool turnOn) => DoTabletScreenAction(turnOn, null);

        /// <summary>
        /// Switches the screen of the given device, or of the first connected one.
        /// </summary>
        private bool DoTabletScreenAction(bool turnOn, Device device)
        {
            try
            {
                log.Debug(string.Format("turnOn: {0}", turnOn));
                // Returns false when no device is given and none is connected.
                Device connectedDevice = device ?? AndroidController.Instance.GetConnectedDevice(msg => log.Debug(msg));
                if (connectedDevice == null)
                    return false;

                var toggleScreenCommand = Adb.FormAdbShellCommand(connectedDevice, false, "input", "keyevent", "26");
                var dumpsysCommand = Adb.FormAdbShellCommand(connectedDevice, false, "dumpsys", "input_method", "|", "grep", "-E", "'mInteractive|mActive'");
                string dumpsysResult = Adb.ExecuteAdbCommand(dumpsysCommand);

                // The screen state is inferred from dumpsys text. For example, "mInteractive=true"
                // means on, so the toggle key is sent only when turnOn is false. Empty output
                // changes nothing but still returns true.
                if (!String.IsNullOrEmpty(dumpsysResult))
                {
                    if ((dumpsysResult.Contains("mInteractive=true") || dumpsysResult.Contains("mActive=true")))
                    {
                        if (!turnOn)
                        {
                            Adb.ExecuteAdbCommand(toggleScreenCommand);
                        }
                    }
                    else
                    {
                        if (turnOn)
                        {
                            // Turning on is sent from a thread-pool thread, so this method returns
                            // before the key event has run.
                            ThreadPool.QueueUserWorkItem(o => { Adb.ExecuteAdbCommandReturnExitCode(toggleScreenCommand); });
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                log.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Reads the battery percentage from dumpsys. Any failure, including no device or
        /// unexpected output, is logged and returns 0, so 0 also means unknown.
        /// </summary>
        public int GetBatteryLevel()
        {
            try
            {
                log.Debug("GetBatteryLevel");
                Device connectedDevice = AndroidController.Instance.GetConnectedDevice(msg => log.Debug(msg));

                var batteryLevelCommand = Adb.FormAdbShellCommand(connectedDevice, false, "dumpsys", "battery", "|", "grep", "level");

                string batteryLevel = Adb.ExecuteAdbCommand(batteryLevelCommand);

                // Output such as "  level: 85" splits into "  level" and " 85". int.Parse accepts
                // the surrounding whitespace, so the result is 85.
                String[] splitLevel = batteryLevel.Split(':');
                int batteryLevelAsInt = int.Parse(splitLevel[1], CultureInfo.InvariantCulture);

                return batteryLevelAsInt;
            }
            catch (Exception ex)
            {
                log.Error(ex);
                return 0;
            }
        }

        /// <summary>
        /// Lists devices through the adb client at m_ip, or localhost, and maps their states to
        /// "online", "offline" or "unknown". Any exception there falls back to AndroidController,
        /// which returns the same shape.
        /// </summary>
        public DeviceInfo[] GetConnectedAndroidDevices()
        {
            log.Debug("GetConnectedAndroidDevices");
            try
            {
                var ip = m_ip;
                if (String.IsNullOrEmpty(m_ip)) 
                {
                    ip = "localhost";
                }
                var client = SharpAdbClient.Factories.AdbClientFactory.Invoke(new DnsEndPoint(ip, Adb.AdbPort));
                var devices = client.GetDevices();
                var connectedDevices = devices.Select(d => new DeviceInfo()
                {
                    SerialNumber = d.Serial,
                    State =
                        (d.State == SharpAdbClient.DeviceState.Online
                            ? "online"
                            : (d.State == SharpAdbClient.DeviceState.Offline ? "offline" : "unknown"))
                }).ToList();
                return connectedDevices.ToArray();
            }
            catch
            {
            }
            // Reached only when the client path threw. Exceptions here are not caught and
            // propagate to the caller.
            var device = AndroidController.Instance.GetConnectedDevices(msg => log.Debug(msg));
            var connectedDevicesX = device.Select(d => new DeviceInfo
            {
                SerialNumber = d.SerialNumber,
                State = d.State == RegawMOD.Android.DeviceState.ONLINE ? "online" : (d.State == RegawMOD.Android.DeviceState.OFFLINE ? "offline" : "unknown")
            }).ToList();
            return connectedDevicesX.ToArray();
        }
    }
}
