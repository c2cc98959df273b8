/*
 * Builds a fixed-size about window in code. The constructor converts every design-pixel value
 * through U and stacks a header, a body and a footer panel that tile the client area, then fills
 * them with labels, two rounded detail cards, two links and a close button. Static helpers give
 * labels a shared style, so callers only set bounds and sometimes the back color. The card helpers
 * place rows with a running y offset and need the card's final size. Link clicks pass their target
 * to the shell, and Enter and Esc both trigger the close button.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace VfcNxt
{
    /// <summary>About dialog — product, company, contact, legal and tax information.</summary>
    internal sealed class AboutDialog : Form
    {
        /// <summary>
        /// Multiplier from design pixels to device pixels, set once in the constructor; every U
        /// call reads it, so it has to be assigned before any layout runs.
        /// </summary>
        private readonly float _scale;

        /// <summary>
        /// Converts a design-pixel value to a rounded device-pixel integer; with a scale of 1.25,
        /// U(112) gives 140 and U(660) gives 825.
        /// </summary>
        private int U(float designPixels)
        {
            return (int)Math.Round(designPixels * _scale);
        }

        public AboutDialog()
        {
            // A zero or negative UiScale would shrink every bound to zero, so it falls back to 1;
            // this has to run first because the rest of the constructor calls U.
            _scale = Theme.UiScale <= 0 ? 1f : Theme.UiScale;

            Text = "About VFC NXT - Video File Converter";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            BackColor = Theme.Background;
            ClientSize = new Size(U(680f), U(660f));
            Font = Theme.Font(9f);
            // Sizes are already scaled by hand through U, so automatic form scaling is switched
            // off to keep the layout from being enlarged a second time.
            AutoScaleMode = AutoScaleMode.None;
            KeyPreview = true;

            // Uses the icon associated with the running executable; any failure is swallowed and
            // the form keeps its default icon.
            try
            {
                Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch
            {
            }

            Panel header = new Panel();
            header.BackColor = Theme.HeaderBackground;
            Panel body = new Panel();
            body.BackColor = Theme.Background;
            Panel footer = new Panel();
            footer.BackColor = Theme.HeaderBackground;

            // The header takes the top 112 design pixels and the footer the bottom 64, so the body
            // gets 660 - 176 = 484. At scale 1.25 the body starts at 140, is 825 - 220 = 605 high
            // and ends at 745, exactly where the footer begins.
            header.SetBounds(0, 0, ClientSize.Width, U(112));
            footer.SetBounds(0, ClientSize.Height - U(64), ClientSize.Width, U(64));
            body.SetBounds(0, U(112), ClientSize.Width, ClientSize.Height - U(176));

            // Draws a one-pixel separator on the header's last visible row; a line at y = Height
            // would fall outside the panel. The pen is created and disposed on each paint.
            header.Paint += delegate(object sender, PaintEventArgs e)
            {
                using (Pen border = new Pen(Theme.Border, 1f))
                {
                    e.Graphics.DrawLine(border, 0, header.Height - 1, header.Width, header.Height - 1);
                }
            };
            // Mirrors the header separator on the footer's top row, so the body has a line above
            // and below it.
            footer.Paint += delegate(object sender, PaintEventArgs e)
            {
                using (Pen border = new Pen(Theme.Border, 1f))
                {
                    e.Graphics.DrawLine(border, 0, 0, footer.Width, 0);
                }
            };

            // Header content
            LogoMark logo = new LogoMark();
            logo.BackColor = Theme.HeaderBackground;
            logo.SetBounds(U(28), U(24), U(56), U(56));

            Label title = TextLabel(
                "VFC NXT - Video File Converter",
                Theme.Semibold(14.5f), Theme.TextPrimary);
            title.SetBounds(U(100), U(20), U(540), U(30));

            Label version = TextLabel(
                "Version 1.0.0  ·  Windows 10 / 11  ·  64-bit",
                Theme.Font(8.9f), Theme.TextSecondary);
            version.SetBounds(U(101), U(51), U(540), U(20));

            Label tagline = TextLabel(
                "Portable video conversion and batch processing",
                Theme.Font(9.1f), Theme.Accent);
            tagline.SetBounds(U(101), U(73), U(540), U(20));

            header.Controls.Add(logo);
            header.Controls.Add(title);
            header.Controls.Add(version);
            header.Controls.Add(tagline);

            // Body - owner headline
            Label ownerSection = Section("DEVELOPED & PUBLISHED BY");
            // Full-width body rows are 624 = 680 - 2 × 28 wide, leaving a 28-pixel margin on each
            // side.
            ownerSection.SetBounds(U(28), U(14), U(624), U(16));
            // TextLabel starts every label with a white background, so labels placed directly on
            // the body switch it to the body color.
            ownerSection.BackColor = Theme.Background;
            Label company = TextLabel(
                "Contoso Tech – Computer and network services",
                Theme.Semibold(11.5f), Theme.TextPrimary);
            company.SetBounds(U(28), U(32), U(624), U(22));
            company.BackColor = Theme.Background;
            Label since = TextLabel(
                "Contoso Tech – Advanced Solutions  ·  Founded 2023  ·  Athens & Corfu, Greece",
                Theme.Font(8.8f), Theme.TextSecondary);
            since.SetBounds(U(28), U(56), U(624), U(18));
            since.BackColor = Theme.Background;

            body.Controls.Add(ownerSection);
            body.Controls.Add(company);
            body.Controls.Add(since);

            // The two 302-wide cards sit at x 28 and 350: the left one ends at 330, leaving a
            // 20-pixel gutter, and the right one ends at 652, matching the 28-pixel right margin.
            CardPanel left = new CardPanel();
            left.FillColor = Theme.Surface;
            left.BorderColor = Theme.Border;
            left.CornerRadius = 11;
            left.BackColor = Theme.Background;
            left.SetBounds(U(28), U(84), U(302), U(228));
            // SetBounds has to run before the detail helper, because the helper sizes its rows
            // from card.Width.
            AddLeftDetails(left);
            body.Controls.Add(left);

            CardPanel right = new CardPanel();
            right.FillColor = Theme.Surface;
            right.BorderColor = Theme.Border;
            right.CornerRadius = 11;
            right.BackColor = Theme.Background;
            right.SetBounds(U(350), U(84), U(302), U(228));
            AddRightDetails(right);
            body.Controls.Add(right);

            Label productSection = Section("PRODUCT & RUNTIME");
            productSection.SetBounds(U(28), U(326), U(624), U(16));
            productSection.BackColor = Theme.Background;
            Label product = TextLabel(
                "VFC NXT - Video File Converter  ·  Version 1.0.0 (64-bit)",
                Theme.Font(8.9f), Theme.TextPrimary);
            product.SetBounds(U(28), U(344), U(624), U(18));
            product.BackColor = Theme.Background;
            // The format count is read from VideoOutputFormats.All each time the dialog is built,
            // so the text follows that list.
            Label runtime = TextLabel(
                VideoOutputFormats.All.Count + " output video formats  ·  Bundled FFmpeg 9.1 · GPLv3  ·  No installer, no telemetry",
                Theme.Font(8.5f), Theme.TextSecondary);
            runtime.SetBounds(U(28), U(364), U(624), U(18));
            runtime.BackColor = Theme.Background;
            Label copyright = TextLabel(
                "© 2026 Contoso Tech. All rights reserved.",
                Theme.Font(8.4f), Theme.TextMuted);
            copyright.SetBounds(U(28), U(388), U(624), U(18));
            copyright.BackColor = Theme.Background;
            Label description = TextLabel(
                "VFC NXT is designed and supported in Athens and Corfu, Greece.",
                Theme.Font(8.4f), Theme.TextSecondary);
            description.SetBounds(U(28), U(420), U(624), U(18));
            description.BackColor = Theme.Background;

            body.Controls.Add(productSection);
            body.Controls.Add(product);
            body.Controls.Add(runtime);
            body.Controls.Add(copyright);
            body.Controls.Add(description);

            // Footer - website, email, close
            LinkLabel website = Link("Website: https://contoso.example",
                "https://contoso.example");
            // In the 64-pixel footer, the 28-high links at y 18 and the 36-high button at y 14
            // each leave equal space above and below. The button's right edge at 652 lines up with
            // the body margin.
            website.SetBounds(U(28), U(18), U(245), U(28));
            LinkLabel email = Link("Email: info@contoso.example",
                "mailto:info@contoso.example");
            email.SetBounds(U(286), U(18), U(245), U(28));
            AccentButton close = new AccentButton();
            close.Text = "Close";
            close.SurfaceColor = Theme.Surface;
            close.CornerRadius = 9;
            close.SetBounds(U(560), U(14), U(92), U(36));
            close.Click += delegate { Close(); };
            footer.Controls.Add(website);
            footer.Controls.Add(email);
            footer.Controls.Add(close);

            Controls.Add(body);
            Controls.Add(header);
            Controls.Add(footer);
            // With the close button as both CancelButton and AcceptButton, Esc and Enter run the
            // same click handler, which closes the form.
            CancelButton = close;
            AcceptButton = close;
        }

        // ----- helpers -----

        private void AddLeftDetails(CardPanel card)
        {
            // Stacks two heading/address pairs with a running y. Each 14-high heading advances y
            // by 19 (5-pixel gap) and each 54-high three-line block by 62, so rows start at 12,
            // 31, 93 and 112. The last row ends at 166 of the card's 228. Row width card.Width -
            // U(32) gives a 16-pixel inset on each side.
            int x = U(16);
            int y = U(12);
            Label headSection = Section("HEAD OFFICE");
            headSection.SetBounds(x, y, card.Width - U(32), U(14));
            card.Controls.Add(headSection);
            y += U(19);
            Label head = Body(
                "Example Street 1\n000 00 Sample Town, Athens\nGreece");
            head.SetBounds(x, y, card.Width - U(32), U(54));
            card.Controls.Add(head);
            y += U(62);
            Label corfuSection = Section("CORFU BRANCH");
            corfuSection.SetBounds(x, y, card.Width - U(32), U(14));
            card.Controls.Add(corfuSection);
            y += U(19);
            Label corfu = Body(
                "Example Road 2\n000 00 Sample Village, Corfu\nGreece");
            corfu.SetBounds(x, y, card.Width - U(32), U(54));
            card.Controls.Add(corfu);
        }

        private void AddRightDetails(CardPanel card)
        {
            // Same running-y pattern as the left card, but the five-line blocks are 82 high and
            // advance y by 91. Rows start at 12, 31, 122 and 141, and the last block ends at 223,
            // five design pixels above the card's bottom edge.
            int x = U(16);
            int y = U(12);
            Label contactSection = Section("CONTACT");
            contactSection.SetBounds(x, y, card.Width - U(32), U(14));
            card.Controls.Add(contactSection);
            y += U(19);
            Label contact = Body(
                "+30 000 000 0000  (Athens)\n" +
                "+30 00000 00000  (Corfu)\n" +
                "+30 000 000 0000  (Mobile)\n" +
                "info@contoso.example\n" +
                "https://contoso.example");
            contact.SetBounds(x, y, card.Width - U(32), U(82));
            card.Controls.Add(contact);
            y += U(91);
            Label legalSection = Section("LEGAL & TAX");
            legalSection.SetBounds(x, y, card.Width - U(32), U(14));
            card.Controls.Add(legalSection);
            y += U(19);
            Label legal = Body(
                "Manager: Jane Doe\n" +
                "VAT No.: 000000000\n" +
                "Tax Office: Example Tax Office\n" +
                "GEMI No.: 00000000000\n" +
                "Founded: 2023");
            legal.SetBounds(x, y, card.Width - U(32), U(82));
            card.Controls.Add(legal);
        }

        private static Label TextLabel(string text, Font font, Color color)
        {
            // AutoSize is off so callers' bounds are kept, and overflowing text is cut with an
            // ellipsis. UseMnemonic is off so an ampersand, as in the section headings, is drawn
            // as-is instead of underlining the next letter.
            return new Label
            {
                Text = text,
                AutoSize = false,
                BackColor = Color.White,
                ForeColor = color,
                Font = font,
                TextAlign = ContentAlignment.MiddleLeft,
                UseMnemonic = false,
                AutoEllipsis = true
            };
        }

        private static Label Section(string text)
        {
            return TextLabel(text, Theme.Semibold(7.9f), Theme.TextMuted);
        }

        private static Label Body(string text)
        {
            Label label = TextLabel(text, Theme.Font(8.5f), Theme.TextSecondary);
            // Multi-line blocks are aligned to the top; with the middle alignment from TextLabel,
            // text shorter than the label would float at its vertical center.
            label.TextAlign = ContentAlignment.TopLeft;
            label.UseMnemonic = false;
            return label;
        }

        private static LinkLabel Link(string text, string target)
        {
            // The click handler captures target, so the shown text and the opened address can
            // differ, as with the mailto: prefix. The visited color equals the link color, so a
            // clicked link keeps its look.
            LinkLabel link = new LinkLabel();
            link.Text = text;
            link.AutoSize = false;
            link.BackColor = Color.White;
            link.Font = Theme.Font(8.4f);
            link.LinkColor = Theme.Accent;
            link.ActiveLinkColor = Theme.AccentDark;
            link.VisitedLinkColor = Theme.Accent;
            link.LinkBehavior = LinkBehavior.HoverUnderline;
            link.TextAlign = ContentAlignment.MiddleLeft;
            link.UseMnemonic = false;
            link.LinkClicked += delegate { OpenLink(target); };
            return link;
        }

        private static void OpenLink(string target)
        {
            try
            {
                // UseShellExecute hands the string to the shell, which opens a web address or
                // mailto: target in its default handler instead of trying to run it as a program.
                // Any failure, such as no registered handler, is ignored without a message.
                ProcessStartInfo info = new ProcessStartInfo();
                info.FileName = target;
                info.UseShellExecute = true;
                Process.Start(info);
            }
            catch
            {
            }
        }
    }
}
