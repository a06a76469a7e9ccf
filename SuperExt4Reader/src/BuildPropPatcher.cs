/*
 * Finds Android build-number properties (ro.* keys with build.id or display.id) in the partitions
 * a PartitionExplorer exposes, works out replacement values from a signature, and writes them back
 * into the image. Scan walks each partition for .prop files and records every matching line with
 * its raw byte offset and file-layout details. RecomputeChoice then fills in replacement values
 * and Settings ranks, and Patch splices them into each file, writes the file through
 * PatchFileBytes and checks it by reading it back. A separate path, AnalyzeSettingsDisplaySource,
 * reads text files for ro.build.display.id definitions, references and init setprop lines, and
 * PatchRuntimeDisplayAssignments rewrites those setprop expressions. Replacements are padded to
 * the original byte length when they fit, so files keep their size; otherwise the file size
 * changes and EROFS files can go through a grow path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace SuperExt4Reader
{
    public static class BuildPropPatcher
    {
        /// <summary>
        /// Display-id candidates used by DisplayIdReplacement; BestFit picks the longest one that
        /// fits the target length.
        /// </summary>
        private static readonly string[] DisplayWatermarks = new[] {
            "Moto-M Tool Power",
            "Moto-MToolPower",
            "MotoMToolPower",
            "MotoMTool"
        };

        /// <summary>
        /// Build-id candidates used by BuildIdReplacement. None of them contains a space.
        /// </summary>
        private static readonly string[] BuildIdWatermarks = new[] {
            "MotoMToolPower",
            "MotoMTool",
            "MMTP"
        };

        /// <summary>
        /// NormalizeDisplaySignature falls back to this whenever the given signature is empty or
        /// has no printable ASCII left after filtering.
        /// </summary>
        public const string DefaultDisplaySignature = "Moto-M Tool Power";

        /// <summary>
        /// One key=value line from a .prop file, recorded by TryMatchPropLine. It carries the raw
        /// byte range of the value so that BuildModifiedPropFile can splice a new value in without
        /// reparsing the file.
        /// </summary>
        public sealed class PropMatch
        {
            public string Partition;
            public string FilePath;
            public string Line; // trimmed
            public string Key; // e.g. "ro.build.id" or "ro.display.id"
            public string OriginalValue;
            public string ReplacementValue;
            /// <summary>
            /// Both flags are set by substring tests on the trimmed line. For a plain
            /// ro.build.display.id line only IsDisplayId is true, because ".build.id=" does not
            /// occur in it.
            /// </summary>
            public bool IsBuildId;
            public bool IsDisplayId;
            /// <summary>
            /// Set by RankSettingsDisplayCandidate: 0 for non-display matches, 10 for
            /// partition-specific display keys, and 100 or more for the exact ro.build.display.id
            /// key.
            /// </summary>
            public int SettingsRank;
            public string SettingsRankReason;
            public int ValueByteOffset; // offset into the file's raw bytes
            /// <summary>
            /// Counted in raw bytes from just after the first '=' up to the line break, so any
            /// trailing blanks that were trimmed out of OriginalValue are included.
            /// </summary>
            public int ValueByteLength; // bytes in original value excluding newline
            public bool IsCompressedErofs;
            public string Layout;
            public string Compression;
            public string LayoutNotes;
            /// <summary>
            /// Both flags stay true when no layout information could be read for the file.
            /// </summary>
            public bool InPlacePatchSupported = true;
            public bool InPlacePatchSafe = true;

            /// <summary>A copy, so that a scan made from this match leaves the match itself as it was.</summary>
            internal PropMatch Clone()
            {
                return (PropMatch)MemberwiseClone();
            }
        }

        /// <summary>
        /// Output of Scan and input to Patch. ReplacementValue on each match only becomes
        /// meaningful after RecomputeChoice has run.
        /// </summary>
        public sealed class ScanResult
        {
            public List<PropMatch> Matches { get; } = new List<PropMatch>();
            /// <summary>
            /// Holds int.MaxValue until RecomputeChoice takes the minimum. Scan sets it to 0 when
            /// nothing matched.
            /// </summary>
            public int MinValueLength { get; set; } = int.MaxValue;
            /// <summary>
            /// Remains null when there are no matches; Patch refuses to run in that case.
            /// </summary>
            public string ChosenBrand { get; set; }
            public string Signature { get; set; }
        }

        /// <summary>
        /// PatchedFiles holds "partition:path" entries, and only for files whose readback matched
        /// the intended bytes.
        /// </summary>
        public sealed class PatchResult
        {
            public bool Success;
            public string Error;
            public string ChosenBrand;
            public List<string> PatchedFiles { get; } = new List<string>();
            public List<string> Warnings { get; } = new List<string>();
        }

        /// <summary>
        /// A null or blank signature becomes the default. A failure to list partitions, or a
        /// partition that yields no matches, simply adds nothing to the result.
        /// </summary>
        public static ScanResult Scan(PartitionExplorer explorer, string signature = null)
        {
            var result = new ScanResult { Signature = NormalizeDisplaySignature(signature) };

            List<PartitionInfo> partitions;
            // If listing fails, the empty result keeps MinValueLength at int.MaxValue and
            // ChosenBrand at null, so Patch rejects it.
            try { partitions = explorer.ListPartitions(); }
            catch { return result; }

            foreach (var p in partitions)
            {
                // The same file systems are skipped by AnalyzeSettingsDisplaySource, so the two
                // walks cover the same partitions.
                if (p.FileSystem == "unknown" || p.FileSystem == "f2fs") continue;
                ScanPartition(explorer, p.Name, result);
            }

            if (result.Matches.Count == 0)
            {
                // With no matches, RecomputeChoice is not run, so ChosenBrand stays null.
                result.MinValueLength = 0;
                return result;
            }

            RecomputeChoice(result);
            return result;
        }

        /// <summary>
        /// Recomputes MinValueLength, ChosenBrand and each PropMatch's ReplacementValue
        /// and settings rank from the current matches and signature.
        /// </summary>
        public static void RecomputeChoice(ScanResult result)
        {
            if (result == null || result.Matches.Count == 0)
            {
                if (result != null) { result.MinValueLength = 0; result.ChosenBrand = null; }
                return;
            }

            // Example: matches with value lengths 30, 12 and 40 give MinValueLength 12. Patch only
            // uses this value in its error message.
            result.MinValueLength = result.Matches.Min(m => m.ValueByteLength);

            foreach (var m in result.Matches)
            {
                // MakeReplacement pads each value to that match's own ValueByteLength, so matches
                // in the same result can end up with different replacement lengths.
                m.ReplacementValue = MakeReplacement(m, result.Signature);
                RankSettingsDisplayCandidate(m);
            }

            result.ChosenBrand = NormalizeDisplaySignature(result.Signature);
        }

        /// <summary>
        /// Picks the display-id match most likely to be shown as the Settings build number: highest
        /// rank first, then earlier partition load order, then path. Returns null when there is no
        /// display-id match or the best one has no positive rank.
        /// </summary>
        public static DisplayTarget SelectLikelySettingsDisplayId(ScanResult scan)
        {
            if (scan == null) return null;

            var best = scan.Matches
                .Where(m => m.IsDisplayId)
                .OrderByDescending(m => m.SettingsRank)
                .ThenBy(m => PartitionLoadOrder(m.Partition))
                .ThenBy(m => m.FilePath, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault();

            if (best == null || best.SettingsRank <= 0) return null;
            return new DisplayTarget { Match = best, Reason = best.SettingsRankReason };
        }

        /// <summary>
        /// Uses the same ordering as SelectLikelySettingsDisplayId but returns every display-id
        /// match, rank 0 included. When a selection exists, it is the first element here.
        /// </summary>
        public static List<PropMatch> GetSettingsDisplayCandidates(ScanResult scan)
        {
            if (scan == null) return new List<PropMatch>();
            return scan.Matches
                .Where(m => m.IsDisplayId)
                .OrderByDescending(m => m.SettingsRank)
                .ThenBy(m => PartitionLoadOrder(m.Partition))
                .ThenBy(m => m.FilePath, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        public static ScanResult CreateSingleTargetScan(PropMatch target)
        {
            // The target is copied: its replacement here has the default signature, not its scan's.
            var result = new ScanResult { Signature = NormalizeDisplaySignature(null) };
            if (target != null)
                result.Matches.Add(target.Clone());
            // A null target leaves the result empty, so ChosenBrand stays null and Patch rejects
            // the scan.
            RecomputeChoice(result);
            return result;
        }

        /// <summary>
        /// Narrows a scan to the matches that share the target's partition, file and key, and keeps
        /// the scan's signature.
        /// </summary>
        public static ScanResult CreateTargetScan(ScanResult scan, PropMatch target)
        {
            var result = new ScanResult { Signature = NormalizeDisplaySignature(scan?.Signature) };
            if (scan != null && target != null)
            {
                foreach (var match in scan.Matches.Where(m =>
                    string.Equals(m.Partition, target.Partition, StringComparison.Ordinal) &&
                    string.Equals(m.FilePath, target.FilePath, StringComparison.Ordinal) &&
                    string.Equals(m.Key, target.Key, StringComparison.Ordinal)))
                {
                    // The same PropMatch objects are added, not copies. RecomputeChoice below
                    // therefore rewrites their ReplacementValue and rank, but it does so with the
                    // same normalized signature.
                    result.Matches.Add(match);
                }
            }
            RecomputeChoice(result);
            return result;
        }

        /// <summary>
        /// Builds one preview per runtime assignment. The replacement expression is fitted to the
        /// original expression's UTF-8 byte count by MakeRuntimeDisplayExpression.
        /// </summary>
        public static List<RuntimePatchPreview> GetRuntimeDisplayPatchPreviews(DisplaySourceAnalysis analysis)
        {
            var previews = new List<RuntimePatchPreview>();
            if (analysis == null) return previews;

            foreach (var assignment in analysis.RuntimeAssignments)
            {
                // The length is counted in UTF-8 bytes, not chars, because the patch is applied to
                // raw file bytes.
                int originalLength = Encoding.UTF8.GetByteCount(assignment.Expression ?? string.Empty);
                string replacement = MakeRuntimeDisplayExpression(assignment.Expression, analysis.Signature);
                previews.Add(new RuntimePatchPreview
                {
                    Assignment = assignment,
                    ReplacementExpression = replacement,
                    ExpressionByteLength = originalLength
                });
            }

            return previews;
        }

        /// <summary>
        /// Rewrites every parsed setprop ro.build.display.id expression, one file at a time. It
        /// stops at the first read, patch or verification failure, so files earlier in the order
        /// may already be written when an error is returned.
        /// </summary>
        public static PatchResult PatchRuntimeDisplayAssignments(PartitionExplorer explorer, DisplaySourceAnalysis analysis)
        {
            // ChosenBrand reports the signature the expressions are built from. It falls back to
            // the default when there is no analysis.
            var result = new PatchResult { ChosenBrand = analysis == null ? DefaultDisplaySignature : NormalizeDisplaySignature(analysis.Signature) };
            var previews = GetRuntimeDisplayPatchPreviews(analysis);
            if (previews.Count == 0)
            {
                result.Error = "No runtime ro.build.display.id assignment was found.";
                return result;
            }

            // Files are handled in partition load order and then by path, matching the order used
            // elsewhere in this class.
            var grouped = previews
                .GroupBy(p => (p.Assignment.Partition, p.Assignment.FilePath))
                .OrderBy(g => PartitionLoadOrder(g.Key.Partition))
                .ThenBy(g => g.Key.FilePath, StringComparer.OrdinalIgnoreCase);

            foreach (var group in grouped)
            {
                string partition = group.Key.Partition;
                string filePath = group.Key.FilePath;
                byte[] original;
                try
                {
                    original = explorer.ReadFile(partition, filePath);
                }
                catch (Exception ex)
                {
                    result.Error = "Could not read runtime assignment file " + partition + ":" + filePath + " -- " + ex.Message;
                    return result;
                }

                // A null read is treated like a thrown read error, and the whole operation stops.
                if (original == null)
                {
                    result.Error = "Could not read runtime assignment file " + partition + ":" + filePath;
                    return result;
                }

                var working = original;
                bool patchedAny = false;
                // Lines are patched from the bottom up. An edit that changes the length of a line
                // only shifts bytes after it, so the lines still to be patched keep their
                // positions. Each step works on the previous step's output.
                foreach (var item in group.OrderByDescending(p => p.Assignment.LineNumber))
                {
                    if (!TryPatchRuntimeDisplayLine(working, item.Assignment.LineNumber, item.ReplacementExpression, out var updated, out var patchError))
                    {
                        result.Error = "Could not patch runtime assignment " + partition + ":" + filePath + ":" + item.Assignment.LineNumber + " -- " + patchError;
                        return result;
                    }

                    working = updated;
                    patchedAny = true;
                }

                if (!patchedAny)
                    continue;

                // Writes all of this file's edits at once. The grow fallback is allowed, so a size
                // change on EROFS can still be written.
                var patchResult = PatchFileBytes(explorer, partition, filePath, original, working, true);
                if (!patchResult.Success)
                {
                    result.Error = "Patch failed for runtime assignment file " + partition + ":" + filePath + " -- " + patchResult.Error;
                    return result;
                }

                byte[] readback = null;
                try
                {
                    readback = explorer.ReadFile(partition, filePath);
                }
                catch { }

                // A write counts only if the bytes read back equal the intended ones. A read that
                // throws is treated the same as a mismatch.
                if (readback == null || !BytesEqual(readback, working))
                {
                    result.Error = "Readback verification failed for runtime assignment file " + partition + ":" + filePath + ".";
                    return result;
                }

                result.PatchedFiles.Add(partition + ":" + filePath);
            }

            // Success requires at least one verified file.
            result.Success = result.PatchedFiles.Count > 0;
            if (!result.Success)
                result.Error = "No runtime assignment files were patched.";

            return result;
        }

        /// <summary>
        /// A key=value line found by AnalyzeTextFile. LineNumber is 1-based after CR, LF and CRLF
        /// are all treated as line breaks.
        /// </summary>
        public sealed class PropEntry
        {
            public string Partition;
            public string FilePath;
            public string Key;
            public string Value;
            public bool IsCompressedErofs;
            public int LineNumber;
        }

        /// <summary>
        /// Any non-comment line that mentions a build or display property name, kept with its
        /// trimmed text.
        /// </summary>
        public sealed class PropReference
        {
            public string Partition;
            public string FilePath;
            public int LineNumber;
            public string Text;
        }

        /// <summary>
        /// Collected by AnalyzeSettingsDisplaySource. Conclusion and Evidence summarize which of
        /// the found sources is likely to drive the Settings build number.
        /// </summary>
        public sealed class DisplaySourceAnalysis
        {
            public List<PropEntry> ExactDisplayProperties { get; } = new List<PropEntry>();
            public List<PropEntry> RelatedProperties { get; } = new List<PropEntry>();
            public List<PropReference> References { get; } = new List<PropReference>();
            public List<RuntimeDisplayAssignment> RuntimeAssignments { get; } = new List<RuntimeDisplayAssignment>();
            /// <summary>
            /// Set to the first exact ro.build.display.id entry by partition load order, path and
            /// line number. It stays null when none exists.
            /// </summary>
            public PropEntry StaticSource;
            public List<string> Evidence { get; } = new List<string>();
            public string Conclusion;
            public string Signature { get; set; }
        }

        public sealed class RuntimeDisplayAssignment
        {
            public string Partition;
            public string FilePath;
            public int LineNumber;
            public string Expression;
            /// <summary>
            /// Names taken from ${...} references in the expression, in the order first seen, with
            /// no duplicates.
            /// </summary>
            public List<string> ReferencedProperties { get; } = new List<string>();
        }

        public sealed class RuntimePatchPreview
        {
            public RuntimeDisplayAssignment Assignment;
            public string ReplacementExpression;
            /// <summary>
            /// The original expression's byte length. ReplacementExpression is padded or cut to
            /// this length.
            /// </summary>
            public int ExpressionByteLength;
        }

        public sealed class DisplayTarget
        {
            public PropMatch Match;
            public string Reason;
        }

        /// <summary>
        /// Same as the overload below, using the default signature.
        /// </summary>
        public static DisplaySourceAnalysis AnalyzeSettingsDisplaySource(PartitionExplorer explorer)
        {
            return AnalyzeSettingsDisplaySource(explorer, null);
        }

        /// <summary>
        /// Walks the text files of each partition, then reports the strongest source found, checked
        /// in this order: a static ro.build.display.id entry, a setprop runtime assignment, any
        /// textual reference, and finally nothing.
        /// </summary>
        public static DisplaySourceAnalysis AnalyzeSettingsDisplaySource(PartitionExplorer explorer, string signature)
        {
            var analysis = new DisplaySourceAnalysis { Signature = NormalizeDisplaySignature(signature) };
            if (explorer == null)
            {
                analysis.Conclusion = "No image is open.";
                return analysis;
            }

            List<PartitionInfo> partitions;
            try { partitions = explorer.ListPartitions(); }
            catch { analysis.Conclusion = "Could not list partitions."; return analysis; }

            foreach (var p in partitions)
            {
                if (p.FileSystem == "unknown" || p.FileSystem == "f2fs") continue;
                AnalyzePartition(explorer, p.Name, analysis);
            }

            // Sorting makes the chosen static source deterministic: system comes before vendor and
            // the others, then path, then line number.
            var exact = analysis.ExactDisplayProperties
                .OrderBy(e => PartitionLoadOrder(e.Partition))
                .ThenBy(e => e.FilePath, StringComparer.OrdinalIgnoreCase)
                .ThenBy(e => e.LineNumber)
                .ToList();

            if (exact.Count > 0)
            {
                analysis.StaticSource = exact[0];
                analysis.Evidence.Add("Found static ro.build.display.id property. android.os.Build.DISPLAY reads ro.build.display.id.");
                if (exact.Count > 1)
                    analysis.Evidence.Add("Multiple ro.build.display.id definitions exist; patching only the selected source may not affect devices with a different property load order.");
                analysis.Conclusion = "Static ro.build.display.id exists; use the selected source as the safest Settings build-number target.";
                return analysis;
            }

            if (analysis.RuntimeAssignments.Count > 0)
            {
                analysis.Evidence.Add("Found init/runtime setprop assignment(s) for ro.build.display.id.");
                // Only the first three assignments are listed as evidence; all of them remain in
                // RuntimeAssignments.
                foreach (var assignment in analysis.RuntimeAssignments.Take(3))
                {
                    string refs = assignment.ReferencedProperties.Count == 0
                        ? "no ${prop} references"
                        : string.Join(", ", assignment.ReferencedProperties);
                    analysis.Evidence.Add("Runtime expression depends on: " + refs);
                }

                analysis.Conclusion = "ro.build.display.id is created at runtime. Patch the init setprop assignment directly when possible; only patch build.id if no runtime assignment can be patched.";
                return analysis;
            }

            // References also holds lines that mention only ro.build.id or similar names. This
            // check looks for the exact display key specifically.
            var dynamicRef = analysis.References.FirstOrDefault(r =>
                r.Text.IndexOf("ro.build.display.id", StringComparison.OrdinalIgnoreCase) >= 0);
            if (dynamicRef != null)
            {
                analysis.Evidence.Add("Found a static reference to ro.build.display.id, but no direct property assignment was parsed.");
                analysis.Conclusion = "A runtime/init reference may create ro.build.display.id. Inspect the reference lines before patching a source property.";
                return analysis;
            }

            analysis.Conclusion = "No static ro.build.display.id property or reference was found. Offline analysis cannot prove which property Settings shows on this image.";
            return analysis;
        }

        /// <summary>
        /// Writes each scan's replacement values into its files. By default it skips compressed
        /// EROFS files and build.id matches and adds a warning for each one skipped. A failed write
        /// stops the run at once, while read errors, exceptions and readback mismatches only add
        /// warnings.
        /// </summary>
        public static PatchResult Patch(PartitionExplorer explorer, ScanResult scan, bool allowCompressedErofs = false, bool includeBuildId = false)
        {
            var result = new PatchResult { ChosenBrand = scan.ChosenBrand };
            // ChosenBrand is null only when the scan had no matches, since RecomputeChoice always
            // sets a non-empty value otherwise.
            if (string.IsNullOrEmpty(scan.ChosenBrand))
            {
                result.Success = false;
                result.Error = "No brand string fits the minimum value length of " + scan.MinValueLength + " bytes.";
                return result;
            }

            // Groups the matches by file so that each file is read and written once. Groups that
            // contain compressed EROFS matches come first, then partition load order, then path.
            var groups = scan.Matches
                .Where(m => allowCompressedErofs || !m.IsCompressedErofs)
                .Where(m => includeBuildId || !m.IsBuildId)
                .GroupBy(m => (m.Partition, m.FilePath))
                .OrderByDescending(g => g.Any(m => m.IsCompressedErofs))
                .ThenBy(g => PartitionLoadOrder(g.Key.Partition))
                .ThenBy(g => g.Key.FilePath, StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (!allowCompressedErofs)
            {
                foreach (var skipped in scan.Matches.Where(m => m.IsCompressedErofs)
                    .Select(m => m.Partition + ":" + m.FilePath)
                    .Distinct())
                {
                    result.Warnings.Add("Skipped compressed EROFS file: " + skipped);
                }
            }
            if (!includeBuildId)
            {
                foreach (var skippedBuild in scan.Matches.Where(m => m.IsBuildId)
                    .Select(m => m.Partition + ":" + m.FilePath + " " + m.Key)
                    .Distinct())
                {
                    result.Warnings.Add("Skipped build.id by default: " + skippedBuild);
                }
            }

            foreach (var group in groups)
            {
                string partition = group.Key.Partition;
                string filePath = group.Key.FilePath;

                try
                {
                    byte[] original = explorer.ReadFile(partition, filePath);
                    if (original == null)
                    {
                        result.Warnings.Add("Could not read: " + partition + ":" + filePath);
                        continue;
                    }

                    // Applies all of this file's matches in a single splice pass.
                    byte[] modified = BuildModifiedPropFile(original, group, result);
                    // If the replacements equal the current bytes, nothing is written, and the
                    // file is not counted as patched.
                    if (BytesEqual(original, modified))
                        continue;

                    var patchResult = PatchFileBytes(explorer, partition, filePath, original, modified, true);
                    if (!patchResult.Success)
                    {
                        result.Warnings.Add("Patch failed for " + partition + ":" + filePath + " -- " + patchResult.Error);
                        // Aborts the run. Files written earlier in the loop remain modified.
                        result.Success = false;
                        result.Error = "Patch failed before all target files were updated. Work from a clean image copy and retry.";
                        return result;
                    }

                    byte[] readback = null;
                    try { readback = explorer.ReadFile(partition, filePath); } catch { }
                    // A mismatch here only adds a warning, and the file is left out of
                    // PatchedFiles.
                    if (readback == null || !BytesEqual(readback, modified))
                    {
                        result.Warnings.Add("Readback verification failed for " + partition + ":" + filePath + ". The image bytes do not match the intended patched file.");
                    }
                    else
                    {
                        result.PatchedFiles.Add(partition + ":" + filePath);
                    }
                }
                catch (Exception ex)
                {
                    // An exception while handling one file is recorded as a warning, and the loop
                    // moves on to the next file.
                    result.Warnings.Add("Error patching " + partition + ":" + filePath + " -- " + ex.Message);
                }
            }

            // Success means at least one file was written and verified, even if other files
            // produced warnings.
            result.Success = result.PatchedFiles.Count > 0;
            if (!result.Success && string.IsNullOrEmpty(result.Error))
                result.Error = "No files were patched.";

            return result;
        }

        /// <summary>
        /// Rebuilds the file by copying bytes between matches and writing each replacement in place
        /// of its value range. Example: value bytes at offset 12 with length 7 and an 11-byte
        /// replacement give output bytes 0-11, then the replacement, then the original bytes from
        /// 19 onward. The file grows by 4 bytes.
        /// </summary>
        private static byte[] BuildModifiedPropFile(byte[] fileBytes, IEnumerable<PropMatch> matches, PatchResult result)
        {
            if (fileBytes == null)
                return Array.Empty<byte>();

            var ordered = matches
                .Where(m => m != null)
                .OrderBy(m => m.ValueByteOffset)
                .ToList();

            using (var outMs = new MemoryStream(fileBytes.Length + 256))
            {
                int cursor = 0;
                foreach (var m in ordered)
                {
                    // Ranges that overlap an earlier match or fall outside the file are skipped
                    // with a warning, so the cursor only moves forward.
                    if (m.ValueByteOffset < cursor || m.ValueByteOffset < 0 || m.ValueByteOffset + m.ValueByteLength > fileBytes.Length)
                    {
                        if (result != null)
                            result.Warnings.Add("Value offset out of range: " + m.Partition + ":" + m.FilePath + " line=" + m.Key);
                        continue;
                    }
                    outMs.Write(fileBytes, cursor, m.ValueByteOffset - cursor);
                    // A match with no computed replacement falls back to the default signature.
                    string replacement = m.ReplacementValue ?? MakeReplacement(m, null);
                    byte[] newBytes = Encoding.UTF8.GetBytes(replacement);
                    outMs.Write(newBytes, 0, newBytes.Length);
                    cursor = m.ValueByteOffset + m.ValueByteLength;
                }
                // Copies everything after the last replaced value, including the final newline.
                outMs.Write(fileBytes, cursor, fileBytes.Length - cursor);
                return outMs.ToArray();
            }
        }

        /// <summary>
        /// Chooses how to write a file. EROFS files whose size changes, or that are compressed,
        /// first try PatchErofsFileByAppendingToPadding; every other file goes to PatchBytes. If
        /// the layout lookup fails, layout stays null and the in-place path is used.
        /// </summary>
        private static SuperImageZeroPatcher.PatchResult PatchFileBytes(PartitionExplorer explorer, string partition, string filePath, byte[] original, byte[] modified, bool allowGrowFallback)
        {
            PartitionFileLayoutInfo layout = null;
            try { layout = explorer.GetFileLayoutInfo(partition, filePath); }
            catch { }

            bool needsErofsGrowPatch =
                layout != null &&
                string.Equals(layout.FileSystem, "erofs", StringComparison.OrdinalIgnoreCase) &&
                modified != null &&
                original != null &&
                (modified.Length != original.Length || layout.IsCompressed);

            if (allowGrowFallback && needsErofsGrowPatch)
            {
                var grown = explorer.PatchErofsFileByAppendingToPadding(partition, filePath, modified);
                // A failed grow attempt falls through to PatchBytes only when the size is
                // unchanged, which leaves the compressed same-size case. Results of a
                // size-changing attempt are returned whether they succeeded or not.
                if (grown.Success || modified.Length != original.Length)
                    return grown;
            }

            return explorer.PatchBytes(partition, filePath, modified, false);
        }

        /// <summary>
        /// Ordinal byte comparison. A null on either side counts as not equal, so two nulls also
        /// compare unequal.
        /// </summary>
        private static bool BytesEqual(byte[] left, byte[] right)
        {
            if (left == null || right == null || left.Length != right.Length)
                return false;
            for (int i = 0; i < left.Length; i++)
            {
                if (left[i] != right[i])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Breadth-first walk from "/". The visited set stops a directory path from being queued
        /// twice, and a directory that cannot be listed is skipped.
        /// </summary>
        private static void ScanPartition(PartitionExplorer explorer, string partitionName, ScanResult result)
        {
            var queue = new Queue<string>();
            var visited = new HashSet<string>(StringComparer.Ordinal);
            queue.Enqueue("/");
            visited.Add("/");

            while (queue.Count > 0)
            {
                string cur = queue.Dequeue();
                List<PartitionFsEntry> entries;
                try { entries = explorer.ListDirectory(partitionName, cur); }
                catch { continue; }

                foreach (var e in entries)
                {
                    if (e.Name == "." || e.Name == "..") continue;
                    string fullPath = e.FullPath;

                    if (e.IsDirectory)
                    {
                        if (visited.Add(fullPath)) queue.Enqueue(fullPath);
                        continue;
                    }
                    if (!e.IsRegularFile) continue;
                    // Only regular files whose name ends in ".prop" (case-insensitive) are parsed.
                    if (!e.Name.EndsWith(".prop", StringComparison.OrdinalIgnoreCase)) continue;

                    TryScanPropFile(explorer, partitionName, fullPath, result);
                }
            }
        }

        /// <summary>
        /// Splits the file's raw bytes into lines and passes each line's byte range on, so offsets
        /// stay relative to the file's bytes. Empty or unreadable files are ignored.
        /// </summary>
        private static void TryScanPropFile(PartitionExplorer explorer, string partitionName, string filePath, ScanResult result)
        {
            byte[] data;
            try { data = explorer.ReadFile(partitionName, filePath); }
            catch { return; }
            if (data == null || data.Length == 0) return;
            PartitionFileLayoutInfo layout = null;
            try { layout = explorer.GetFileLayoutInfo(partitionName, filePath); }
            catch { }

            int lineStart = 0;
            // The loop runs to data.Length inclusive so that a last line with no trailing newline
            // is still processed.
            for (int i = 0; i <= data.Length; i++)
            {
                bool atEnd = (i == data.Length);
                bool isNewline = (!atEnd && (data[i] == (byte)'\n' || data[i] == (byte)'\r'));
                if (!atEnd && !isNewline)
                    continue;

                int lineEnd = i;
                // Example: "a=1\r\nb=2" gives the lines [0,3) and [5,8). The '\r' ends the first
                // line and the '\n' right after it is skipped.
                if (isNewline && data[i] == (byte)'\r' && i + 1 < data.Length && data[i + 1] == (byte)'\n')
                    i++; // treat CRLF as one break

                TryMatchPropLine(data, lineStart, lineEnd, partitionName, filePath, layout, result);
                // A lone '\r' or '\n' also ends a line. Blank lines between two break characters
                // reach TryMatchPropLine as empty ranges and are rejected there.
                lineStart = i + 1;
            }
        }

        /// <summary>
        /// Walks the partition like ScanPartition but considers more file types. It skips empty
        /// files, files over 2 MiB, names rejected by ShouldAnalyzeTextFile, and data that
        /// LooksBinary flags.
        /// </summary>
        private static void AnalyzePartition(PartitionExplorer explorer, string partitionName, DisplaySourceAnalysis analysis)
        {
            var queue = new Queue<string>();
            var visited = new HashSet<string>(StringComparer.Ordinal);
            queue.Enqueue("/");
            visited.Add("/");

            while (queue.Count > 0)
            {
                string cur = queue.Dequeue();
                List<PartitionFsEntry> entries;
                try { entries = explorer.ListDirectory(partitionName, cur); }
                catch { continue; }

                foreach (var e in entries)
                {
                    if (e.Name == "." || e.Name == "..") continue;

                    if (e.IsDirectory)
                    {
                        if (visited.Add(e.FullPath)) queue.Enqueue(e.FullPath);
                        continue;
                    }

                    if (!e.IsRegularFile) continue;
                    if (e.Size <= 0 || e.Size > 2 * 1024 * 1024) continue;
                    if (!ShouldAnalyzeTextFile(e.Name, e.FullPath)) continue;

                    byte[] data;
                    try { data = explorer.ReadFile(partitionName, e.FullPath); }
                    catch { continue; }
                    if (data == null || data.Length == 0 || LooksBinary(data)) continue;

                    PartitionFileLayoutInfo layout = null;
                    try { layout = explorer.GetFileLayoutInfo(partitionName, e.FullPath); }
                    catch { }

                    AnalyzeTextFile(partitionName, e.FullPath, data, layout, analysis);
                }
            }
        }

        /// <summary>
        /// Decodes the file as UTF-8 and normalizes CRLF and lone CR to LF before splitting, so the
        /// line numbers count every kind of line break.
        /// </summary>
        private static void AnalyzeTextFile(string partitionName, string filePath, byte[] data, PartitionFileLayoutInfo layout, DisplaySourceAnalysis analysis)
        {
            string text;
            try { text = Encoding.UTF8.GetString(data); }
            catch { return; }

            string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            for (int idx = 0; idx < lines.Length; idx++)
            {
                string trimmed = lines[idx].Trim();
                // Lines beginning with '#' or ';' are comments and are neither parsed nor recorded
                // as references.
                if (trimmed.Length == 0 || trimmed[0] == '#' || trimmed[0] == ';')
                    continue;

                int eq = trimmed.IndexOf('=');
                // eq > 0 requires at least one character before '=', so a line that begins with
                // '=' is not treated as a property.
                if (eq > 0)
                {
                    var key = trimmed.Substring(0, eq).Trim();
                    var value = trimmed.Substring(eq + 1).Trim();
                    if (IsRelatedBuildProperty(key))
                    {
                        var entry = new PropEntry
                        {
                            Partition = partitionName,
                            FilePath = filePath,
                            Key = key,
                            Value = value,
                            IsCompressedErofs = layout != null && layout.FileSystem == "erofs" && layout.IsCompressed,
                            LineNumber = idx + 1
                        };
                        analysis.RelatedProperties.Add(entry);
                        // The exact key is added to both lists, so ExactDisplayProperties is a
                        // subset of RelatedProperties.
                        if (string.Equals(key, "ro.build.display.id", StringComparison.Ordinal))
                            analysis.ExactDisplayProperties.Add(entry);
                    }
                }

                // A line can be both a property and a reference, for example a static ro.build.id=
                // line.
                if (ContainsBuildDisplayReference(trimmed))
                {
                    analysis.References.Add(new PropReference
                    {
                        Partition = partitionName,
                        FilePath = filePath,
                        LineNumber = idx + 1,
                        Text = trimmed
                    });

                    // Only lines that begin with "setprop ro.build.display.id" become runtime
                    // assignments. Other matching lines stay references only.
                    var assignment = TryParseRuntimeDisplayAssignment(partitionName, filePath, idx + 1, trimmed);
                    if (assignment != null)
                        analysis.RuntimeAssignments.Add(assignment);
                }
            }
        }

        /// <summary>
        /// Parses "setprop ro.build.display.id &lt;expression&gt;" and returns null for any other
        /// line. Example: "setprop ro.build.display.id ${ro.build.id}-x" gives the expression
        /// "${ro.build.id}-x" and the reference list ["ro.build.id"].
        /// </summary>
        private static RuntimeDisplayAssignment TryParseRuntimeDisplayAssignment(string partitionName, string filePath, int lineNumber, string line)
        {
            if (string.IsNullOrWhiteSpace(line))
                return null;

            var trimmed = line.Trim();
            // The match is case-sensitive and needs a space after setprop. The key must follow
            // directly, apart from extra spaces.
            if (!trimmed.StartsWith("setprop ", StringComparison.Ordinal))
                return null;

            var rest = trimmed.Substring("setprop ".Length).TrimStart();
            if (!rest.StartsWith("ro.build.display.id", StringComparison.Ordinal))
                return null;

            // The expression is the rest of the line, trimmed, including any text after the value.
            var expression = rest.Substring("ro.build.display.id".Length).Trim();
            var assignment = new RuntimeDisplayAssignment
            {
                Partition = partitionName,
                FilePath = filePath,
                LineNumber = lineNumber,
                Expression = expression
            };

            // An unclosed "${" ends the scan. Empty or whitespace-only names are not recorded.
            int searchIndex = 0;
            while (searchIndex < expression.Length)
            {
                int start = expression.IndexOf("${", searchIndex, StringComparison.Ordinal);
                if (start < 0)
                    break;

                int end = expression.IndexOf('}', start + 2);
                if (end < 0)
                    break;

                string prop = expression.Substring(start + 2, end - start - 2);
                if (!string.IsNullOrWhiteSpace(prop) && !assignment.ReferencedProperties.Contains(prop))
                    assignment.ReferencedProperties.Add(prop);

                searchIndex = end + 1;
            }

            return assignment;
        }

        /// <summary>
        /// Accepts the listed extensions, or names containing "prop" or "init", or paths under
        /// /etc/ or /overlay/. Matching is case-insensitive.
        /// </summary>
        private static bool ShouldAnalyzeTextFile(string name, string path)
        {
            string lowerName = (name ?? string.Empty).ToLowerInvariant();
            string lowerPath = (path ?? string.Empty).ToLowerInvariant();

            string ext = Path.GetExtension(lowerName);
            if (ext == ".prop" || ext == ".rc" || ext == ".xml" || ext == ".json" ||
                ext == ".conf" || ext == ".txt" || ext == ".sh" || ext == ".mk" ||
                ext == ".ini" || ext == ".cfg" || ext == ".contexts")
                return true;

            return lowerName.Contains("prop") ||
                   lowerName.Contains("init") ||
                   lowerPath.Contains("/etc/") ||
                   lowerPath.Contains("/overlay/");
        }

        /// <summary>
        /// Treats data as binary if any zero byte appears in the first 4096 bytes.
        /// </summary>
        private static bool LooksBinary(byte[] data)
        {
            int sample = Math.Min(data.Length, 4096);
            int zero = 0;
            for (int i = 0; i < sample; i++)
            {
                if (data[i] == 0)
                    zero++;
            }
            return zero > 0;
        }

        /// <summary>
        /// True for ro.build.display.id, ro.build.id, and any ro.* key ending in .build.display.id
        /// or .build.id, such as a partition-prefixed variant.
        /// </summary>
        private static bool IsRelatedBuildProperty(string key)
        {
            if (string.IsNullOrEmpty(key)) return false;
            return string.Equals(key, "ro.build.display.id", StringComparison.Ordinal) ||
                   string.Equals(key, "ro.build.id", StringComparison.Ordinal) ||
                   (key.StartsWith("ro.", StringComparison.Ordinal) &&
                    (key.EndsWith(".build.display.id", StringComparison.Ordinal) ||
                     key.EndsWith(".build.id", StringComparison.Ordinal)));
        }

        /// <summary>
        /// A case-insensitive substring test over several spellings of the build display or build
        /// id names.
        /// </summary>
        private static bool ContainsBuildDisplayReference(string line)
        {
            if (string.IsNullOrEmpty(line)) return false;
            return line.IndexOf("ro.build.display.id", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   line.IndexOf(".build.display.id", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   line.IndexOf("Build.DISPLAY", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   line.IndexOf("build_display", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   line.IndexOf("ro.build.id", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Records a line only if, after trimming, it is not a comment, starts with "ro." and
        /// contains ".build.id=" or ".display.id=". Lines with an empty value are dropped.
        /// </summary>
        private static void TryMatchPropLine(byte[] fileBytes, int lineStart, int lineEnd, string partitionName, string filePath, PartitionFileLayoutInfo layout, ScanResult result)
        {
            if (lineEnd <= lineStart) return;

            string line;
            try { line = Encoding.UTF8.GetString(fileBytes, lineStart, lineEnd - lineStart).Trim(); }
            catch { return; }
            if (line.Length == 0) return;

            if (line[0] == '#' || line[0] == ';') return;
            if (!line.StartsWith("ro.", StringComparison.Ordinal)) return;

            bool isBuildId = line.Contains(".build.id=");
            bool isDisplayId = line.Contains(".display.id=");
            if (!isBuildId && !isDisplayId) return;

            int eqIdx = line.IndexOf('=');
            if (eqIdx < 0) return;

            // Key and OriginalValue come from the trimmed text, while the offset below is found in
            // the raw bytes. Both use the first '=', so they describe the same split.
            string key = line.Substring(0, eqIdx);
            string origValue = line.Substring(eqIdx + 1);
            int valueOffset = -1;
            int eqCount = 0;
            // The scan stops at the first '=', so a value that itself contains '=' keeps it in the
            // value range.
            for (int i = lineStart; i < lineEnd; i++)
            {
                if (fileBytes[i] == (byte)'=')
                {
                    eqCount++;
                    if (eqCount == 1)
                    {
                        valueOffset = i + 1;
                        break;
                    }
                }
            }
            if (valueOffset < 0 || valueOffset > lineEnd) return;

            // Example: raw bytes "ro.build.id=ABC12  " give OriginalValue "ABC12" and
            // ValueByteLength 7, because the trailing blanks are counted.
            int valueLen = lineEnd - valueOffset;
            if (valueLen <= 0) return;

            result.Matches.Add(new PropMatch
            {
                    Partition = partitionName,
                    FilePath = filePath,
                    Line = line,
                    Key = key,
                    OriginalValue = origValue,
                    IsBuildId = isBuildId,
                    IsDisplayId = isDisplayId,
                ValueByteOffset = valueOffset,
                ValueByteLength = valueLen,
                IsCompressedErofs = layout != null && layout.FileSystem == "erofs" && layout.IsCompressed,
                Layout = layout == null ? string.Empty : layout.Layout,
                Compression = layout == null ? string.Empty : layout.Compression,
                InPlacePatchSupported = layout == null || layout.InPlacePatchSupported,
                InPlacePatchSafe = layout == null || layout.InPlacePatchSafe,
                LayoutNotes = layout == null ? string.Empty : layout.Notes
            });
        }

        /// <summary>
        /// Scores how likely a match is to be the value shown as the Settings build number; higher
        /// is better. Example: exact key on partition "system_a" in /system/build.prop scores 100 +
        /// 50 + 30 = 180, and on "vendor" in /build.prop scores 100 + 35 + 15 = 150.
        /// </summary>
        private static void RankSettingsDisplayCandidate(PropMatch match)
        {
            match.SettingsRank = 0;
            match.SettingsRankReason = "Not used by android.os.Build.DISPLAY.";
            if (match == null || !match.IsDisplayId)
                return;

            if (!string.Equals(match.Key, "ro.build.display.id", StringComparison.Ordinal))
            {
                match.SettingsRank = 10;
                match.SettingsRankReason = "Partition-specific display id; usually not the Settings build number.";
                return;
            }

            int partitionScore = PartitionLoadOrderScore(match.Partition);
            // /system/build.prop scores 30 and any other path ending in /build.prop scores 15.
            // Other file names add nothing.
            int fileScore = string.Equals(match.FilePath, "/system/build.prop", StringComparison.OrdinalIgnoreCase)
                ? 30
                : (match.FilePath.EndsWith("/build.prop", StringComparison.OrdinalIgnoreCase) ? 15 : 0);

            match.SettingsRank = 100 + partitionScore + fileScore;
            match.SettingsRankReason = "Exact ro.build.display.id candidate for android.os.Build.DISPLAY.";

            if (IsSystemPartition(match.Partition) && string.Equals(match.FilePath, "/system/build.prop", StringComparison.OrdinalIgnoreCase))
                match.SettingsRankReason = "Best candidate: framework ro.build.display.id in system build.prop.";
        }

        /// <summary>
        /// Orders partitions with system first. Slot suffixes are ignored, and unlisted names go
        /// last with 100.
        /// </summary>
        private static int PartitionLoadOrder(string partition)
        {
            string p = NormalizePartitionName(partition);
            if (p == "system") return 0;
            if (p == "system_ext") return 1;
            if (p == "product") return 2;
            if (p == "vendor") return 3;
            if (p == "odm") return 4;
            if (p == "vendor_dlkm") return 5;
            if (p == "odm_dlkm") return 6;
            if (p == "system_dlkm") return 7;
            return 100;
        }

        /// <summary>
        /// Example: system 50, vendor 50 - 15 = 35. Any unlisted partition gets max(0, 50 - 500) =
        /// 0.
        /// </summary>
        private static int PartitionLoadOrderScore(string partition)
        {
            int order = PartitionLoadOrder(partition);
            return Math.Max(0, 50 - (order * 5));
        }

        private static bool IsSystemPartition(string partition)
        {
            return NormalizePartitionName(partition) == "system";
        }

        /// <summary>
        /// Lower-cases the name and strips a trailing "_a" or "_b", so "System_B" becomes "system".
        /// Any name ending that way is trimmed.
        /// </summary>
        private static string NormalizePartitionName(string partition)
        {
            string p = (partition ?? string.Empty).ToLowerInvariant();
            if (p.EndsWith("_a", StringComparison.Ordinal) || p.EndsWith("_b", StringComparison.Ordinal))
                p = p.Substring(0, p.Length - 2);
            return p;
        }

        private static string MakeExactReplacement(PropMatch match)
        {
            return MakeExactReplacement(match, null);
        }

        /// <summary>
        /// Always returns exactly ValueByteLength characters, cut or padded with spaces, and an
        /// empty string when that length is 0 or less.
        /// </summary>
        private static string MakeExactReplacement(PropMatch match, string signature)
        {
            int targetLen = match == null ? 0 : match.ValueByteLength;
            if (targetLen <= 0) return string.Empty;

            string value = MakeReplacement(match, signature);
            if (value.Length > targetLen)
                value = value.Substring(0, targetLen);
            return value.PadRight(targetLen, ' ');
        }

        /// <summary>
        /// Build ids get the filtered signature with no padding, so their length can differ from
        /// the original. Display ids get the signature, plus " release-keys" if the old value had
        /// it, padded with spaces to the old length when it fits. Longer values are returned
        /// unpadded, which makes the file grow.
        /// </summary>
        private static string MakeReplacement(PropMatch match, string signature)
        {
            if (match == null)
                return string.Empty;

            string normalized = NormalizeDisplaySignature(signature);
            // Example: the default signature becomes "Moto-MToolPower" (15 chars) once its spaces
            // are removed.
            if (match.IsBuildId)
                return NormalizeBuildIdSignature(normalized);

            string original = match.OriginalValue ?? string.Empty;
            if (original.IndexOf("release-keys", StringComparison.OrdinalIgnoreCase) >= 0)
                normalized = normalized + " release-keys";

            int targetLen = match.ValueByteLength;
            // The signature is printable ASCII, so Length equals the byte count. Example: "Moto-M
            // Tool Power release-keys" is 30 chars; a 40-byte old value gets 10 spaces, and a
            // 25-byte one gets the 30-char string unpadded.
            if (targetLen > 0 && normalized.Length <= targetLen)
                return normalized.PadRight(targetLen, ' ');

            return normalized;
        }

        /// <summary>
        /// Returns an expression of exactly the original byte length. It tries the quoted signature
        /// first, then the unquoted build-id form, then that form cut to length. Example with the
        /// default signature: 40 bytes gives the 19-byte quoted form plus 21 spaces; 16 bytes gives
        /// "Moto-MToolPower" plus one space; 10 bytes gives "Moto-MTool".
        /// </summary>
        private static string MakeRuntimeDisplayExpression(string originalExpression, string signature)
        {
            int targetLen = Encoding.UTF8.GetByteCount(originalExpression ?? string.Empty);
            if (targetLen <= 0)
                return string.Empty;

            string normalized = NormalizeDisplaySignature(signature);
            // Backslashes are escaped before quotes, so the escapes added for quotes are not
            // escaped a second time.
            string replacement = "\"" + normalized.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            if (Encoding.UTF8.GetByteCount(replacement) <= targetLen)
                return replacement.PadRight(targetLen, ' ');

            var build = NormalizeBuildIdSignature(normalized);
            if (Encoding.UTF8.GetByteCount(build) <= targetLen)
                return build.PadRight(targetLen, ' ');

            if (build.Length > targetLen)
                build = build.Substring(0, targetLen);
            return build.PadRight(targetLen, ' ');
        }

        /// <summary>
        /// Finds the 1-based line by counting '\n' bytes, then replaces the bytes from the first
        /// non-blank after the key up to the last non-blank of the line with the new expression. On
        /// failure, modifiedBytes remains the input array and error explains why.
        /// </summary>
        private static bool TryPatchRuntimeDisplayLine(byte[] fileBytes, int lineNumber, string replacementExpression, out byte[] modifiedBytes, out string error)
        {
            modifiedBytes = fileBytes;
            error = null;
            if (fileBytes == null) { error = "file bytes are null"; return false; }
            if (lineNumber <= 0) { error = "invalid line number"; return false; }

            int lineStart = 0;
            int current = 1;
            // The loop stops at the target line or the end of the data. A line number past the
            // last line, or a target line that begins exactly at the end of the data, is reported
            // as not found.
            while (current < lineNumber && lineStart < fileBytes.Length)
            {
                if (fileBytes[lineStart++] == (byte)'\n')
                    current++;
            }
            if (current != lineNumber || lineStart >= fileBytes.Length)
            { error = "line not found"; return false; }

            int lineEnd = lineStart;
            while (lineEnd < fileBytes.Length && fileBytes[lineEnd] != (byte)'\n' && fileBytes[lineEnd] != (byte)'\r')
                lineEnd++;

            string line = Encoding.UTF8.GetString(fileBytes, lineStart, lineEnd - lineStart);
            // Ordinal and case-sensitive, like the parser. Only the first setprop on the line and
            // the first key after it are used.
            int setpropIndex = line.IndexOf("setprop", StringComparison.Ordinal);
            if (setpropIndex < 0)
            { error = "line does not contain setprop"; return false; }

            int propIndex = line.IndexOf("ro.build.display.id", setpropIndex + "setprop".Length, StringComparison.Ordinal);
            if (propIndex < 0)
            { error = "line does not set ro.build.display.id"; return false; }

            int valueStart = propIndex + "ro.build.display.id".Length;
            while (valueStart < line.Length && (line[valueStart] == ' ' || line[valueStart] == '\t')) valueStart++;
            // The expression ends at the line's last non-blank char, as does the trimmed expression
            // whose byte length the replacement is padded to. Trailing text such as a comment is
            // replaced too; trailing blanks are kept.
            int valueEnd = line.TrimEnd().Length;
            if (valueStart >= line.Length)
            { error = "assignment has no expression"; return false; }

            // The char positions are converted to byte offsets by encoding the prefix, which keeps
            // them correct when the line holds multi-byte UTF-8 characters.
            int absStart = lineStart + Encoding.UTF8.GetByteCount(line.Substring(0, valueStart));
            int absEnd = lineStart + Encoding.UTF8.GetByteCount(line.Substring(0, valueEnd));
            byte[] newBytes = Encoding.UTF8.GetBytes(replacementExpression);

            using (var ms = new MemoryStream(fileBytes.Length + Math.Max(0, newBytes.Length - (absEnd - absStart))))
            {
                ms.Write(fileBytes, 0, absStart);
                ms.Write(newBytes, 0, newBytes.Length);
                // Copying resumes at absEnd, so the line's trailing blanks, its original '\r' or
                // '\n' and everything after it are kept unchanged. If the replacement has a
                // different byte count, all later offsets in the file shift.
                ms.Write(fileBytes, absEnd, fileBytes.Length - absEnd);
                modifiedBytes = ms.ToArray();
            }

            return true;
        }

        /// <summary>
        /// Trims, keeps only printable ASCII (codes 32 to 126), and trims again, falling back to
        /// the default when nothing is left. Example: "  Tëst\t " becomes "Tst". The result is
        /// therefore never empty, and its byte count equals its length.
        /// </summary>
        private static string NormalizeDisplaySignature(string signature)
        {
            signature = (signature ?? string.Empty).Trim();
            if (signature.Length == 0)
                signature = DefaultDisplaySignature;

            var sb = new StringBuilder(signature.Length);
            foreach (char c in signature)
            {
                if (c >= 32 && c <= 126)
                    sb.Append(c);
            }

            string normalized = sb.ToString().Trim();
            return normalized.Length > 0 ? normalized : DefaultDisplaySignature;
        }

        /// <summary>
        /// Keeps only ASCII letters, digits, '_', '-' and '.' from the normalized display
        /// signature, with a fixed fallback when none remain.
        /// </summary>
        private static string NormalizeBuildIdSignature(string signature)
        {
            signature = NormalizeDisplaySignature(signature);
            var sb = new StringBuilder(signature.Length);
            foreach (char c in signature)
            {
                if ((c >= 'A' && c <= 'Z') ||
                    (c >= 'a' && c <= 'z') ||
                    (c >= '0' && c <= '9') ||
                    c == '_' || c == '-' || c == '.')
                {
                    sb.Append(c);
                }
            }

            string normalized = sb.ToString();
            return normalized.Length > 0 ? normalized : "MotoMToolPower";
        }

        /// <summary>
        /// Returns the longest build-id watermark that fits the target length. Example: a length of
        /// 10 gives "MotoMTool"; a length of 3 gives "MMT", the shortest one cut down.
        /// </summary>
        private static string BuildIdReplacement(int targetLength)
        {
            return BestFit(BuildIdWatermarks, targetLength);
        }

        /// <summary>
        /// When the old value mentions release-keys, a watermark with " release-keys" is tried
        /// first, and the plain watermarks are used if none of those fit.
        /// </summary>
        private static string DisplayIdReplacement(string originalValue, int targetLength)
        {
            bool release = (originalValue ?? string.Empty).IndexOf("release-keys", StringComparison.OrdinalIgnoreCase) >= 0;

            if (release)
            {
                var releaseWatermark = BestFit(DisplayWatermarks.Select(w => w + " release-keys"), targetLength);
                if (!string.IsNullOrEmpty(releaseWatermark))
                    return releaseWatermark;
            }

            return BestFit(DisplayWatermarks, targetLength);
        }

        /// <summary>
        /// Returns the longest candidate no longer than targetLength. If none fits, it returns the
        /// shortest candidate cut to targetLength, and an empty string for a length of 0 or less.
        /// </summary>
        private static string BestFit(IEnumerable<string> candidates, int targetLength)
        {
            if (targetLength <= 0) return string.Empty;

            string best = candidates
                .Where(c => !string.IsNullOrEmpty(c) && c.Length <= targetLength)
                .OrderByDescending(c => c.Length)
                .FirstOrDefault();

            if (!string.IsNullOrEmpty(best)) return best;

            string trimmed = candidates
                .Where(c => !string.IsNullOrEmpty(c))
                .OrderBy(c => c.Length)
                .FirstOrDefault();

            if (string.IsNullOrEmpty(trimmed)) return string.Empty;
            if (trimmed.Length > targetLength)
                trimmed = trimmed.Substring(0, targetLength);
            return trimmed;
        }
    }
}
