using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace VfcNxt.Tests;

public class ConvertTests
{
    private static List<string> ConvertAll(MainForm form)
    {
        var statuses = new List<string>();
        Ui.Status(form).TextChanged += (s, e) => statuses.Add(((Label)s).Text);
        var button = Ui.Find<AccentButton>(form);
        button.PerformClick();
        Assert.Equal("Cancel conversion", button.Text);
        Ui.Pump(() => button.Text.StartsWith("Convert to"));
        return statuses;
    }

    [Fact]
    public void ConvertButton_ConvertsTheQueueAndSummarises()
    {
        using var scratch = new Scratch();
        Ui.WithForm(new[] { scratch.Clip("clip.mp4"), scratch.Text("fake.mp4") }, form =>
        {
            var statuses = ConvertAll(form);

            Assert.Contains("Preparing the video engine…", statuses);
            Assert.Equal("Finished with 1 error — 1 of 2 converted.", statuses.Last());
            var cards = Ui.All<FileCard>(form).ToList();
            Assert.Equal("Done", cards[0].Item.StatusText);
            Assert.StartsWith("→ clip (converted).mp4 · ", cards[0].Item.SubText);
            Assert.Equal("Failed", cards[1].Item.StatusText);
            Assert.True(File.Exists(scratch.PathOf("clip (converted).mp4")));
        });
    }

    [Fact]
    public void FailedCard_ShowsItsReasonWhenClicked()
    {
        using var scratch = new Scratch();
        var fake = scratch.Text("fake.mp4");
        Ui.WithForm(new[] { fake }, form =>
        {
            Assert.Equal("Conversion failed — click a failed file for details.", ConvertAll(form).Last());

            string shown = null;
            Ui.OnDialog(box =>
            {
                shown = box.Text + ": " + box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(box);
                Ui.DialogButton(box, "OK").PerformClick();
            });
            Ui.ClickAt(Ui.Find<FileCard>(form), 100, 20);

            Assert.Equal("Conversion failed: Could not convert:\n" + fake + "\n\nUnsupported or damaged video file.", shown);
        });
    }

    [Fact]
    public void ClosingAsksFirst_EscapeCancelsTheRunningConversion()
    {
        using var scratch = new Scratch();
        Ui.WithForm(new[] { scratch.Clip("long.avi", 30, "1280x720") }, form =>
        {
            var card = Ui.Find<FileCard>(form);
            Ui.Find<AccentButton>(form).PerformClick();
            Ui.Pump(() => card.Item.Progress > 0);
            Ui.OnDialog(box => Ui.DialogButton(box, "No").PerformClick());
            form.Close();
            Assert.True(form.Visible);
            Assert.Equal("Cancel conversion", Ui.Find<AccentButton>(form).Text);
            Ui.Key(form, Keys.Escape);
            Ui.Pump(() => Ui.Find<AccentButton>(form).Text.StartsWith("Convert to"));

            Assert.Equal("Canceled", card.Item.StatusText);
            Assert.Equal("Canceled — 0 of 1 files converted.", Ui.Status(form).Text);
            Assert.Equal(new[] { "long.avi" }, scratch.Files());
        });
    }

    [Fact]
    public void DoneCard_ShowsTheOutputInTheFileManager()
    {
        using var scratch = new Scratch();
        var tools = Directory.CreateDirectory(scratch.PathOf("tools")).FullName;
        var log = Path.Combine(tools, "shown.txt");
        File.WriteAllText(Path.Combine(tools, "explorer.exe"), "#!/bin/sh\necho \"$*\" >> \"" + log + "\"\n");
        Scratch.Run("chmod", "+x \"" + Path.Combine(tools, "explorer.exe") + "\"");
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", tools + ":" + path);
        try
        {
            Ui.WithForm(new[] { scratch.Clip("clip.mp4") }, form =>
            {
                ConvertAll(form);
                var card = Ui.Find<FileCard>(form);
                var scale = Theme.UiScale;
                Ui.ClickAt(card, card.Width - (int)(46 * scale), card.Height - (int)(22 * scale));
                Ui.Click(Ui.Find<LinkLabel>(form, l => l.Text == "Open output folder"));
                Ui.Pump(() => File.Exists(log) && File.ReadAllLines(log).Length == 2, 10000);
                Assert.Equal(new[] { "/select," + scratch.PathOf("clip (converted).mp4"), scratch.Folder }, File.ReadAllLines(log));

                Ui.ClickAt(card, card.Width - (int)(111 * scale), card.Height - (int)(22 * scale));
                Assert.StartsWith("Could not open the video", Ui.Status(form).Text);
            });
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }
}
