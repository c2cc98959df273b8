/*
 * States a queued video item can be in, from ready through analysis and conversion to done, failed
 * or canceled.
 */
namespace VfcNxt
{
    internal enum VideoItemState
    {
        Ready,
        Analyzing,
        Converting,
        Done,
        Failed,
        Canceled
    }
}
