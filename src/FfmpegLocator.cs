/*
 * Finds or installs the FFmpeg executable the app runs and caches the chosen path for the process.
 * EnsureFfmpeg first rechecks a cached path cheaply, then tries two folders in order under a lock.
 * In each folder an existing file is accepted only if its SHA-256 equals that of the inflated
 * embedded resource; otherwise the resource is extracted to a temp file, moved into place and
 * checked again. The embedded hash is computed once and reused. If no folder yields a matching
 * copy, an InvalidOperationException carrying the last caught error is thrown.
 */
using System;
using System.IO;
using System.Reflection;
using System.IO.Compression;
using System.Security.Cryptography;

namespace VfcNxt
{
    /// <summary>
    /// Locates a usable FFmpeg executable.
    ///
    /// VFC NXT is effectively an FFmpeg front-end - without FFmpeg it cannot convert a
    /// single video. Rather than asking end users to install FFmpeg system wide, the
    /// FFmpeg 9.1 build is carried inside the executable as a Deflate-compressed
    /// embedded resource and extracted on first run, making the application fully
    /// self-contained: one download, nothing to install, no PATH editing.
    ///
    /// The folders tried, in order, are:
    ///  1. the user's local application data folder
    ///  2. the temporary folder
    /// In each, a valid existing copy is used; otherwise the embedded copy is extracted there.
    /// </summary>
    internal static class FfmpegLocator
    {
        private const string ResourceName = "VfcNxt.ffmpeg.deflate";
        private const string FfmpegFileName = "ffmpeg-9.1.exe";
        /// <summary>
        /// 20 × 1024 × 1024 = 20,971,520 bytes; the L suffix keeps the product a long. Smaller
        /// files fail IsUsable before any hashing.
        /// </summary>
        private const long MinimumValidSize = 20L * 1024 * 1024;

        /// <summary>
        /// Serializes resolution and extraction among threads of this process; other processes are
        /// handled by the temp-file-then-move step in ExtractResource.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Assigned only after a hash match, but read without the lock on the fast path.
        /// </summary>
        private static string _resolvedPath;
        /// <summary>
        /// Filled lazily by EmbeddedHash; every call to it comes from code already holding Gate.
        /// </summary>
        private static byte[] _embeddedHash;

