/*
 * Defines fixed lists of quality presets and target resolutions, each with a default entry. It
 * also defines an output format descriptor that builds its video and audio argument text from
 * delegates that take an int quality. The preset and resolution types return their short label
 * from ToString, while the format returns its display name.
 */
using System;
using System.Collections.Generic;

namespace VfcNxt
{
    internal sealed class VideoQualityPreset
    {
        public VideoQualityPreset(string label, string summary)
        {
            Label = label;
            Summary = summary;
        }

        public string Label { get; }
        public string Summary { get; }

        public string ShortLabel
        {
            get
            {
                // Returns the trimmed text before the em dash, so "Balanced — recommended" gives
                // "Balanced". A label with no dash, or one that starts with a dash, is returned
                // whole.
                int dash = Label.IndexOf('—');
                return dash > 0 ? Label.Substring(0, dash).Trim() : Label;
            }
        }

        public override string ToString()
        {
            return ShortLabel;
        }

        /// <summary>
        /// Default reads position 1, so reordering this array changes the default preset.
        /// </summary>
        public static readonly IReadOnlyList<VideoQualityPreset> All = new[]
        {
            new VideoQualityPreset("Best quality — large file", "Highest detail, largest output"),
            new VideoQualityPreset("Balanced — recommended", "Great quality with a sensible size"),
            new VideoQualityPreset("Small file — faster", "Smaller output, faster conversion")
        };

        public static VideoQualityPreset Default { get { return All[1]; } }
    }

    internal sealed class VideoResolution
    {
        public VideoResolution(string label, string shortLabel, int height)
        {
            Label = label;
            ShortLabel = shortLabel;
            Height = height;
        }

        public string Label { get; }
        public string ShortLabel { get; }
        public int Height { get; }

        public override string ToString()
        {
            return ShortLabel;
        }

        /// <summary>
        /// Height 0 marks the "Original" entry, which is the one Default picks at position 0.
        /// </summary>
        public static readonly IReadOnlyList<VideoResolution> All = new[]
        {
            new VideoResolution("Original — keep source size", "Original", 0),
            new VideoResolution("2160p — 4K", "2160p", 2160),
            new VideoResolution("1080p — Full HD", "1080p", 1080),
            new VideoResolution("720p — HD", "720p", 720),
            new VideoResolution("480p — SD", "480p", 480),
            new VideoResolution("360p — web", "360p", 360)
        };

        public static VideoResolution Default { get { return All[0]; } }
    }

    internal sealed class VideoOutputFormat
    {
        public string Id { get; set; }
        public string ShortName { get; set; }
        public string DisplayName { get; set; }
        public string Extension { get; set; }
        public string Muxer { get; set; }
        public string VideoCodec { get; set; }
        /// <summary>
        /// When a delegate is unset or returns null, BuildVideoArguments and BuildAudioArguments
        /// return an empty string instead.
        /// </summary>
        public Func<int, string> VideoArguments { get; set; }
        public string AudioCodec { get; set; }
        public Func<int, string> AudioArguments { get; set; }
        public string ExtraOutputArguments { get; set; }
        public string FixedFilter { get; set; }
        public int FixedFps { get; set; }
        public bool IsAnimation { get; set; }
        public string Description { get; set; }

        /// <summary>
        /// Both flags treat null and an empty string the same way, as absent.
        /// </summary>
        public bool HasAudio { get { return !string.IsNullOrEmpty(AudioCodec); } }
        public bool HasFixedSize { get { return !string.IsNullOrEmpty(FixedFilter); } }

        public string BuildVideoArguments(int quality)
        {
            return VideoArguments?.Invoke(quality) ?? string.Empty;
        }

        public string BuildAudioArguments(int quality)
        {
            return AudioArguments?.Invoke(quality) ?? string.Empty;
        }

        public override string ToString()
        {
            return DisplayName;
        }
    }
}
