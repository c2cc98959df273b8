/*
 * Represents one queued input video and turns its state into display text. The constructor fixes
 * the path, file name, lowercased extension and a file size read once from disk. The other public
 * properties are settable, so callers fill in progress, the output path, errors and media details
 * later. StatusText and SubText are recomputed from those values on every read. SubText prefers an
 * error, cancel or output summary and otherwise joins the known metadata with " · ".
 */
using System;
using System.Globalization;
using System.IO;

namespace VfcNxt
{
    internal sealed class VideoItem
    {
        /// <summary>
        /// The extension keeps its dot and is lowercased, so "Clip.MP4" gives ".mp4". A missing
        /// file, or any exception from FileInfo, sets the size to 0, which SizeText shows as "0 B".
        /// </summary>
        public VideoItem(int index, string path)
        {
            Index = index;
            InputPath = path;
            FileName = Path.GetFileName(path);
            Extension = Path.GetExtension(path).ToLowerInvariant();
            try
            {
                var info = new FileInfo(path);
                FileSizeBytes = info.Exists ? info.Length : 0;
            }
            catch
            {
                FileSizeBytes = 0;
            }
        }

        public int Index { get; }
        public string InputPath { get; }
        public string FileName { get; }
        public string Extension { get; }
        public long FileSizeBytes { get; set; }
        public VideoItemState State { get; set; }
        public int Progress { get; set; }
        public string OutputPath { get; set; }
        public string Error { get; set; }

        public int Width { get; set; }
        public int Height { get; set; }
        public double DurationSeconds { get; set; }
        public string CodecText { get; set; }
        public bool HasAudio { get; set; }
        public string FormatText { get; set; }

        public string SizeText { get { return FormatBytes(FileSizeBytes); } }

        public string DurationText
        {
            get
            {
                // A zero or negative duration gives an empty string, so SubText leaves the
                // duration out.
                if (DurationSeconds <= 0) return string.Empty;
                var t = TimeSpan.FromSeconds(DurationSeconds);
                // For example, 3725 s gives "1:02:05" and 125 s gives "2:05". Minutes are not
                // padded when the duration is under an hour.
                if (t.TotalHours >= 1) return t.ToString("h\\:mm\\:ss", CultureInfo.InvariantCulture);
                return t.ToString("m\\:ss", CultureInfo.InvariantCulture);
            }
        }

        public string ResolutionText
        {
            get
            {
                // If either dimension is unknown (zero or less), the result is empty rather than
                // something like "0×720".
                if (Width <= 0 || Height <= 0) return string.Empty;
                return Width + "×" + Height;
            }
        }

        public string StatusText
        {
            get
            {
                switch (State)
                {
                    case VideoItemState.Analyzing: return "Reading";
                    // A progress of 0 shows "Converting" instead of "0%".
                    case VideoItemState.Converting: return Progress > 0 ? Progress + "%" : "Converting";
                    case VideoItemState.Done: return "Done";
                    case VideoItemState.Failed: return "Failed";
                    case VideoItemState.Canceled: return "Canceled";
                    default: return "Ready";
                }
            }
        }

        public string SubText
        {
            get
            {
                if (State == VideoItemState.Failed)
                {
                    // A null Error falls back to a generic message. A message longer than 74
                    // characters keeps its first 73 plus an ellipsis, so the result never exceeds
                    // 74 characters.
                    var detail = Error ?? "Conversion failed.";
                    return detail.Length > 74 ? detail.Substring(0, 73) + "…" : detail;
                }
                if (State == VideoItemState.Canceled) return "Conversion canceled";
                if (State == VideoItemState.Done && !string.IsNullOrEmpty(OutputPath))
                {
                    // The output file's size is read on every access. If the read fails, the size
                    // stays 0 and the " · size" suffix is dropped.
                    long outSize = 0;
                    try { outSize = new FileInfo(OutputPath).Length; } catch { }
                    return "→ " + Path.GetFileName(OutputPath) + (outSize > 0 ? " · " + FormatBytes(outSize) : string.Empty);
                }

                // For Ready, Analyzing and Converting items, the first non-empty of codec, format
                // or bare uppercase extension comes first. For example: "h264 · 1920×1080 · 2:05 ·
                // 5 MB".
                var parts = new System.Collections.Generic.List<string>();
                if (!string.IsNullOrEmpty(CodecText)) parts.Add(CodecText);
                else if (!string.IsNullOrEmpty(FormatText)) parts.Add(FormatText);
                else if (!string.IsNullOrEmpty(Extension)) parts.Add(Extension.TrimStart('.').ToUpperInvariant());

                if (!string.IsNullOrEmpty(ResolutionText)) parts.Add(ResolutionText);
                if (!string.IsNullOrEmpty(DurationText)) parts.Add(DurationText);
                // FormatBytes never returns an empty string, so the size is always appended, even
                // as "0 B".
                if (!string.IsNullOrEmpty(SizeText)) parts.Add(SizeText);
                return string.Join(" · ", parts);
            }
        }

        /// <summary>
        /// Uses 1024-based units, with one decimal for KB and MB and two for GB. For example, 1536
        /// gives "1.5 KB" and 1073741824 gives "1 GB". Zero or negative input gives "0 B".
        /// </summary>
        public static string FormatBytes(long bytes)
        {
            if (bytes <= 0) return "0 B";
            if (bytes < 1024) return bytes + " B";
            if (bytes < 1024L * 1024) return (bytes / 1024.0).ToString("0.#", CultureInfo.InvariantCulture) + " KB";
            if (bytes < 1024L * 1024 * 1024) return (bytes / (1024.0 * 1024.0)).ToString("0.#", CultureInfo.InvariantCulture) + " MB";
            return (bytes / (1024.0 * 1024.0 * 1024.0)).ToString("0.##", CultureInfo.InvariantCulture) + " GB";
        }
    }
}
