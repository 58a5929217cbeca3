/*
 * Remote camera control: open, close and capture at a given quality, with pictures and live images
 * arriving as byte arrays through the two events.
 */
using System;
using System.Runtime.InteropServices;

namespace PDFSigningApp.Interfaces
{
    [ComVisible(false)]
    public interface IClientCamera
    {
        event Action<byte[]> IClientCamera_OnPictureTaken;
        event Action<byte[]> IClientCamera_OnLiveImage;

        void OpenCamera();
        void CloseCamera();
        void TakePicture(int quality);
        void ClearEventHandlers();
    }
}
