/*
 * Names three connection states: not connected, connecting and connected.
 */
namespace Renmenia
{
    public enum ConnectionStatus { Disconnected, Connecting, Connected }
}
