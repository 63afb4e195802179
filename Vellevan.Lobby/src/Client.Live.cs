/*
 * Declares one enum of six states, running from Off to Closed.
 */
namespace Vellevan.Lobby
{
    public enum LiveState { Off, Connecting, Open, Waiting, Replaced, Closed }
}
