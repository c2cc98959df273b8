using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace VfcNxt
{
    /// <summary>
    /// Per-file row data. InputPath is made absolute once here, and the display strings start with
    /// pending placeholders until the probe supplies resolution and duration.
    /// </summary>
    internal sealed class VideoItem
    {
        public VideoItem(int index, string path)
        {
            Index = index;
            // Path.GetFullPath throws on a malformed path, so a bad entry fails here, before the
            // item reaches the engine.
            InputPath = System.IO.Path.GetFullPath(path);
            FileName = System.IO.Path.GetFileName(path);
            InputDisplayPath = FormatStrings.InputDisplay + " " + InputPath;
            OutputDisplayPath = FormatStrings.OutputDisplay + " " + FormatStrings.Pending;
            // The file size is read from disk at construction time and is not refreshed if the
            // file changes later.
            InfoDisplay = FormatStrings.TypeDisplay + " • " + FormatStrings.SizeDisplay + " " + FormatHelpers.FileSize(path) + " • " + FormatStrings.ResolutionDisplay + " " + FormatStrings.Pending + " • " + FormatStrings.DurationDisplayPrefix + " " + FormatStrings.Pending;
        }

        public int Index { get; private set; }
        public string FileName { get; private set; }
        public string InputPath { get; private set; }
        public string InputDisplayPath { get; private set; }
        public string OutputDisplayPath { get; set; }
        public string Detail { get; set; }
        public string Extension { get; set; }
        public string PreferredFormatId { get; set; }
        public string InfoDisplay { get; set; }
        public string ResolutionDisplay { get; set; }
        public string CodecDisplay { get; set; }
        public string DurationDisplay { get; set; }
        public string ProgressText { get; set; }
        public string OutputPath { get; set; }
        public Image Thumbnail { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public long DurationMs { get; set; }
        public VideoItemState State { get; set; }
    }
    /// <summary>
    /// Presets are compared by reference. The engine takes a preset's position in All as the
    /// quality index passed to BuildFilter and to the format's argument builders.
    /// </summary>
    internal sealed class VideoQualityPreset
    {
        public VideoQualityPreset(string key, string title, string summary)
        {
            Key = key;
            Title = title;
            Summary = summary;
        }

        public string Key { get; private set; }
        public string Title { get; private set; }
        public string Summary { get; private set; }

        public static readonly VideoQualityPreset Balanced = new VideoQualityPreset("balanced", "Quality Optimized • Recommended", "Best balance between sharpness, color accuracy, compatibility and file size.");
        public static readonly VideoQualityPreset Fast = new VideoQualityPreset("fast", "Performance Optimized • Flexible", "Faster export with reduced filesize while preserving acceptable visual quality.");
        public static readonly VideoQualityPreset Minimal = new VideoQualityPreset("minimal", "Size Optimized • Advanced", "MIN QUALITY. Minimal filesize. May reduce color accuracy and sharpness.");
        /// <summary>
        /// Default is Fast, which sits at index 0 in All.
        /// </summary>
        public static readonly VideoQualityPreset Default = Fast;

        /// <summary>
        /// The order is significant: Fast=0, Balanced=1, Minimal=2. Reordering this list changes
        /// which encoder and filter settings each preset gets.
        /// </summary>
        public static readonly IList<VideoQualityPreset> All = new List<VideoQualityPreset> { Fast, Balanced, Minimal };
    }

    /// <summary>
    /// Height is the target output height. The scale filter derives the width from the source
    /// aspect ratio.
    /// </summary>
    internal sealed class VideoResolution
    {
        public VideoResolution(string title, int height)
        {
            Title = title;
            Height = height;
        }

        public string Title { get; private set; }
        public int Height { get; private set; }
        /// <summary>
        /// Anything that shows the object as text shows Title.
        /// </summary>
        public override string ToString() { return Title; }

        public static readonly VideoResolution P2160 = new VideoResolution("2160p Ultra HD", 2160);
        public static readonly VideoResolution P1440 = new VideoResolution("1440p Quad HD", 1440);
        public static readonly VideoResolution P1080 = new VideoResolution("1080p Full HD", 1080);
        public static readonly VideoResolution P720 = new VideoResolution("720p HD", 720);
        public static readonly VideoResolution P480 = new VideoResolution("480p SD", 480);
        public static readonly VideoResolution P360 = new VideoResolution("360p Low Resolution", 360);

        public static readonly IList<VideoResolution> All = new List<VideoResolution> { P2160, P1440, P1080, P720, P480, P360 };
        /// <summary>
        /// The engine substitutes this when a request has no resolution.
        /// </summary>
        public static readonly VideoResolution Default = P480;
    }

    /// <summary>
    /// The engine fills a null Quality or Resolution with the defaults. An empty OutputFolder
    /// writes each output beside its input.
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
    /// just Message, with Index left at 0 and State null.
    /// </summary>
    internal sealed class VideoConversionUpdate
    {
        public static VideoConversionUpdate Global(string message)
        {
            VideoConversionUpdate update = new VideoConversionUpdate();
            update.Message = message;
            return update;
        }

        public int Index { get; set; }
        public VideoItemState? State { get; set; }
        public int? Percent { get; set; }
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

    /// <summary>
    /// Succeeded + Failed + Canceled counts the items processed. After a cancel this is less than
    /// Total, because the loop stops. FirstError keeps only the first message. LastOutputFolder is
    /// set once, by the first success.
    /// </summary>
    internal sealed class VideoConversionSummary
    {
        public int Succeeded { get; set; }
        public int Failed { get; set; }
        public int Canceled { get; set; }
        public int Total { get; set; }
        public string LastOutputFolder { get; set; }
        public string FirstError { get; set; }
        public bool WasCanceled { get; set; }
    }
}
