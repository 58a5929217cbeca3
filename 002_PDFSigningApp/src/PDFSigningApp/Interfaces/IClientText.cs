/*
 * Text entry window on the client; GetTextAsync returns void, so the current text arrives only
 * through IClientText_OnText.
 */
using System;
using System.Runtime.InteropServices;

namespace PDFSigningApp.Interfaces
{
  [ComVisible(false)]
  public interface IClientText
  {
    event Action<string> IClientText_OKButtonClicked;

    event Action IClientText_CancelButtonClicked;

    event Action<string> IClientText_OnText;

    void GetTextAsync();

    void SetText(string text);

    void ClearEventHandlers();

    void Show(string text);

    void Hide();

    void Close();
  }
}
