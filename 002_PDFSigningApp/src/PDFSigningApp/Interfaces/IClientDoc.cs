/*
 * Client-side document view driven by Guid: each signature picture, placeholder, text button,
 * checkbox or stamp the host adds is passed a Guid, later Set and Remove calls name that same
 * Guid, and the click and checkbox events report it back. Page pictures, panel size, marker line,
 * scroll and zoom shape the view itself, while OnScrollChange and OnZoom report scroll and zoom
 * changes back.
 */
using System;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Runtime.InteropServices;

namespace PDFSigningApp.Interfaces
{
    [ComVisible(false)]
    public interface IClientDoc
    {
        void AddPagePicture(BitmapSource source, double left, double top, bool singleImage);
        void AddSigPicture(BitmapSource sigImageSource, Guid ID, double left, double top, double width, double height);
        void AddSigPlaceholder(Guid ID, double left, double top, double width, double height);
        void RemoveSigPlaceholder(Guid ID);
        void AddTextButton(Guid ID, double left, double top, double width, double height, string text);
        void AddCheckBox(Guid ID, double left, double top, double width, double height, string groupName, bool isChecked);
        void AddStampAnnotation(Guid ID, double left, double top, double width, double height, BitmapSource annotationImage);
        void RemoveStampAnnotation(Guid ID);
        void SetText(Guid ID, string text);
        void SetCheckBoxValue(Guid ID, bool isChecked);
        void SetPanelHeight(double height);
        void SetPanelWidth(double width);
        void SetMarkerLine(Line line);
        void ClearMarker();
        /// <summary>
        /// Takes the horizontal offset before the vertical one, the reverse of
        /// IController.GetScrollPosition and SetScrollPosition, which put v first.
        /// </summary>
        void ScrollChanged(double horizontalOffset, double verticalOffset);
        void Show();
        void Hide();
        void Close();
        void Reset();
        void Zoom(double zoomLevel);
        void SetSignatureBackground(BitmapSource sigBackground);
        void SetSignatureForField(Guid sigId, BitmapSource sigBackground);
        void SetIdleUrl(string url);

        event Action<Guid> OnSigClicked;
        event Action<Guid> OnTxtClicked;
        event Action<Guid, bool> OnCheckboxStateChanged;
        event Action<WSResponseStatus> OnStatus;
        event Action<double, double> OnScrollChange;
        event Action<double> OnZoom;
    }
}
