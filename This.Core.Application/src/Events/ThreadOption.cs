/*
 * Three thread choices: the publisher's thread, the UI thread or a background thread.
 */
namespace This.Events
{
    public enum ThreadOption
    {
        PublisherThread,
        UIThread,
        BackgroundThread
    }
}
