/*
 * Client connection control with disconnect, suspend, resume and open/close events; IsKioskMode
 * returns void, so its answer must arrive another way.
 */
using System;
using System.Runtime.InteropServices;

namespace PDFSigningApp.Interfaces
{
    [ComVisible(false)]
    public interface IClientConnection
    {
        void Disconnect();

        void IsKioskMode();

        event Action Opened_ClientConnection;

        event Action Closed_ClientConnection;

        void Suspend();
        void Resume();
    }
}
