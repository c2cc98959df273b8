using Xunit;

namespace VfcNxt.Tests;

public class RulesTests
{
    [Fact]
    public void VideoItem_StatusText()
    {
        var item = new VideoItem(0, "missing.mkv");
        Assert.Equal("Ready", item.StatusText);
        item.State = VideoItemState.Converting;
        Assert.Equal("Converting", item.StatusText);
        item.Progress = 42;
        Assert.Equal("42%", item.StatusText);
        item.State = VideoItemState.Analyzing;
        Assert.Equal("Reading", item.StatusText);
    }

    [Fact]
    public void VideoItem_SubText()
    {
        var item = new VideoItem(0, "missing.mkv");
        Assert.Equal("MKV · 0 B", item.SubText);
        item.FormatText = "Matroska";
        item.Width = 1920;
        item.Height = 1080;
        item.DurationSeconds = 125;
        Assert.Equal("Matroska · 1920×1080 · 2:05 · 0 B", item.SubText);
        item.CodecText = "H264";
        Assert.StartsWith("H264 · ", item.SubText);

        item.State = VideoItemState.Failed;
        Assert.Equal("Conversion failed.", item.SubText);
        item.Error = new string('x', 74);
        Assert.Equal(item.Error, item.SubText);
        item.Error = new string('x', 75);
        Assert.Equal(new string('x', 73) + "…", item.SubText);

        item.State = VideoItemState.Canceled;
        Assert.Equal("Conversion canceled", item.SubText);
        item.State = VideoItemState.Done;
        item.OutputPath = "/nowhere/out.mp4";
        Assert.Equal("→ out.mp4", item.SubText);
    }

    [Fact]
    public void FormatBytes_AndDurationText()
    {
        Assert.Equal("0 B", VideoItem.FormatBytes(-5));
        Assert.Equal("1023 B", VideoItem.FormatBytes(1023));
        Assert.Equal("1.5 KB", VideoItem.FormatBytes(1536));
        Assert.Equal("2 KB", VideoItem.FormatBytes(2048));
        Assert.Equal("1 MB", VideoItem.FormatBytes(1024L * 1024));
        Assert.Equal("1.25 GB", VideoItem.FormatBytes(1342177280L));

        var item = new VideoItem(0, "a.mp4");
        Assert.Equal(string.Empty, item.DurationText);
        item.DurationSeconds = 59.4;
        Assert.Equal("0:59", item.DurationText);
        item.DurationSeconds = 3725;
        Assert.Equal("1:02:05", item.DurationText);
    }

    [Fact]
    public void QualityShortLabel_AndFormatLookup()
    {
        Assert.Equal(new[] { "Best quality", "Balanced", "Small file" }, System.Linq.Enumerable.Select(VideoQualityPreset.All, q => q.ShortLabel));
        Assert.Equal("Plain", new VideoQualityPreset("Plain", "").ShortLabel);
        Assert.Equal("— Leading", new VideoQualityPreset("— Leading", "").ShortLabel);

        Assert.Equal("WebM VP9", VideoOutputFormats.ById("WEBM_vp9").ShortName);
        Assert.Null(VideoOutputFormats.ById("nope"));
        Assert.Null(VideoOutputFormats.ById(null));
    }
}
