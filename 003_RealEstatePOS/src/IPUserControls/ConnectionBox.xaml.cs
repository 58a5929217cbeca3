/*
 * Connection states: connected, disconnected, connecting, or error.
 */
namespace IPUserControls
{
    public enum ConnectionStatus
    {
        Connected, Disconnected, Connecting, Error
    }
}
