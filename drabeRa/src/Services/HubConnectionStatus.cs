/*
 * Four states of the hub connection; Disconnected is the default zero value.
 */
namespace drabeRa.Services;

public enum HubConnectionStatus
{
    Disconnected,
    Connecting,
    Connected,
    Reconnecting
}
