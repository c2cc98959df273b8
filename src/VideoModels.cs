/*
 * Data passed into the video conversion engine, plus the update objects it reports back through
 * IProgress, either for one file or for the whole batch.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace VfcNxt
{
    /// <summary>
    /// The engine rejects a null or empty Items list and a null Format, replaces a null Quality or
    /// Resolution with the default in place, and writes beside each input when OutputFolder is
    /// blank.
    /// </summary>
    internal sealed class VideoConversionRequest
    {
        public IList<VideoItem> Items { get; set; }
        public VideoOutputFormat Format { get; set; }
        public VideoQualityPreset Quality { get; set; }
        public VideoResolution Resolution { get; set; }
        public string OutputFolder { get; set; }
    }

    /// <summary>
    /// Only the fields relevant to an event are set and the rest stay null. A Global update carries
    /// just Message, with Index -1 and State null.
    /// </summary>
    internal sealed class VideoConversionUpdate
    {
        public static VideoConversionUpdate Global(string message)
        {
            VideoConversionUpdate update = new VideoConversionUpdate();
            update.Index = -1;
            update.Message = message;
            return update;
        }

        public int Index { get; set; }
        public VideoItemState? State { get; set; }
        public int? Percent { get; set; }
        /// <summary>
        /// OverallPercent covers the whole batch from 0 to 100, while Completed counts finished
        /// items out of Total, including failed and canceled ones.
        /// </summary>
        public int? OverallPercent { get; set; }
        public int? Completed { get; set; }
        public int? Total { get; set; }
        public string OutputPath { get; set; }
        public string Error { get; set; }
        public string Message { get; set; }
        public int? Width { get; set; }
        public int? Height { get; set; }
        public double? DurationSeconds { get; set; }
        public string CodecText { get; set; }
        public bool? HasAudio { get; set; }
    }
}
