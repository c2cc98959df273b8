/*
 * Plain mutable result of a batch conversion: counts per outcome, a cancellation flag, the first
 * error message and the last output folder; nothing here keeps the counts consistent with one
 * another.
 */
namespace VfcNxt
{
    internal sealed class VideoConversionSummary
    {
        public int Total { get; set; }
        public int Succeeded { get; set; }
        public int Failed { get; set; }
        public int Canceled { get; set; }
        public bool WasCanceled { get; set; }
        public string FirstError { get; set; }
        public string LastOutputFolder { get; set; }
    }
}
