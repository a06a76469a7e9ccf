/*
 * Tests for BuildPropPatcher, run on small super images whose system, vendor and product
 * partitions are built as ext4, EROFS or LZ4HC-compressed EROFS. Each image is built lazily, at
 * most once per kind and static-display flag, and is shared across tests. Tests that write open a
 * copy from TestImages.Copy. The tests check how scans find ids, how Settings display candidates
 * are ranked, how replacements are padded or cut, how the runtime setprop is analysed and patched,
 * and what the files hold after a patch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Xunit;
using P = SuperExt4Reader.BuildPropPatcher;

namespace SuperExt4Reader.Tests
{
    /// <summary>
    /// BuildPropPatcher on super images with ext4, EROFS and LZ4HC-compressed EROFS partitions:
    /// system holds /system/build.prop and an init .rc with a runtime setprop, vendor a CRLF
    /// /build.prop, product a large /etc/build.prop (compressed on the -zlz4hc image).
    /// </summary>
    public class BuildPropPatcherTests
    {
        private const string D = "ro.build.display.id";
        private const string Rc = "on boot\r\n    setprop ro.build.display.id \"${ro.build.id}.${ro.build.type}.${ro.build.id}${x\"\r\n";
        /// <summary>
        /// The display id ends at the CRLF, and the build id is on a last line with no line break,
        /// so both value endings are covered.
        /// </summary>
        private const string Vendor = "ro.vendor.build.display.id=VND1 release-keys\r\nro.vendor.build.id=VND1";
        /// <summary>
        /// The 600 filler lines make this file large enough to be compressed on the lz4hc image.
        /// They also push the second display id to Product.Length - 5, which is the offset the scan
        /// test expects.
        /// </summary>
        private static readonly string Product = "ro.product.build.id=PRD1\nro.product.build.display.id=PRD1\n"
            + string.Concat(Enumerable.Range(0, 600).Select(i => "ro.product.prop." + i + "=some value here\n"))
            + "ro.product.build.display.id=PRD2\n";

        /// <summary>
        /// Theory data, one row per filesystem kind.
        /// </summary>
        public static IEnumerable<object[]> Kinds => new[] { "ext4", "erofs", "erofs-lz4hc" }.Select(k => new object[] { k });

        /// <summary>
        /// The keys join the kind with bool.ToString(), for example "ext4True", which is the same
        /// joining Open uses for its lookup. Lazy defers each build until a test first asks for
        /// that image.
        /// </summary>
        private static readonly Dictionary<string, Lazy<string>> Images = new[] { "ext4", "erofs", "erofs-lz4hc" }
            .SelectMany(k => new[] { (k, true), (k, false) })
            .ToDictionary(t => t.k + t.Item2, t => new Lazy<string>(() => Build(t.k, t.Item2)));

        private static string Build(string kind, bool staticDisplay)
        {
            // With staticDisplay false, system has no static ro.build.display.id, so the display
            // id can only come from the .rc setprop.
            string sys = "ro.build.id=ABC123\n" + (staticDisplay ? D + "=ABC123 release-keys\n" : "");
            // Each logical partition gets 4 << 20 = 4 MiB in the super image.
            return TestImages.Super(
                new SuperPart { Name = "system", Image = Fs(kind, "system/build.prop", sys, "etc/init/display.rc", Rc), Size = 4 << 20 },
                new SuperPart { Name = "vendor", Image = Fs(kind, "build.prop", Vendor), Size = 4 << 20 },
                new SuperPart { Name = "product", Image = Fs(kind, "etc/build.prop", Product), Size = 4 << 20 });
        }

        private static string Fs(string kind, params string[] pathsAndTexts)
        {
            var files = new Dictionary<string, byte[]>();
            // The arguments alternate path, text, path, text. An odd count would index past the
            // end at i + 1.
            for (int i = 0; i < pathsAndTexts.Length; i += 2)
                files[pathsAndTexts[i]] = Encoding.ASCII.GetBytes(pathsAndTexts[i + 1]);
            string dir = TestImages.Tree(files);
            // ext4 images are 2 << 20 = 2 MiB. For EROFS the flag turns on LZ4HC compression only
            // for the "erofs-lz4hc" kind.
            return kind == "ext4" ? TestImages.Ext4(dir, 2 << 20) : TestImages.Erofs(dir, kind == "erofs-lz4hc");
        }

        private static PartitionExplorer Open(string kind, bool staticDisplay, bool copy = false)
        {
            string image = Images[kind + staticDisplay].Value;
            // Patching tests pass copy, so they write to the result of TestImages.Copy and not to
            // the cached image that other tests read.
            return new PartitionExplorer(copy ? TestImages.Copy(image) : image);
        }

        /// <summary>
        /// Builds one comparable line per match: the flags B and D mark build and display ids, the
        /// replacement is in brackets, and C marks a compressed EROFS file.
        /// </summary>
        private static string Describe(P.PropMatch m) =>
            m.Partition + " " + m.FilePath + " " + m.Key + " " + m.ValueByteOffset + " " + m.ValueByteLength + " "
            + (m.IsBuildId ? "B" : "") + (m.IsDisplayId ? "D" : "") + " [" + m.ReplacementValue + "]" + (m.IsCompressedErofs ? " C" : "");

        /// <summary>
        /// Builds a match without an image. OriginalValue is the trimmed value but ValueByteLength
        /// is the untrimmed length, so "abcd    " has length 8 and original "abcd".
        /// </summary>
        private static P.PropMatch Match(string partition, string path, string key, string value = "X1") => new P.PropMatch
        {
            Partition = partition, FilePath = path, Key = key, OriginalValue = value.Trim(), ValueByteLength = value.Length,
            IsBuildId = key.EndsWith(".build.id"), IsDisplayId = key.EndsWith(".display.id")
        };

        private static string Text(PartitionExplorer ex, string partition, string path) => Encoding.ASCII.GetString(ex.ReadFile(partition, path));

        [Theory]
        [MemberData(nameof(Kinds))]
        public void ScanFindsIdsAndPicksTheSettingsTarget(string kind)
        {
            var scan = P.Scan(Open(kind, true), " Sig\u00e9\u0001 ");
            // Only the compressed image flags the product matches with C.
            string c = kind == "erofs-lz4hc" ? " C" : "";
            // Offsets are the file's bytes after the first '='; CRLF and a last line with no break end a value.
            Assert.Equal(new[]
            {
                "product /etc/build.prop ro.product.build.id 20 4 B [Sig]" + c,
                "product /etc/build.prop ro.product.build.display.id 53 4 D [Sig ]" + c,
                "product /etc/build.prop ro.product.build.display.id " + (Product.Length - 5) + " 4 D [Sig ]" + c,
                "system /system/build.prop ro.build.id 12 6 B [Sig]",
                "system /system/build.prop ro.build.display.id 39 19 D [Sig release-keys   ]",
                "vendor /build.prop ro.vendor.build.display.id 27 17 D [Sig release-keys ]",
                "vendor /build.prop ro.vendor.build.id 65 4 B [Sig]",
            }, scan.Matches.Select(Describe));
            // MinValueLength is the shortest value among the seven matches, 4, from PRD1 and VND1.
            Assert.Equal(("Sig", "Sig", 4), (scan.Signature, scan.ChosenBrand, scan.MinValueLength));
            // Index 4 is the system display id. Its replacement above is padded from 16 to 19
            // bytes.
            Assert.Equal("ABC123 release-keys", scan.Matches[4].OriginalValue);

            // Only display ids are ranked: the system ro.build.display.id scores 180, and the
            // partition-specific display ids score 10. Build ids do not appear as candidates.
            var target = P.SelectLikelySettingsDisplayId(scan);
            Assert.Same(scan.Matches[4], target.Match);
            Assert.Equal("Best candidate: framework ro.build.display.id in system build.prop.", target.Reason);
            Assert.Equal(new[] { "system 180", "product 10", "product 10", "vendor 10" },
                P.GetSettingsDisplayCandidates(scan).Select(m => m.Partition + " " + m.SettingsRank));

            // Every copy of the target's key in its file, and nothing else, keeps the scan's signature.
            var product = P.CreateTargetScan(scan, scan.Matches[1]);
            // Both product display ids match by key and file, so the target scan holds the two
            // occurrences, at offsets 53 and Product.Length - 5.
            Assert.Equal(new[] { scan.Matches[1], scan.Matches[2] }, product.Matches);
            Assert.Equal(("Sig", "Sig"), (product.Signature, product.ChosenBrand));
            // "ro.build.displayid" matches no scanned key, so the result is empty.
            Assert.Empty(P.CreateTargetScan(scan, Match("system", "/system/build.prop", "ro.build.displayid")).Matches);

            // A single target gets the default signature, longer than the value; the scan keeps its own.
            var vendor = P.CreateSingleTargetScan(scan.Matches[5]);
            Assert.Equal(P.DefaultDisplaySignature, vendor.ChosenBrand);
            Assert.Equal(P.DefaultDisplaySignature + " release-keys", vendor.Matches.Single().ReplacementValue);
            // Index 5 is the vendor display id, whose 17-byte value "VND1 release-keys" keeps its
            // padded scan replacement.
            Assert.Equal("Sig release-keys ", scan.Matches[5].ReplacementValue);
        }

        [Fact]
        public void SettingsCandidatesRankByKeyPartitionAndFile()
        {
            // The matches are built by hand, with no image. The five ro.build.display.id entries
            // cover the partition and path cases that the ranking distinguishes.
            var scan = new P.ScanResult();
            scan.Matches.AddRange(new[]
            {
                Match("mystery", "/build.prop", D),
                Match("vendor", "/vendor/build.prop", D),
                Match("odm", "/odm/etc/display.prop", D),
                Match("system_a", "/system/build.prop", D),
                Match("product", "/etc/build.prop", D),
                Match("vendor", "/B.prop", "ro.vendor.build.display.id"),
                Match("vendor", "/a.prop", "ro.vendor.build.display.id"),
                Match("product", "/c.prop", "ro.product.build.display.id"),
                Match("system", "/system/build.prop", "ro.build.id"),
            });
            // RecomputeChoice fills in SettingsRank, SettingsRankReason and the brand for every
            // match.
            P.RecomputeChoice(scan);
            Assert.Equal(new[]
            {
                "system_a /system/build.prop 180", "product /etc/build.prop 155", "vendor /vendor/build.prop 150",
                "odm /odm/etc/display.prop 130", "mystery /build.prop 115",
                "product /c.prop 10", "vendor /a.prop 10", "vendor /B.prop 10",
            }, P.GetSettingsDisplayCandidates(scan).Select(m => m.Partition + " " + m.FilePath + " " + m.SettingsRank));
            // Index 8 is the build id, ranked 0 and left out of the candidate list.
            Assert.Equal(0, scan.Matches[8].SettingsRank);
            Assert.Equal("Best candidate: framework ro.build.display.id in system build.prop.", P.SelectLikelySettingsDisplayId(scan).Reason);
            Assert.Equal("Exact ro.build.display.id candidate for android.os.Build.DISPLAY.", scan.Matches[1].SettingsRankReason);
            // A scan with no signature set still gets the default one as its brand.
            Assert.Equal(P.DefaultDisplaySignature, scan.ChosenBrand);

            // A partition-specific id is still a fallback target; build ids never are.
            scan.Matches.RemoveRange(0, 5);
            // After the first five are removed, only the three partition-specific display ids and
            // the build id remain.
            Assert.Equal("Partition-specific display id; usually not the Settings build number.", P.SelectLikelySettingsDisplayId(scan).Reason);
            // This leaves only the build id, which is never a target, so the result is null.
            scan.Matches.RemoveRange(0, 3);
            Assert.Null(P.SelectLikelySettingsDisplayId(scan));
            Assert.Null(P.SelectLikelySettingsDisplayId(null));
            Assert.Empty(P.GetSettingsDisplayCandidates(null));
        }

        [Fact]
        public void ReplacementsArePaddedToTheValueOrKeptWhole()
        {
            // The signature keeps printable ASCII only; display ids keep "release-keys"; build ids keep
            // only [A-Za-z0-9_.-] and are never padded.
            var scan = new P.ScanResult { Signature = "\tAb\u00e9 c\u0001 " };
            scan.Matches.AddRange(new[]
            {
                Match("system", "/b.prop", D, "ABC123 Release-Keys"),
                Match("system", "/b.prop", D, "abcd    "),
                Match("system", "/b.prop", D, "abc"),
                Match("system", "/b.prop", "ro.build.id", "ABC123"),
            });
            P.RecomputeChoice(scan);
            // "ABC123 Release-Keys" (19 bytes) becomes "Ab c release-keys" padded with 2 spaces.
            // "abcd    " is padded to 8. "abc" (3 bytes) gets the whole 4-byte brand, not a cut
            // one. In the build id, "Ab c" loses its space and becomes "Abc".
            Assert.Equal(new[] { "Ab c release-keys  ", "Ab c    ", "Ab c", "Abc" }, scan.Matches.Select(m => m.ReplacementValue));
            // The brand is chosen even though MinValueLength, the minimum of 19, 8, 3 and 6, is 3.
            Assert.Equal(("Ab c", 3), (scan.ChosenBrand, scan.MinValueLength));

            var single = P.CreateSingleTargetScan(Match("system", "/b.prop", D, "x release-keys"));
            Assert.Equal(P.DefaultDisplaySignature + " release-keys", single.Matches[0].ReplacementValue);
            // A null target gives an empty scan with no brand.
            var none = P.CreateSingleTargetScan(null);
            Assert.Equal((0, null), (none.MinValueLength, none.ChosenBrand));
        }

        [Fact]
        public void RuntimeExpressionsAreQuotedThenBuildIdSafeThenCut()
        {
            // The signature A"b\ c-d quotes to 12 bytes; its build-id-safe form is Abc-d.
            var analysis = new P.DisplaySourceAnalysis { Signature = "A\"b\\ c-d\u00e9" };
            // These seven expressions have byte lengths 31, 12, 11, 5, 4, 3 and 0. "\"é\"" is 3
            // characters but 4 UTF-8 bytes.
            foreach (string expression in new[] { "${ro.build.id}-${ro.build.type}", "${ro.x}-${y}", "${ro.build}", "${id}", "\"\u00e9\"", "$id", "" })
                analysis.RuntimeAssignments.Add(new P.RuntimeDisplayAssignment { Partition = "system", FilePath = "/init.rc", LineNumber = 1, Expression = expression });
            // At 31 and 12 bytes the quoted form fits and is padded. At 11 and 5 only the
            // build-id-safe "Abc-d" fits, padded to length. At 4, 3 and 0 it is cut to that many
            // bytes.
            Assert.Equal(new[]
            {
                "\"A\\\"b\\\\ c-d\"".PadRight(31) + " 31", "\"A\\\"b\\\\ c-d\" 12", "Abc-d       11",
                "Abc-d 5", "Abc- 4", "Abc 3", " 0",
            }, P.GetRuntimeDisplayPatchPreviews(analysis).Select(p => p.ReplacementExpression + " " + p.ExpressionByteLength));
            Assert.Empty(P.GetRuntimeDisplayPatchPreviews(null));
        }

        [Fact]
        public void RuntimePatchFailsOnALineThatIsNotTheAssignment()
        {
            var ex = Open("ext4", false);
            foreach (var (line, error) in new[] { (1, "line does not contain setprop"), (3, "line not found") })
            {
                var analysis = new P.DisplaySourceAnalysis();
                analysis.RuntimeAssignments.Add(new P.RuntimeDisplayAssignment { Partition = "system", FilePath = "/etc/init/display.rc", LineNumber = line, Expression = "${ro.build.id}" });
                var result = P.PatchRuntimeDisplayAssignments(ex, analysis);
                Assert.False(result.Success);
                Assert.Equal("Could not patch runtime assignment system:/etc/init/display.rc:" + line + " -- " + error, result.Error);
            }
            // This test opens the shared image without a copy. The final assert checks that the
            // failed patches left the .rc text exactly as it was built.
            Assert.Equal(Rc, Text(ex, "system", "/etc/init/display.rc"));
        }

        [Theory]
        [MemberData(nameof(Kinds))]
        public void AnalysisNamesTheStaticSourceOrTheRuntimeAssignment(string kind)
        {
            var analysis = P.AnalyzeSettingsDisplaySource(Open(kind, true));
            var source = analysis.StaticSource;
            Assert.Equal("system /system/build.prop 2 ABC123 release-keys", source.Partition + " " + source.FilePath + " " + source.LineNumber + " " + source.Value);
            Assert.Equal("Static ro.build.display.id exists; use the selected source as the safest Settings build-number target.", analysis.Conclusion);
            // RelatedProperties lists every id key the scan finds, in the scan's order, build ids
            // included.
            Assert.Equal(new[] { "ro.product.build.id", "ro.product.build.display.id", "ro.product.build.display.id", "ro.build.id", D, "ro.vendor.build.display.id", "ro.vendor.build.id" },
                analysis.RelatedProperties.Select(e => e.Key));

            analysis = P.AnalyzeSettingsDisplaySource(Open(kind, false), "Sig");
            Assert.Null(analysis.StaticSource);
            var assignment = analysis.RuntimeAssignments.Single();
            Assert.Equal("system /etc/init/display.rc 2", assignment.Partition + " " + assignment.FilePath + " " + assignment.LineNumber);
            Assert.Equal("\"${ro.build.id}.${ro.build.type}.${ro.build.id}${x\"", assignment.Expression);
            // ro.build.id appears twice but is listed once, and the unterminated "${x" adds
            // nothing.
            Assert.Equal(new[] { "ro.build.id", "ro.build.type" }, assignment.ReferencedProperties);
            Assert.Equal("Runtime expression depends on: ro.build.id, ro.build.type", analysis.Evidence.Last());
            Assert.StartsWith("ro.build.display.id is created at runtime.", analysis.Conclusion);
            Assert.Equal("Sig", analysis.Signature);

            Assert.Equal("No image is open.", P.AnalyzeSettingsDisplaySource(null).Conclusion);
        }

        [Theory]
        [MemberData(nameof(Kinds))]
        public void PatchWritesTheSignatureAndVerifies(string kind)
        {
            bool lz4 = kind == "erofs-lz4hc";
            // Same length: skips build ids and compressed files, and says so.
            var ex = Open(kind, true, copy: true);
            // A scan with a short signature gives same-length replacements. Build ids are skipped
            // with a warning, and on the lz4 image the compressed product file is skipped too.
            var result = P.Patch(ex, P.Scan(ex, "Sig"));
            Assert.True(result.Success, result.Error);
            Assert.Equal(lz4 ? new[] { "system:/system/build.prop", "vendor:/build.prop" }
                : new[] { "system:/system/build.prop", "product:/etc/build.prop", "vendor:/build.prop" }, result.PatchedFiles);
            Assert.Equal((lz4 ? new[] { "Skipped compressed EROFS file: product:/etc/build.prop" } : new string[0]).Concat(new[]
            {
                "Skipped build.id by default: product:/etc/build.prop ro.product.build.id",
                "Skipped build.id by default: system:/system/build.prop ro.build.id",
                "Skipped build.id by default: vendor:/build.prop ro.vendor.build.id",
            }), result.Warnings);
            Assert.Equal("ro.build.id=ABC123\nro.build.display.id=Sig release-keys   \n", Text(ex, "system", "/system/build.prop"));
            Assert.Equal("ro.vendor.build.display.id=Sig release-keys \r\nro.vendor.build.id=VND1", Text(ex, "vendor", "/build.prop"));
            // Rescanning trims the padding, so the patched product display id reads "Sig". The
            // unpatched compressed copy still reads PRD1.
            Assert.Equal(lz4 ? "PRD1" : "Sig", P.Scan(ex).Matches[1].OriginalValue);

            // Longer, with build ids and compressed files: EROFS grows into the padding, ext4 within the block.
            ex = Open(kind, true, copy: true);
            // With no signature, the default brand is used. It is longer than several values, so
            // the files have to grow.
            result = P.Patch(ex, P.Scan(ex), allowCompressedErofs: true, includeBuildId: true);
            Assert.True(result.Success, result.Error);
            // Compressed files are written first, then in partition load order.
            Assert.Equal(lz4 ? new[] { "product:/etc/build.prop", "system:/system/build.prop", "vendor:/build.prop" }
                : new[] { "system:/system/build.prop", "product:/etc/build.prop", "vendor:/build.prop" }, result.PatchedFiles);
            Assert.Empty(result.Warnings);
            // The build-id replacement is taken from a single-target scan of a build id, so it has
            // the same form the patch writes.
            string sig = P.DefaultDisplaySignature, build = P.CreateSingleTargetScan(Match("system", "/b.prop", "ro.build.id")).Matches[0].ReplacementValue;
            Assert.Equal(new[] { build, sig, sig, build, sig + " release-keys", sig + " release-keys", build },
                P.Scan(ex).Matches.Select(m => m.OriginalValue));
            // The display id on the product file's last line, past the 600 filler lines, is
            // rewritten too.
            Assert.EndsWith("ro.product.prop.599=some value here\nro.product.build.display.id=" + sig + "\n", Text(ex, "product", "/etc/build.prop"));

            // A scan with no matches.
            result = P.Patch(ex, P.CreateTargetScan(null, null));
            // An empty target scan has MinValueLength 0, and the patch fails with a message that
            // states that length.
            Assert.Equal((false, "No brand string fits the minimum value length of 0 bytes."), (result.Success, result.Error));
        }

        [Theory]
        [MemberData(nameof(Kinds))]
        public void RuntimeAssignmentIsPatchedSameLengthAndReadBack(string kind)
        {
            var ex = Open(kind, false, copy: true);
            var analysis = P.AnalyzeSettingsDisplaySource(ex, "Sig");
            var preview = P.GetRuntimeDisplayPatchPreviews(analysis).Single();
            string expression = analysis.RuntimeAssignments[0].Expression;
            // The replacement is the quoted signature padded with spaces to the original
            // expression's length, so the .rc file keeps its size.
            Assert.Equal("\"Sig\"".PadRight(expression.Length), preview.ReplacementExpression);

            var result = P.PatchRuntimeDisplayAssignments(ex, analysis);
            Assert.True(result.Success, result.Error);
            Assert.Equal(("Sig", "system:/etc/init/display.rc"), (result.ChosenBrand, result.PatchedFiles.Single()));
            // Only the expression bytes change; "on boot", the CRLFs and the setprop keyword stay
            // as they were.
            Assert.Equal(Rc.Replace(expression, preview.ReplacementExpression), Text(ex, "system", "/etc/init/display.rc"));
            // The new expression is a plain literal, so re-analysis finds the assignment with no
            // referenced properties.
            Assert.Empty(P.AnalyzeSettingsDisplaySource(ex).RuntimeAssignments.Single().ReferencedProperties);

            // A null analysis and an analysis with no assignments fail with the same error.
            foreach (var none in new[] { null, new P.DisplaySourceAnalysis() })
                Assert.Equal("No runtime ro.build.display.id assignment was found.", P.PatchRuntimeDisplayAssignments(ex, none).Error);
        }
    }
}
