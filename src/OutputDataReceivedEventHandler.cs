namespace Renmenia
{
    // One line of the proxy core's output.
    public delegate void OutputDataReceivedEventHandler(string line);
}
