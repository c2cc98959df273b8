using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace VfcNxt.Tests;

public class EngineTests
{
    private sealed class Updates : IProgress<VideoConversionUpdate>
    {
        public readonly List<VideoConversionUpdate> All = new();

        public void Report(VideoConversionUpdate value)
        {
            lock (All) All.Add(value);
        }
    }

    private static VideoConversionSummary Convert(IEnumerable<string> files, string formatId, Updates updates = null, VideoResolution resolution = null, string folder = null)
    {
        var request = new VideoConversionRequest
        {
            Items = files.Select((f, i) => new VideoItem(i, f)).ToList(),
            Format = VideoOutputFormats.ById(formatId),
            Resolution = resolution,
            OutputFolder = folder
        };
        return new VideoConversionEngine().ConvertAsync(request, updates, CancellationToken.None).Result;
    }

    [Fact]
    public void Convert_WritesEachOutputBesideItsSourceAtTheChosenHeight()
    {
        using var scratch = new Scratch();
        var files = new[] { scratch.Clip("clip.mp4"), scratch.Clip("my clip.avi") };
        var updates = new Updates();

        var summary = Convert(files, "mp4_h264", updates, VideoResolution.All.First(r => r.Height == 360));

        Assert.Equal(2, summary.Succeeded);
        Assert.Equal(scratch.Folder, summary.LastOutputFolder);
        Assert.Equal(new[] { "clip (converted).mp4", "clip.mp4", "my clip.avi", "my clip.mp4" }, scratch.Files());
        Assert.Equal(360, Scratch.HeightOf(scratch.PathOf("my clip.mp4")));
        Assert.Contains(updates.All, u => u.Index == -1 && u.Message == "Preparing the video engine…");
        var done = updates.All.Where(u => u.State == VideoItemState.Done).ToList();
        Assert.Equal(new[] { scratch.PathOf("clip (converted).mp4"), scratch.PathOf("my clip.mp4") }, done.Select(u => u.OutputPath));
        Assert.Equal("H264", done[0].CodecText);
    }

    [Fact]
    public void OutputNames_NeverOverwriteAndFollowTheChosenFolder()
    {
        using var scratch = new Scratch();
        var clip = scratch.Clip("clip.mp4");
        var folder = scratch.PathOf("out");

        Convert(new[] { clip }, "mp4_h264");
        Convert(new[] { clip }, "mp4_h264");
        Convert(new[] { clip }, "webm_vp9", folder: folder);

        Assert.Equal(new[] { "clip (2).mp4", "clip (converted).mp4", "clip.mp4" }, scratch.Files());
        Assert.Equal(new[] { "clip.webm" }, Directory.GetFiles(folder).Select(Path.GetFileName));
    }

    [Fact]
    public void ProRes4444_KeepsTheSourceAlpha()
    {
        using var scratch = new Scratch();
        var clip = scratch.PathOf("alpha.mov");
        Scratch.Run("ffmpeg", "-v error -f lavfi -i testsrc=size=320x240:rate=25,format=rgba -t 1 -c:v qtrle \"" + clip + "\"");

        Assert.Equal(1, Convert(new[] { clip }, "mov_prores4444").Succeeded);

        var output = scratch.PathOf("alpha (converted).mov");
        Assert.StartsWith("yuva", Scratch.Run("ffprobe", "-v error -select_streams v:0 -show_entries stream=pix_fmt -of csv=p=0 \"" + output + "\""));
    }

    [Fact]
    public void Swf_TakesA48kHzSource()
    {
        using var scratch = new Scratch();
        var clip = scratch.PathOf("phone.mp4");
        Scratch.Run("ffmpeg", "-v error -f lavfi -i testsrc=size=320x240:rate=25 -f lavfi -i sine=sample_rate=48000 -t 1 \"" + clip + "\"");

        Assert.Equal(1, Convert(new[] { clip }, "swf").Succeeded);
    }

    [Fact]
    public void FailedFiles_GetTheirReason()
    {
        using var scratch = new Scratch();
        var wav = scratch.PathOf("tone.wav");
        Scratch.Run("ffmpeg", "-v error -f lavfi -i sine=frequency=440 -t 1 \"" + wav + "\"");
        var updates = new Updates();

        var summary = Convert(new[] { scratch.PathOf("gone.mp4"), scratch.Text("fake.mp4"), wav }, "mp4_h264", updates);

        Assert.Equal(3, summary.Failed);
        Assert.Equal("File not found.", summary.FirstError);
        var reasons = updates.All.Where(u => u.State == VideoItemState.Failed).OrderBy(u => u.Index).Select(u => u.Error);
        Assert.Equal(new[] { "File not found.", "Unsupported or damaged video file.", "This file has no video stream." }, reasons);
        Assert.Equal(new[] { "fake.mp4", "tone.wav" }, scratch.Files());
    }

    [Fact]
    public void Cancel_StopsTheEngineAndLeavesNoOutput()
    {
        using var scratch = new Scratch();
        var clip = scratch.Clip("long.avi", 30, "1280x720");
        using var cts = new CancellationTokenSource();
        var request = new VideoConversionRequest { Items = new[] { new VideoItem(0, clip) }, Format = VideoOutputFormats.ById("mp4_h264") };

        var task = new VideoConversionEngine().ConvertAsync(request, new Progress<VideoConversionUpdate>(u =>
        {
            if (u.State == VideoItemState.Converting && u.Percent > 0) cts.Cancel();
        }), cts.Token);
        var summary = task.Result;

        Assert.True(summary.WasCanceled);
        Assert.Equal(1, summary.Canceled);
        Assert.Equal(new[] { "long.avi" }, scratch.Files());
    }

    [Fact]
    public void DamagedEngine_IsReplacedOnTheNextCall()
    {
        var engine = FfmpegLocator.EnsureFfmpeg(null);
        var good = File.ReadAllBytes(engine);
        File.WriteAllBytes(engine, new byte[] { 0x4D, 0x5A, 1, 2, 3 });

        var messages = new List<string>();
        Assert.Equal(engine, FfmpegLocator.EnsureFfmpeg(messages.Add));

        Assert.Equal(good, File.ReadAllBytes(engine));
        Assert.Equal(new[] { "Preparing the video engine (first run only)…" }, messages);
    }
}