        /// <summary>Returns the path to a working ffmpeg executable, extracting the
        /// embedded build on first use. Throws InvalidOperationException if FFmpeg
        /// cannot be made available.</summary>
        public static string EnsureFfmpeg(Action<string> status)
        {
            // The fast path checks only existence, size and the MZ header, not the hash, so repeat
            // calls skip rehashing; a deleted or truncated file sends the call into full
            // resolution.
            if (!string.IsNullOrEmpty(_resolvedPath) && IsUsable(_resolvedPath))
            {
                return _resolvedPath;
            }

            lock (Gate)
            {
                // Checked again after taking the lock, because another thread may have finished
                // resolving while this one waited.
                if (!string.IsNullOrEmpty(_resolvedPath) && IsUsable(_resolvedPath))
                {
                    return _resolvedPath;
                }

                // Local application data is tried first; the temp folder is used only if the first
                // folder throws or its copy fails verification.
                string[] candidateDirs = new string[]
                {
                    Path.Combine(Environment.GetFolderPath(
                        Environment.SpecialFolder.LocalApplicationData), "VFC NXT", "engine"),
                    Path.Combine(Path.GetTempPath(), "VFC NXT", "engine")
                };

                Exception lastError = null;
                foreach (string dir in candidateDirs)
                {
                    try
                    {
                        Directory.CreateDirectory(dir);
                        string path = Path.Combine(dir, FfmpegFileName);
                        // An existing copy is kept only on an exact hash match; a partial or
                        // different file is replaced below.
                        if (MatchesEmbedded(path))
                        {
                            _resolvedPath = path;
                            return path;
                        }

                        // status may be null; it is called only when extraction is about to
                        // happen, once per folder that needs it.
                        if (status != null)
                        {
                            status("Preparing the video engine (first run only)…");
                        }
                        // Clears any stale file so File.Move has a free target; if the delete
                        // fails, the move raises IOException, which ExtractResource handles.
                        TryDelete(path);
                        ExtractResource(path);
                        // If the freshly extracted file still does not match, no error is recorded
                        // and the loop moves on to the next folder.
                        if (MatchesEmbedded(path))
                        {
                            _resolvedPath = path;
                            return path;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only the latest failure is kept as the inner exception; it stays null if
                        // every folder failed by hash mismatch alone.
                        lastError = ex;
                    }
                }

                throw new InvalidOperationException(
                    "The built-in video engine could not be prepared. Make sure your " +
                    "antivirus is not blocking the app and try again.", lastError);
            }
        }

        private static void ExtractResource(string target)
        {
            using (Stream resource = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream(ResourceName))
            {
                if (resource == null)
                {
                    throw new InvalidOperationException(
                        "The embedded video engine is missing from this build.");
                }

                // A GUID in "N" form gives each call its own temp name beside the target, and
                // FileMode.CreateNew makes the open fail rather than overwrite an existing file.
                string temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    using (DeflateStream inflated = new DeflateStream(resource, CompressionMode.Decompress))
                    using (FileStream output = new FileStream(temp, FileMode.CreateNew,
                        FileAccess.Write, FileShare.None, 1 << 17, FileOptions.SequentialScan))
                    {
                        // 1 << 17 = 131,072 bytes; the binary is inflated in chunks and never held
                        // in memory whole.
                        byte[] buffer = new byte[1 << 17];
                        int read;
                        while ((read = inflated.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            output.Write(buffer, 0, read);
                        }
                    }

                    // Another instance may be writing to the same place; tolerate it.
                    try
                    {
                        // The target name appears only after the whole file is written, so a
                        // reader never sees a half-written executable.
                        File.Move(temp, target);
                    }
                    catch (IOException)
                    {
                        // An IOException is tolerated only when a matching file now sits at the
                        // target; the temp file is then removed and the call returns normally.
                        if (MatchesEmbedded(target))
                        {
                            TryDelete(temp);
                            return;
                        }
                        throw;
                    }
                }
                catch
                {
                    // Any failure while writing or moving removes the temp file before the
                    // exception goes back to EnsureFfmpeg's loop.
                    TryDelete(temp);
                    throw;
                }
            }
        }

        private static bool IsUsable(string path)
        {
            // Cheap check: every exception becomes false, so callers can use the result as a plain
            // condition.
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    return false;
                }
                FileInfo info = new FileInfo(path);
                if (info.Length < MinimumValidSize)
                {
                    return false;
                }
                using (FileStream stream = new FileStream(path, FileMode.Open,
                    FileAccess.Read, FileShare.Read))
                {
                    // PE files start with the "MZ" signature.
                    int a = stream.ReadByte();
                    int b = stream.ReadByte();
                    return a == 0x4D && b == 0x5A;
                }
            }
            catch
            {
                return false;
            }
        }

        private static byte[] EmbeddedHash()
        {
            // Inflates the whole resource a second time, apart from extraction, hashes the stream
            // and caches the result for the life of the process. A missing resource throws, and
            // MatchesEmbedded turns that into false.
            if (_embeddedHash == null)
            {
                using (Stream resource = Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream(ResourceName))
                {
                    if (resource == null)
                    {
                        throw new InvalidOperationException(
                            "The embedded video engine is missing from this build.");
                    }
                    using (DeflateStream inflated = new DeflateStream(resource, CompressionMode.Decompress))
                    using (SHA256 sha = SHA256.Create())
                    {
                        _embeddedHash = sha.ComputeHash(inflated);
                    }
                }
            }
            return _embeddedHash;
        }

        private static bool MatchesEmbedded(string path)
        {
            try
            {
                // IsUsable runs first so missing or small files are rejected without hashing; the
                // digests are then compared byte by byte, and any exception gives false.
                if (!IsUsable(path))
                {
                    return false;
                }
                byte[] expected = EmbeddedHash();
                byte[] actual;
                using (FileStream stream = new FileStream(path, FileMode.Open,
                    FileAccess.Read, FileShare.Read))
                using (SHA256 sha = SHA256.Create())
                {
                    actual = sha.ComputeHash(stream);
                }
                if (actual.Length != expected.Length)
                {
                    return false;
                }
                for (int i = 0; i < actual.Length; i++)
                {
                    if (actual[i] != expected[i])
                    {
                        return false;
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static void TryDelete(string path)
        {
            // Failures are ignored; a file that could not be removed surfaces later as a failed
            // move or a failed verification.
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }
    }
}
