/*
 * Holds the signer list for a dialog where the user adds a signature, filters that list by search
 * text and reports the chosen signer through events. Changing SearchText raises RefreshView so a
 * subscriber can re-run DoFilter over the bound view. The two commands differ only in the flag
 * they pass with SelectSigner.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RealEstatePOS.Models;

namespace RealEstatePOS.ViewModels.ParticipantsDialogs;

public partial class AddNewSignatureViewModel : ObservableRecipient
{
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(Signers))]
    private string? _SearchText;

    public ObservableCollection<SignerInfo> Signers { get; set; } = new();
    public event Action? RefreshView;
    public event Action<SignerInfo, bool>? SelectSigner;

    [RelayCommand]
    private void AddSignature(SignerInfo signerInfo)
    {
        // The false flag means a single placement, while AddSignatureOnEveryPage passes true.
        SelectSigner?.Invoke(signerInfo, false);
    }

    [RelayCommand]
    private void AddSignatureOnEveryPage(SignerInfo signerInfo)
    {
        SelectSigner?.Invoke(signerInfo, true);
    }


    [RelayCommand]
    private void DoFilter(FilterEventArgs e)
    {
        if (e.Item is not SignerInfo signerInfo) return;

        if (string.IsNullOrEmpty(SearchText))
        {
            e.Accepted = true;
            return;
        }

        // Matching is ordinal and case-sensitive, so "Ann" accepts "Anna" but not "anna". A null
        // name or ID counts as empty and matches nothing.
        if ((signerInfo.FullName ?? "").Contains(_SearchText!) ||
            (signerInfo.IdNumber ?? "").Contains(_SearchText!))
        {
            e.Accepted = true;
            return;
        }

        e.Accepted = false;
    }

    /// <summary>
    /// The generated SearchText setter calls this after the value changes.
    /// </summary>
    partial void OnSearchTextChanged(string? value)
    {
        RefreshView?.Invoke();
    }
}
