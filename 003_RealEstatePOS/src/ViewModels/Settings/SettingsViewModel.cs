/*
 * Holds the settings screen's options as observable properties, loads them from the config service
 * resolved through the DI container and saves them back under the same keys. LoadSettings sets
 * _loaded only after every property is filled, so change handlers can tell user edits from the
 * initial load. Changing MultiDocumentMode after loading opens a warning dialog: on confirmation
 * the settings are saved and the application restarts, otherwise the value is reverted and the
 * view is notified.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MahApps.Metro.Controls;
using RealEstatePOS.Controls;
using RealEstatePOS.IOC;
using System;
using System.Diagnostics;
using System.Windows;

namespace RealEstatePOS.ViewModels.Settings
{
    public partial class SettingsViewModel : ObservableRecipient
    {

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ShowMultiDocumentSignatureSpread))]
        bool _EnableSpreadSignatures;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ShowMultiDocumentSignatureSpread))]
        bool _EnableLawyerSpreadSignatures;
        [ObservableProperty]
        bool _SearchAllAdapters;

        [ObservableProperty]
        bool _MultiDocumentSignatureSpread;
        [ObservableProperty]
        bool _AutoSaveBackup = false;
        [ObservableProperty]
        int _AutoSaveBackupTime = 5;
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ShowMultiDocumentSignatureSpread))]
        bool _MultiDocumentMode = false;


        /// <summary>
        /// Recomputed for views through the NotifyPropertyChangedFor attributes on
        /// EnableSpreadSignatures and MultiDocumentMode; for example, true and false gives false.
        /// </summary>
        public bool ShowMultiDocumentSignatureSpread => EnableSpreadSignatures && MultiDocumentMode;

        /// <summary>
        /// Stays false while LoadSettings runs, so setting MultiDocumentMode there does not open
        /// the restart dialog.
        /// </summary>
        private bool _loaded = false;
        [RelayCommand]
        public void LoadSettings()
        {
            var config = DIContainer.Instance.Value.Resolve<IConfigService>();
            EnableSpreadSignatures = config.ReadBool("EnableSpreadSignatures", false);
            EnableLawyerSpreadSignatures = config.ReadBool("EnableLawyerSpreadSignatures", false);
            SearchAllAdapters = config.ReadBool("SearchAllAdapters", false);
            AutoSaveBackup = config.ReadBool("AutoSaveBackup", false);
            AutoSaveBackupTime = config.ReadInt("AutoSaveBackupTime", 5);
            MultiDocumentMode = config.ReadBool("MultiDocumentMode", false);
            // Unlike the other flags, this one defaults to true when the key is absent from the
            // config.
            MultiDocumentSignatureSpread = config.ReadBool("MultiDocumentSignatureSpread", true);
            _loaded = true;
        }
        [RelayCommand]
        public void SaveSettings()
        {
            var config = DIContainer.Instance.Value.Resolve<IConfigService>();
            config.SaveBool("EnableSpreadSignatures", EnableSpreadSignatures);
            config.SaveBool("EnableLawyerSpreadSignatures", EnableLawyerSpreadSignatures);
            config.SaveBool("SearchAllAdapters", SearchAllAdapters);
            config.SaveBool("AutoSaveBackup", AutoSaveBackup);
            config.SaveInt("AutoSaveBackupTime", AutoSaveBackupTime);
            config.SaveBool("MultiDocumentMode", MultiDocumentMode);
            config.SaveBool("MultiDocumentSignatureSpread", MultiDocumentSignatureSpread);
        }

        public void Restart()
        {
            // Attached before Shutdown, so the new process starts only as the current application
            // exits.
            Application.Current.Exit += (s, e) => {
                Process.Start(Environment.ProcessPath);
            };
            Application.Current.Shutdown();
        }

        partial void OnMultiDocumentModeChanged(bool value)
        {
            // Skips the prompt for the assignment made by LoadSettings.
            if (!_loaded) return;
            var response = MessageBoxWarning.ShowDialog("יש צורך באתחול תוכנה, האם תרצה לעשות זאת כעת?");

            // If the user pressed Yes
            if (response == true)
            {
                SaveSettings();
                Restart();
            }
            else
            {
                // Revert the change, and tell the view that shows it
                _MultiDocumentMode = !value;
                OnPropertyChanged(nameof(MultiDocumentMode));
                OnPropertyChanged(nameof(ShowMultiDocumentSignatureSpread));
            }

        }
    }
}
