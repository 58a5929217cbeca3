/*
 * Backs a dialog for choosing a signer. DoFilter accepts a list item only when it passes both the
 * search text and the optional "only who has not signed" rule. Changing either property raises
 * RefreshView so the bound view can filter again. The last ShowOnlyWhoNotSigned choice is kept in
 * a static field, so a new instance opens with the previous setting.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RealEstatePOS.Models;
using System.Windows.Data;

namespace RealEstatePOS.ViewModels.ParticipantsDialogs
{
    public partial class ChooseSignerViewModel : ObservableRecipient
    {
        public ObservableCollection<SignerInfo> Signers { get; set; } = new();
        public event Action? RefreshView;
        public event Action<SignerInfo>? SelectSigner;

        [RelayCommand]
        public void StartSign(SignerInfo signerInfo)
        {
            SelectSigner?.Invoke(signerInfo);
        }

        [RelayCommand]
        private void DoFilter(FilterEventArgs e)
        {
            if (e.Item is not SignerInfo signerInfo) return;

            // With empty search text every signer passes unless the flag is on. In that case a
            // signer whose SignaturesLeft is false is rejected.
            if (string.IsNullOrEmpty(SearchText))
            {
                if (ShowOnlyWhoNotSigned)
                {
                    if (!signerInfo.SignaturesLeft)
                    {
                        e.Accepted = false;
                        return;
                    }
                }

                e.Accepted = true;
            }
            else if ((signerInfo.FullName ?? "").Contains(_SearchText!) ||
                     (signerInfo.IdNumber ?? "").Contains(_SearchText!))
            {
                if (ShowOnlyWhoNotSigned)
                {
                    if (!signerInfo.SignaturesLeft)
                    {
                        e.Accepted = false;
                        return;
                    }
                }

                e.Accepted = true;
            }
            else e.Accepted = false;
        }

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(Signers))]
        private string? _SearchText;

        /// <summary>
        /// This field is shared by all instances in the process and carries the user's last choice
        /// between dialog openings.
        /// </summary>
        private static bool s_showOnlyWhoNotSigned;

        [ObservableProperty]
        private bool _ShowOnlyWhoNotSigned = false;

        partial void OnSearchTextChanged(string? value)
        {
            RefreshView?.Invoke();
        }

        partial void OnShowOnlyWhoNotSignedChanged(bool value)
        {
            // Saving here lets the next constructor start with this value.
            s_showOnlyWhoNotSigned = value;
            RefreshView?.Invoke();
        }

        public ChooseSignerViewModel()
        {
            // If the saved value is true, setting it through the property raises
            // OnShowOnlyWhoNotSignedChanged. At that point RefreshView has no subscribers yet.
            ShowOnlyWhoNotSigned = s_showOnlyWhoNotSigned;
        }
    }
}
