/*
 * Catalogue of FFmpeg output presets: each entry pairs a muxer and file extension with a video
 * encoder and an optional audio encoder, plus provider methods that turn a quality level into
 * encoder flags. The providers share Pick to choose one of three values per level. F wraps each
 * combination in a VideoOutputFormat, and the static All list holds them in declaration order.
 * Some entries also carry fixed extra output arguments, a fixed filter and frame rate, or an
 * animation flag. ById looks an entry up by its id.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VfcNxt
{
    // Comprehensive list of video output formats supported by bundled FFmpeg
    internal static class VideoOutputFormats
    {
        // Quality args: 0=Best, 1=Balanced, 2=Small
        private static string Pick(int q, string best, string balanced, string small)
        {
            // Any q at or below zero falls to best and anything above one falls to small, so
            // out-of-range levels never throw: Pick(-1, ...) gives best and Pick(7, ...) gives
            // small.
            if (q <= 0) return best;
            if (q == 1) return balanced;
            return small;
        }

        // Video codec arguments providers
        private static string X264(int q) => "-preset medium -crf " + Pick(q, "18", "23", "28") + " -pix_fmt yuv420p";
        /// <summary>
        /// In the CRF providers a lower CRF means higher quality and larger files; at q = 1 this
        /// one yields "-preset medium -crf 26 -pix_fmt yuv420p". Each provider hard-codes its pixel
        /// format, so the level changes only the number or profile it picks.
        /// </summary>
        private static string X265(int q) => "-preset medium -crf " + Pick(q, "20", "26", "32") + " -pix_fmt yuv420p";
        /// <summary>
        /// -b:v 0 together with -crf puts libaom and libvpx into constant-quality mode instead of
        /// targeting a bitrate; -cpu-used 8 selects a fast libaom speed setting.
        /// </summary>
        private static string Av1(int q) => "-cpu-used 8 -crf " + Pick(q, "24", "32", "40") + " -b:v 0 -pix_fmt yuv420p";
        /// <summary>
        /// -row-mt 1 turns on row-based multithreading in libvpx-vp9.
        /// </summary>
        private static string Vp9(int q) => "-crf " + Pick(q, "24", "32", "40") + " -b:v 0 -row-mt 1 -pix_fmt yuv420p";
        /// <summary>
        /// This and the other -b:v providers target an average bitrate rather than a quality, so
        /// size tracks duration: 2M at Balanced is about 15 MB per minute of video.
        /// </summary>
        private static string Vp8(int q) => "-b:v " + Pick(q, "4M", "2M", "1M") + " -pix_fmt yuv420p";
        /// <summary>
        /// The level picks prores_ks profile 3, 2 or 1, while the output stays 10-bit 4:2:2 at
        /// every level.
        /// </summary>
        private static string ProRes(int q) => "-profile:v " + Pick(q, "3", "2", "1") + " -pix_fmt yuv422p10le";
        /// <summary>
        /// The quality level is ignored: profile 4 and 10-bit 4:4:4 with alpha are used at every level.
        /// </summary>
        private static string ProRes4444(int q) => "-profile:v 4 -pix_fmt yuva444p10le";
        /// <summary>
        /// The level selects a DNxHR profile by name; both the MOV and MXF DNxHD entries use this
        /// provider, and the pixel format stays 8-bit 4:2:2.
        /// </summary>
        private static string DnxHd(int q) => "-profile:v " + Pick(q, "dnxhr_hq", "dnxhr_sq", "dnxhr_lb") + " -pix_fmt yuv422p";
        /// <summary>
        /// -q:v here is a fixed quantizer where smaller is better, so Best maps to 2 and Small to
        /// 6; the Xvid and MJPEG providers use the same scale.
        /// </summary>
        private static string Mpeg4(int q) => "-q:v " + Pick(q, "2", "4", "6") + " -pix_fmt yuv420p";
        private static string Xvid(int q) => "-q:v " + Pick(q, "2", "4", "6") + " -pix_fmt yuv420p";
        /// <summary>
        /// yuvj420p is the full-range form of 4:2:0 that MJPEG uses.
        /// </summary>
        private static string Mjpeg(int q) => "-q:v " + Pick(q, "2", "4", "6") + " -pix_fmt yuvj420p";
        /// <summary>
        /// Providers that never call Pick, like this one, return the same arguments at every
        /// quality level.
        /// </summary>
        private static string Huffyuv(int q) => "-pix_fmt yuv422p";
        /// <summary>
        /// -level selects the FFV1 bitstream version rather than a quality, and the output is
        /// lossless either way; Balanced and Small both give level 1, so q = 1 and q = 2 produce
        /// identical arguments.
        /// </summary>
        private static string Ffv1(int q) => "-level " + Pick(q, "3", "1", "1") + " -pix_fmt yuv420p";
        private static string Cinepak(int q) => "-b:v " + Pick(q, "2M", "1M", "512k") + " -pix_fmt yuv420p";
        private static string MsMpeg4(int q) => "-b:v " + Pick(q, "4M", "2M", "1M") + " -pix_fmt yuv420p";
        private static string Wmv(int q) => "-b:v " + Pick(q, "8M", "4M", "2M") + " -pix_fmt yuv420p";
        private static string Flv1(int q) => "-b:v " + Pick(q, "4M", "2M", "1M") + " -pix_fmt yuv420p";
        private static string Mpeg1(int q) => "-b:v " + Pick(q, "8M", "4M", "2M") + " -pix_fmt yuv420p";
        /// <summary>
        /// Shared by the MPEG-2 program stream, transport stream, WTV and raw .m2v entries, so
        /// changing these bitrates changes all four.
        /// </summary>
        private static string Mpeg2(int q) => "-b:v " + Pick(q, "12M", "8M", "4M") + " -pix_fmt yuv420p";
        /// <summary>
        /// Used by both the DVD and VOB entries.
        /// </summary>
        private static string Dvd(int q) => "-b:v " + Pick(q, "8M", "6M", "4M") + " -pix_fmt yuv420p";
        private static string H261(int q) => "-b:v " + Pick(q, "1M", "512k", "256k") + " -pix_fmt yuv420p";
        private static string H263(int q) => "-b:v " + Pick(q, "1M", "512k", "256k") + " -pix_fmt yuv420p";
        private static string Rv20(int q) => "-b:v " + Pick(q, "1M", "512k", "256k") + " -pix_fmt yuv420p";
        private static string Asv1(int q) => "-b:v " + Pick(q, "2M", "1M", "512k") + " -pix_fmt yuv420p";
        private static string Zmbv(int q) => "-pix_fmt yuv420p";
        private static string FlashSv(int q) => "-pix_fmt bgr24";
        private static string Rpza(int q) => "-pix_fmt rgb24";
        private static string Smc(int q) => "-pix_fmt rgb24";
        /// <summary>
        /// Sorenson Video 1 is given the 4:1:0 format yuv410p.
        /// </summary>
        private static string Svq1(int q) => "-b:v " + Pick(q, "2M", "1M", "512k") + " -pix_fmt yuv410p";
        /// <summary>
        /// Theora's -q:v runs the other way, where higher is better, hence 9 for Best and 5 for
        /// Small.
        /// </summary>
        private static string Theora(int q) => "-q:v " + Pick(q, "9", "7", "5") + " -pix_fmt yuv420p";
        private static string Jpeg2000(int q) => "-pix_fmt yuv422p";
        private static string Qtrle(int q) => "-pix_fmt argb";
        private static string Cfhd(int q) => "-pix_fmt yuv422p10le";
        private static string UtVideo(int q) => "-pix_fmt yuv420p";
        private static string MagicYuv(int q) => "-pix_fmt yuv420p";
        private static string RawVideo(int q) => "-pix_fmt yuv420p";
        /// <summary>
        /// Returns an empty string rather than null, so GIF gets no encoder flags at any level.
        /// </summary>
        private static string GifVideo(int q) => "";
        private static string ApngVideo(int q) => "-pix_fmt rgba";
        /// <summary>
        /// For libwebp a higher -q:v is better; yuva420p keeps an alpha channel, as rgba does for
        /// APNG.
        /// </summary>
        private static string WebPVideo(int q) => "-q:v " + Pick(q, "90", "80", "70") + " -pix_fmt yuva420p";
        private static string DvVideo(int q) => "-pix_fmt yuv420p";
        private static string GxfVideo(int q) => "-pix_fmt yuv422p";
        private static string RoqVideo(int q) => "-pix_fmt yuv444p";

        // Audio codec argument providers
        private static string Aac(int q) => "-b:a " + Pick(q, "192k", "160k", "128k");
        /// <summary>
        /// Lower bitrates than Aac plus a fixed 48 kHz rate; only the 3GP and 3G2 entries use it.
        /// </summary>
        private static string Aac96(int q) => "-b:a " + Pick(q, "128k", "96k", "64k") + " -ar 48000";
        private static string Opus(int q) => "-b:a " + Pick(q, "128k", "96k", "64k");
        /// <summary>
        /// Vorbis -q:a is a variable-bitrate scale where higher is better.
        /// </summary>
        private static string Vorbis(int q) => "-q:a " + Pick(q, "6", "5", "4");
        private static string Mp3(int q) => "-b:a " + Pick(q, "192k", "160k", "128k");
        /// <summary>
        /// Resamples to 44.1 kHz, as the SWF muxer takes no 48 kHz audio; only the SWF entry uses this.
        /// </summary>
        private static string Mp3Swf(int q) => Mp3(q) + " -ar 44100";
        /// <summary>
        /// MP2 and AC-3 output is resampled to 48 kHz at every level.
        /// </summary>
        private static string Mp2(int q) => "-b:a " + Pick(q, "192k", "160k", "128k") + " -ar 48000";
        private static string Ac3(int q) => "-b:a " + Pick(q, "192k", "160k", "128k") + " -ar 48000";
        private static string Wma(int q) => "-b:a " + Pick(q, "192k", "160k", "128k");
        /// <summary>
        /// PCM ignores the quality level and sets only the sample rate; PcmStereo also forces two
        /// channels and is used only by the DV entry.
        /// </summary>
        private static string Pcm(int q) => "-ar 48000";
        private static string PcmStereo(int q) => "-ar 48000 -ac 2";
        private static string Flac(int q) => "-ar 48000";

        // Factory method to create simplified formats
        private static VideoOutputFormat F(string id, string shortName, string displayName, string ext, string muxer,
            string codec, Func<int, string> videoArgs, string audioCodec, Func<int, string> audioArgs,
            string description, string extra = null, string fixedFilter = null, int fixedFps = 0, bool animation = false)
        {
            // Stores the provider method groups as delegates without calling them, so no argument
            // string exists until a holder of the format invokes them with a quality level.
            // Optional parameters default to no extra arguments, no filter, FixedFps 0 and
            // IsAnimation false; entries set them by position, so the DV entry passes null,
            // "scale=720:576,setsar=1" and 25 to get its fixed frame size and rate.
            return new VideoOutputFormat
            {
                Id = id,
                ShortName = shortName,
                DisplayName = displayName,
                Extension = ext,
                Muxer = muxer,
                VideoCodec = codec,
                VideoArguments = videoArgs,
                AudioCodec = audioCodec,
                AudioArguments = audioArgs,
                Description = description,
                ExtraOutputArguments = extra,
                FixedFilter = fixedFilter,
                FixedFps = fixedFps,
                IsAnimation = animation
            };
        }

        /// <summary>
        /// Entries with a null audio codec also pass null as the audio provider, so AudioArguments
        /// is null for them and has to be checked before it is invoked. Extensions repeat (three
        /// .mp4 entries, two .vob) and the M2TS and MTS entries use the mpegts muxer, but every Id
        /// differs, which keeps ById unambiguous. The DV, RoQ, H.261 and H.263 entries pin frame
        /// size and rate through FixedFilter and FixedFps, and the three animation entries add loop
        /// flags as extra arguments. Because the providers are methods, not fields, this
        /// initializer can reference them in any declaration order.
        /// </summary>
        public static readonly IReadOnlyList<VideoOutputFormat> All = new[]
        {
            // MP4 family
            F("mp4_h264", "MP4 H.264", "MP4 · H.264  (.mp4)", ".mp4", "mp4", "libx264", X264, "aac", Aac, "Universal H.264 video with AAC audio", "-movflags +faststart"),
            F("mp4_h265", "MP4 H.265", "MP4 · H.265  (.mp4)", ".mp4", "mp4", "libx265", X265, "aac", Aac, "Efficient HEVC video with AAC audio", "-movflags +faststart -tag:v hvc1"),
            F("mp4_av1", "MP4 AV1", "MP4 · AV1  (.mp4)", ".mp4", "mp4", "libaom-av1", Av1, "aac", Aac, "Next-generation AV1 video with AAC audio", "-movflags +faststart"),

            // MKV family
            F("mkv_h264", "MKV H.264", "MKV · H.264  (.mkv)", ".mkv", "matroska", "libx264", X264, "aac", Aac, "Flexible H.264 Matroska video"),
            F("mkv_h265", "MKV H.265", "MKV · H.265  (.mkv)", ".mkv", "matroska", "libx265", X265, "aac", Aac, "Efficient HEVC Matroska video"),
            F("mkv_av1", "MKV AV1", "MKV · AV1  (.mkv)", ".mkv", "matroska", "libaom-av1", Av1, "aac", Aac, "AV1 video in a Matroska container"),
            F("mkv_vp9", "MKV VP9", "MKV · VP9  (.mkv)", ".mkv", "matroska", "libvpx-vp9", Vp9, "libopus", Opus, "VP9 video with Opus audio"),
            F("mkv_ffv1", "MKV FFV1", "MKV · FFV1 lossless  (.mkv)", ".mkv", "matroska", "ffv1", Ffv1, "flac", Flac, "Lossless FFV1 video with FLAC audio"),

            // WebM
            F("webm_vp9", "WebM VP9", "WebM · VP9  (.webm)", ".webm", "webm", "libvpx-vp9", Vp9, "libopus", Opus, "Modern web video with VP9 and Opus"),
            F("webm_vp8", "WebM VP8", "WebM · VP8  (.webm)", ".webm", "webm", "libvpx", Vp8, "libopus", Opus, "Broadly compatible VP8 web video"),
            F("webm_av1", "WebM AV1", "WebM · AV1  (.webm)", ".webm", "webm", "libaom-av1", Av1, "libopus", Opus, "AV1 web video with Opus audio"),

            // QuickTime / MOV
            F("mov_h264", "MOV H.264", "MOV · H.264  (.mov)", ".mov", "mov", "libx264", X264, "aac", Aac, "QuickTime H.264 video"),
            F("mov_prores", "ProRes 422", "MOV · ProRes 422  (.mov)", ".mov", "mov", "prores_ks", ProRes, "pcm_s16le", Pcm, "Apple ProRes 422 editing video"),
            F("mov_prores4444", "ProRes 4444", "MOV · ProRes 4444  (.mov)", ".mov", "mov", "prores_ks", ProRes4444, "pcm_s16le", Pcm, "Apple ProRes 4444 with alpha support"),
            F("mov_dnxhd", "DNxHD", "MOV · DNxHD / DNxHR  (.mov)", ".mov", "mov", "dnxhd", DnxHd, "pcm_s16le", Pcm, "Avid DNxHR editing video"),
            F("mov_jpeg2000", "JPEG 2000", "MOV · JPEG 2000  (.mov)", ".mov", "mov", "jpeg2000", Jpeg2000, "pcm_s16le", Pcm, "Motion JPEG 2000 intermediate"),
            F("mov_qtrle", "QuickTime RLE", "MOV · QuickTime RLE  (.mov)", ".mov", "mov", "qtrle", Qtrle, "pcm_s16le", Pcm, "Lossless QuickTime Animation RLE"),
            F("mov_cineform", "CineForm", "MOV · CineForm  (.mov)", ".mov", "mov", "cfhd", Cfhd, "pcm_s16le", Pcm, "GoPro CineForm editing video"),
            F("mov_rpza", "Apple RPZA", "MOV · Apple RPZA  (.mov)", ".mov", "mov", "rpza", Rpza, "pcm_s16le", Pcm, "Classic Apple QuickTime RPZA"),
            F("mov_smc", "Apple SMC", "MOV · Apple SMC  (.mov)", ".mov", "mov", "smc", Smc, null, null, "Classic Apple QuickTime SMC (no audio)"),
            F("mov_svq1", "Sorenson 1", "MOV · Sorenson Video 1  (.mov)", ".mov", "mov", "svq1", Svq1, "pcm_s16le", Pcm, "Classic Sorenson Video 1"),

            // AVI & common raw streams
            F("avi_mpeg4", "AVI MPEG-4", "AVI · MPEG-4  (.avi)", ".avi", "avi", "mpeg4", Mpeg4, "libmp3lame", Mp3, "Classic MPEG-4 Part 2 AVI"),
            F("avi_xvid", "AVI Xvid", "AVI · Xvid  (.avi)", ".avi", "avi", "libxvid", Xvid, "libmp3lame", Mp3, "Xvid-compatible AVI video"),
            F("avi_mjpeg", "AVI MJPEG", "AVI · Motion JPEG  (.avi)", ".avi", "avi", "mjpeg", Mjpeg, "pcm_s16le", Pcm, "Motion JPEG AVI for editing"),
            F("avi_huffyuv", "HuffYUV", "AVI · HuffYUV  (.avi)", ".avi", "avi", "huffyuv", Huffyuv, "pcm_s16le", Pcm, "Fast lossless HuffYUV AVI"),
            F("avi_ffv1", "AVI FFV1", "AVI · FFV1 lossless  (.avi)", ".avi", "avi", "ffv1", Ffv1, "flac", Flac, "Archival lossless FFV1 AVI"),
            F("avi_cinepak", "Cinepak", "AVI · Cinepak  (.avi)", ".avi", "avi", "cinepak", Cinepak, "libmp3lame", Mp3, "Vintage Cinepak AVI"),
            F("avi_msmpeg4", "MS MPEG-4", "AVI · MS MPEG-4 v3  (.avi)", ".avi", "avi", "msmpeg4", MsMpeg4, "libmp3lame", Mp3, "Microsoft MPEG-4 v3 AVI"),
            F("avi_utvideo", "Ut Video", "AVI · Ut Video  (.avi)", ".avi", "avi", "utvideo", UtVideo, "pcm_s16le", Pcm, "Fast lossless Ut Video AVI"),
            F("avi_magicyuv", "MagicYUV", "AVI · MagicYUV  (.avi)", ".avi", "avi", "magicyuv", MagicYuv, "pcm_s16le", Pcm, "Fast lossless MagicYUV AVI"),
            F("avi_asv1", "ASV1", "AVI · ASUS ASV1  (.avi)", ".avi", "avi", "asv1", Asv1, "pcm_s16le", Pcm, "ASUS ASV1 video"),
            F("avi_zmbv", "ZMBV", "AVI · Zip Motion Blocks  (.avi)", ".avi", "avi", "zmbv", Zmbv, "pcm_s16le", Pcm, "Zip Motion Blocks lossless AVI"),
            F("avi_flashsv", "Flash Screen", "AVI · Flash Screen Video  (.avi)", ".avi", "avi", "flashsv", FlashSv, "libmp3lame", Mp3, "Flash Screen Video AVI"),

            // Windows / legacy
            F("wmv", "WMV", "WMV / ASF · WMV2  (.wmv)", ".wmv", "asf", "wmv2", Wmv, "wmav2", Wma, "Windows Media Video with WMA audio"),
            F("flv_h264", "FLV H.264", "FLV · H.264  (.flv)", ".flv", "flv", "libx264", X264, "aac", Aac, "Flash Video with H.264 and AAC"),
            F("flv_flv1", "FLV Sorenson", "FLV · Sorenson Spark  (.flv)", ".flv", "flv", "flv", Flv1, "libmp3lame", Mp3, "Classic Sorenson Spark Flash Video"),

            // Optical disc / disc-style
            F("mpeg1", "MPEG-1", "MPEG-1 · MPEG-1 video  (.mpg)", ".mpg", "mpeg", "mpeg1video", Mpeg1, "mp2", Mp2, "Classic MPEG-1 program stream"),
            F("mpeg2", "MPEG-2", "MPEG-2 · MPEG-2 video  (.mpg)", ".mpg", "mpeg", "mpeg2video", Mpeg2, "mp2", Mp2, "MPEG-2 program stream"),
            F("dvd", "DVD-Video", "DVD · MPEG-2 / AC-3  (.vob)", ".vob", "dvd", "mpeg2video", Dvd, "ac3", Ac3, "DVD-Video compliant MPEG-2", "-muxdelay 0 -muxpreload 0"),
            F("vob", "VOB MPEG-2", "VOB · MPEG-2 / AC-3  (.vob)", ".vob", "vob", "mpeg2video", Dvd, "ac3", Ac3, "VOB container with MPEG-2", "-muxdelay 0 -muxpreload 0"),

            // Transport stream & AVCHD
            F("ts_h264", "TS H.264", "MPEG-TS · H.264  (.ts)", ".ts", "mpegts", "libx264", X264, "aac", Aac, "Transport stream with H.264"),
            F("ts_mpeg2", "TS MPEG-2", "MPEG-TS · MPEG-2  (.ts)", ".ts", "mpegts", "mpeg2video", Mpeg2, "mp2", Mp2, "Transport stream with MPEG-2"),
            F("m2ts", "M2TS", "M2TS · H.264  (.m2ts)", ".m2ts", "mpegts", "libx264", X264, "ac3", Ac3, "Blu-ray style M2TS with H.264"),
            F("mts", "MTS", "MTS · H.264  (.mts)", ".mts", "mpegts", "libx264", X264, "ac3", Ac3, "AVCHD style MTS with H.264"),

            // Mobile & Flash mp4 flavours
            F("3gp", "3GP", "3GP · H.264  (.3gp)", ".3gp", "3gp", "libx264", X264, "aac", Aac96, "Mobile 3GP video", "-movflags +faststart"),
            F("3g2", "3G2", "3G2 · H.264  (.3g2)", ".3g2", "3g2", "libx264", X264, "aac", Aac96, "Mobile 3G2 video", "-movflags +faststart"),
            F("f4v", "F4V", "F4V · H.264  (.f4v)", ".f4v", "f4v", "libx264", X264, "aac", Aac, "Flash MP4 video", "-movflags +faststart"),
            F("m4v", "M4V", "M4V · H.264  (.m4v)", ".m4v", "mp4", "libx264", X264, "aac", Aac, "Apple M4V video", "-movflags +faststart"),

            // Open & pro intermediates
            F("ogv", "OGV Theora", "OGV · Theora  (.ogv)", ".ogv", "ogg", "libtheora", Theora, "libvorbis", Vorbis, "Open Theora video with Vorbis audio"),
            F("mxf_dnxhd", "MXF DNxHD", "MXF · DNxHD / DNxHR  (.mxf)", ".mxf", "mxf", "dnxhd", DnxHd, "pcm_s16le", Pcm, "Broadcast MXF with Avid DNxHR"),
            F("nut_ffv1", "NUT FFV1", "NUT · FFV1 lossless  (.nut)", ".nut", "nut", "ffv1", Ffv1, "flac", Flac, "Experimental NUT lossless container"),
            F("wtv", "WTV", "WTV · MPEG-2  (.wtv)", ".wtv", "wtv", "mpeg2video", Mpeg2, "mp2", Mp2, "Windows Media Center WTV"),
            F("dv", "DV", "DV · DV video  (.dv)", ".dv", "dv", "dvvideo", DvVideo, "pcm_s16le", PcmStereo, "Standard definition DV tape video", null, "scale=720:576,setsar=1", 25),
            F("swf", "SWF", "SWF · Sorenson Spark  (.swf)", ".swf", "swf", "flv", Flv1, "libmp3lame", Mp3Swf, "Flash SWF animation with video"),
            F("rm", "RealMedia", "RM · RealVideo 2  (.rm)", ".rm", "rm", "rv20", Rv20, "ac3", Ac3, "Classic RealMedia video"),
            F("roq", "RoQ", "ROQ · id RoQ  (.roq)", ".roq", "roq", "roqvideo", RoqVideo, null, null, "id Software RoQ game video", null, "scale=320:240", 30),

            // Animation & web images
            F("gif", "Animated GIF", "GIF · animated  (.gif)", ".gif", "gif", "gif", GifVideo, null, null, "Animated GIF with an optimized palette", "-loop 0", null, 0, true),
            F("apng", "Animated PNG", "APNG · animated  (.apng)", ".apng", "apng", "apng", ApngVideo, null, null, "Animated PNG with alpha", "-plays 0", null, 0, true),
            F("webp", "Animated WebP", "WebP · animated  (.webp)", ".webp", "webp", "libwebp_anim", WebPVideo, null, null, "Animated WebP with alpha", "-loop 0", null, 0, true),

            // Raw / debug streams
            F("y4m", "Y4M", "Y4M · raw YUV  (.y4m)", ".y4m", "yuv4mpegpipe", "rawvideo", RawVideo, null, null, "Uncompressed YUV4MPEG video"),
            F("ivf_vp9", "IVF VP9", "IVF · VP9  (.ivf)", ".ivf", "ivf", "libvpx-vp9", Vp9, null, null, "Raw VP9 IVF video"),
            F("ivf_av1", "IVF AV1", "IVF · AV1  (.ivf)", ".ivf", "ivf", "libaom-av1", Av1, null, null, "Raw AV1 IVF video"),
            F("obu_av1", "AV1 OBU", "OBU · AV1  (.obu)", ".obu", "obu", "libaom-av1", Av1, null, null, "Raw AV1 OBU video"),
            F("h264_raw", "Raw H.264", "H.264 · raw  (.h264)", ".h264", "h264", "libx264", X264, null, null, "Raw H.264 Annex B video"),
            F("hevc_raw", "Raw HEVC", "H.265 / HEVC · raw  (.h265)", ".h265", "hevc", "libx265", X265, null, null, "Raw HEVC Annex B video"),
            F("mpeg1_raw", "Raw MPEG-1", "MPEG-1 · raw  (.m1v)", ".m1v", "mpeg1video", "mpeg1video", Mpeg1, null, null, "Raw MPEG-1 video"),
            F("mpeg2_raw", "Raw MPEG-2", "MPEG-2 · raw  (.m2v)", ".m2v", "mpeg2video", "mpeg2video", Mpeg2, null, null, "Raw MPEG-2 video"),
            F("mjpeg_raw", "Raw MJPEG", "Motion JPEG · raw  (.mjpeg)", ".mjpeg", "mjpeg", "mjpeg", Mjpeg, null, null, "Raw Motion JPEG video"),
            F("h261_raw", "Raw H.261", "H.261 · raw  (.h261)", ".h261", "h261", "h261", H261, null, null, "Raw H.261 video", null, "scale=176:144", 25),
            F("h263_raw", "Raw H.263", "H.263 · raw  (.h263)", ".h263", "h263", "h263", H263, null, null, "Raw H.263 video", null, "scale=176:144", 25)
        };

        /// <summary>
        /// Gives 70 for the list as written; it reads All on each call, so it follows any entries
        /// added there.
        /// </summary>
        public static int Count => All.Count;

        public static VideoOutputFormat ById(string id)
        {
            // A linear, case-insensitive scan that returns the first match, so "MP4_H264" finds
            // mp4_h264. An unknown id returns the default value, and so does a null id, because no
            // entry's Id is null.
            return All.FirstOrDefault(f => string.Equals(f.Id, id, StringComparison.OrdinalIgnoreCase));
        }
    }
}
