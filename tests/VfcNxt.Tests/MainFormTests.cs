using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace VfcNxt.Tests;

public class MainFormTests
{
    [Fact]
    public void Start_QueuesTheFilesNamedOnTheCommandLine()
    {
        using var scratch = new Scratch();
        var files = new[] { scratch.Clip("a.mp4"), scratch.Clip("b.avi"), scratch.Text("notes.txt") };
        Ui.WithForm(files, form =>
        {
            Assert.Equal("Added 3 files.", Ui.Status(form).Text);
            Assert.Equal(new[] { "a.mp4", "b.avi", "notes.txt" }, Ui.All<FileCard>(form).Select(c => c.Item.FileName));
            Assert.Equal("PORTABLE  ·  NO INSTALL", Ui.Find<Pill>(form).Text);
            Assert.Single(Ui.All<LogoMark>(form));
            Assert.Equal("Convert to MP4 H.264", Ui.Find<AccentButton>(form).Text);
        });
    }

    [Fact]
    public void AddFiles_OpenDialogAndDroppedFolder()
    {
        using var scratch = new Scratch();
        var clip = scratch.Clip("a.mp4");
        var folder = Directory.CreateDirectory(scratch.PathOf("more")).FullName;
        File.Copy(clip, Path.Combine(folder, "b.mkv"));
        File.WriteAllText(Path.Combine(folder, "readme.txt"), "text");
        Ui.WithForm(null, form =>
        {
            void ChooseInOpenDialog(string path) => Ui.OnDialog(dialog =>
            {
                Assert.Equal("Add video files", dialog.Text);
                Ui.Find<ComboBox>(dialog, c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
                Ui.DialogButton(dialog, "Open").PerformClick();
            });

            ChooseInOpenDialog(clip);
            Ui.Key(form, Keys.Control | Keys.O);
            Assert.Equal("Added 1 file.", Ui.Status(form).Text);

            ChooseInOpenDialog(clip);
            Ui.Click(Ui.Find<DropZone>(form));
            Assert.Equal("No new files were added.", Ui.Status(form).Text);

            Ui.Drop(Ui.Find<DropZone>(form), folder);
            Assert.Equal("Added 1 file.", Ui.Status(form).Text);
            Ui.Drop(form, scratch.PathOf("missing.mp4"));
            Assert.Equal("No new files were added.", Ui.Status(form).Text);
            Assert.Equal(new[] { "a.mp4", "b.mkv" }, Ui.All<FileCard>(form).Select(c => c.Item.FileName));
        });
    }

    [Fact]
    public void RemoveOneFile_ThenClearAll()
    {
        using var scratch = new Scratch();
        Ui.WithForm(new[] { scratch.Clip("a.mp4"), scratch.Text("b.txt"), scratch.Text("c.txt") }, form =>
        {
            var dropZone = Ui.Find<DropZone>(form);
            var card = Ui.All<FileCard>(form).First(c => c.Item.FileName == "b.txt");
            var scale = Theme.UiScale;
            Ui.ClickAt(card, card.Width - (int)(27 * scale), (int)(25 * scale));
            Assert.Equal(new[] { "a.mp4", "c.txt" }, Ui.All<FileCard>(form).Select(c => c.Item.FileName));
            Assert.Equal("File removed.", Ui.Status(form).Text);
            Assert.True(dropZone.Height < 100 * scale);

            Ui.Click(Ui.Find<LinkLabel>(form, l => l.Text == "Clear all"));
            Assert.Empty(Ui.All<FileCard>(form));
            Assert.True(dropZone.Height > 400 * scale);
            Assert.Equal("Add files to convert", Ui.Find<AccentButton>(form).Text);
        });
    }

    [Fact]
    public void ChooseFormatQualityAndResolution()
    {
        using var scratch = new Scratch();
        Ui.WithForm(new[] { scratch.Clip("a.mp4") }, form =>
        {
            var format = Ui.Combo(form, "Output format");
            var quality = Ui.Combo(form, "Quality");
            var resolution = Ui.Combo(form, "Resolution");
            Assert.Equal(70, format.Items.Count);
            Assert.Equal(3, quality.Items.Count);
            Assert.Equal(6, resolution.Items.Count);

            format.SelectedItem = VideoOutputFormats.ById("webm_vp9");
            quality.SelectedIndex = 2;
            resolution.SelectedIndex = 3;
            Assert.Equal("Convert to WebM VP9", Ui.Find<AccentButton>(form).Text);
            Assert.Equal("1 file  ·  WebM VP9  ·  Small file  ·  720p", Ui.Find<Label>(form, l => l.Text.StartsWith("1 file  ·")).Text);
            Assert.Contains(Ui.All<Label>(form), l => l.Text == "Modern web video with VP9 and Opus");

            var arrow = Ui.Find<ComboArrow>(form, a => a.Target == resolution);
            Ui.Click(arrow);
            Assert.True(resolution.DroppedDown);
            resolution.DroppedDown = false;

            format.SelectedItem = VideoOutputFormats.ById("dv");
            Assert.False(resolution.Enabled);
            Assert.Contains(Ui.All<Label>(form), l => l.Text.EndsWith("·  fixed output size"));
            Assert.EndsWith("·  Fixed size", Ui.Find<Label>(form, l => l.Text.StartsWith("1 file  ·")).Text);
            Ui.Click(arrow);
            Assert.False(resolution.DroppedDown);
        });
    }

    [Fact]
    public void ChooseWhereToSave()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        Ui.WithForm(null, form =>
        {
            var pathBox = Ui.Find<CardPanel>(form, c => c.Controls.Count == 1);
            var pathLabel = (Label)pathBox.Controls[0];
            Assert.Equal("Same folder as each original file", pathLabel.Text);

            Ui.OnDialog(dialog =>
            {
                var tree = Ui.Find<TreeView>(dialog);
                tree.SelectedNode = tree.Nodes[0].Nodes.Cast<TreeNode>().First(n => n.Text == "Personal");
                Ui.DialogButton(dialog, "OK").PerformClick();
            });
            Ui.Click(Ui.Find<SoftButton>(form, b => b.Text == "Browse folder…"));
            Assert.Equal(home, pathLabel.Text);

            var reset = Ui.Find<LinkLabel>(form, l => l.Text == "Use source folder");
            Assert.True(reset.Enabled);
            Ui.Click(reset);
            Assert.Equal("Same folder as each original file", pathLabel.Text);

            Ui.OnDialog(dialog => Ui.DialogButton(dialog, "Cancel").PerformClick());
            Ui.Click(pathLabel);
            Assert.Equal("Same folder as each original file", pathLabel.Text);
        });
    }

    [Fact]
    public void About_OpensAndClosesByCloseEnterAndEscape()
    {
        Ui.WithForm(null, form =>
        {
            var about = Ui.Find<SoftButton>(form, b => b.Text == "About");
            var seen = new List<string>();
            foreach (var close in new Action<Form>[]
            {
                dialog => Ui.Find<AccentButton>(dialog).PerformClick(),
                dialog => Ui.DialogKey(dialog, Keys.Enter),
                dialog => Ui.DialogKey(dialog, Keys.Escape)
            })
            {
                Ui.OnDialog(dialog =>
                {
                    seen.Add(dialog.Text);
                    Assert.Contains(Ui.All<Label>(dialog), l => l.Text.StartsWith("70 output video formats"));
                    Assert.Contains(Ui.All<LinkLabel>(dialog), l => l.Text.StartsWith("Email: "));
                    close(dialog);
                });
                Ui.Click(about);
            }

            Assert.Equal(Enumerable.Repeat("About VFC NXT - Video File Converter", 3), seen);
        });
    }
}
