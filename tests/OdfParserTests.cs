/*
 * Tests that write small view files to the temp folder, run them through OdfParser.GenXml and
 * compare the whole resulting XML string, covering quoting, escapes, strings that run over line
 * ends, monikers, markers and disabled objects. Two tests also catch the message box the parser
 * shows by closing it from a timer and reading back its caption and text. One test puts a library
 * that isn't Aspen-signed into a Support folder as OdfResource.dll and expects a
 * SecurityException. Because it resets the static attemptedResourceLoad flag, the tests run one
 * after another.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using Odf2XamlParser;
using Xunit;

// OdfParser keeps static state (attemptedResourceLoad), so its tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Odf2XamlParser.Tests
{
    public class OdfParserTests
    {
        // Writes text as Windows-1252 to a file of that name and converts it through GenXml.
        private static XmlDocument Convert(string fileName, string text)
        {
            // The file name matters: the test with an .odf extension shows a warning box whose
            // caption is the name without its extension.
            string path = Path.Combine(Path.GetTempPath(), fileName);
            // The é in the first test is a single Windows-1252 byte, so the expected "Café" checks
            // that GenXml reads that code page back.
            File.WriteAllText(path, text, Encoding.GetEncoding(1252));
            try
            {
                return new OdfParser().GenXml(path);
            }
            finally
            {
                // Runs even when GenXml throws, so no temp file is left behind.
                File.Delete(path);
            }
        }

        // Runs the call while a Windows Forms timer closes the first box it shows; returns that
        // box's caption and text (Mono's MessageBox form keeps its text in msgbox_text).
        private static string[] CloseBoxDuring(Action call)
        {
            string[] box = null;
            // A Windows Forms timer only ticks while a message loop runs; the modal box's own loop
            // pumps it while call is blocked.
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                // Ticks before any box opens do nothing; if no box ever appears, box stays null
                // and a caller's box[0] throws.
                if (Application.OpenForms.Count == 0) return;
                Form form = Application.OpenForms[0];
                // Where the form has no such field, the second entry is null.
                FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                box = new[] { form.Text, (string)text?.GetValue(form) };
                form.Close();
            };
            timer.Start();
            try
            {
                call();
            }
            finally
            {
                // Stopped and disposed so a late tick can't close a form during a later test.
                timer.Stop();
                timer.Dispose();
            }
            return box;
        }

        [Fact]
        public void GenXmlConvertsViewsFromDisk()
        {
            // Text before the first ~~ is skipped; both END and end close an object.
            XmlDocument doc = Convert("views.opv",
                "skipped before the first view\n" +
                "~~Main\n" +
                "# Type Name\n" +
                "Label Lbl1\n" +
                "  # field descriptor\n" +
                "  Text \"Café \\\"q\\\" a\\\\b\"\n" +
                "  Empty \"\"\n" +
                "  Multi \"one\\ntwo\"\n" +
                "  Cont \"long text\n" +
                "  and more\"\n" +
                "  Word \"Hello\n" +
                "  world\"\n" +
                "  Closed \"on next\n" +
                "\" line\n" +
                "  TargetMoniker Abc Def\n" +
                "  Size 1 2 #!Hidden\n" +
                "END\n" +
                "~~Second\n" +
                "Button B\n" +
                "end\n");

            // Expected: an unclosed string joins the next line with its leading spaces (two spaces
            // in Cont), text after a closing quote on the next line becomes v2, each moniker word
            // gets a lower-case s value, and #!Hidden adds Hidden="True".
            Assert.Equal(
                "<Root><View name=\"Main\"><Label ID=\"Lbl1\" name=\"lbl1\">" +
                "<Text v1=\"Café &quot;q&quot; a\\b\" />" +
                "<Empty v1=\"{empty}\" />" +
                "<Multi v1=\"one&#xA;two\" />" +
                "<Cont v1=\"long text  and more\" />" +
                "<Word v1=\"Hello  world\" />" +
                "<Closed v1=\"on next\" v2=\"line\" />" +
                "<TargetMoniker v1=\"Abc\" s1=\"abc\" v2=\"Def\" s2=\"def\" />" +
                "<Size v1=\"1\" v2=\"2\" Hidden=\"True\" />" +
                "</Label></View>" +
                "<View name=\"Second\"><Button ID=\"B\" name=\"b\" /></View></Root>",
                doc.OuterXml);
        }

        [Fact]
        public void ReplaceNonWordCharactersMakesKeys()
        {
            // A leading digit gets the replacement prepended and the space is replaced, so "3a b"
            // gives "_3a_b", or "-3a-b" with "-".
            Assert.Equal("_3a_b", OdfParser.ReplaceNonWordCharacters("3a b"));
            Assert.Equal("-3a-b", OdfParser.ReplaceNonWordCharacters("3a b", "-"));
            Assert.Equal("{empty}", OdfParser.ReplaceNonWordCharacters("{empty}"));
            Assert.Equal("", OdfParser.ReplaceNonWordCharacters(""));
        }

        [Fact]
        public void UnsignedResourceLibraryStopsWithSecurityException()
        {
            // Reset so the resource load is attempted here whatever ran before.
            OdfParser.attemptedResourceLoad = false;
            string support = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "Support");
            Directory.CreateDirectory(support);
            // The parser's own assembly, copied over, fails the Aspen signature check.
            File.Copy(typeof(OdfParser).Assembly.Location, Path.Combine(support, "OdfResource.dll"), true);
            try
            {
                SecurityException error = null;
                // The box appears before the exception, so the throw is caught inside
                // CloseBoxDuring.
                string[] box = CloseBoxDuring(() => error = Assert.Throws<SecurityException>(() => new OdfParser().GenXml("views.opv")));

                Assert.NotNull(error);
                // The caption is the entry assembly's name, here the test assembly.
                Assert.Equal("Odf2XamlParser.Tests", box[0]);
                Assert.Null(OdfParser.GetOdfStream("OdfResource.views.opv"));
            }
            finally
            {
                Directory.Delete(support, true);
            }
        }

        [Fact]
        public void OdfFileNotEmbeddedShowsWarningAndIsStillRead()
        {
            XmlDocument doc = null;
            string[] box = CloseBoxDuring(() => doc = Convert("x.odf", "~~V\nButton B\nend\n"));

            Assert.Equal("x", box[0]);
            Assert.StartsWith("ODF read only warning:", box[1]);
            Assert.Equal("<Root><View name=\"V\"><Button ID=\"B\" name=\"b\" /></View></Root>", doc.OuterXml);
        }

        [Fact]
        public void DisableMarkerLeavesTheObjectOut()
        {
            // A "#! disable" line drops the next object whether or not it names it; the object
            // after its end is kept.
            XmlDocument doc = Convert("disabled.opv",
                "~~V\n" +
                "#! disable Label lbl\n" +
                "Text a\n" +
                "end\n" +
                "#! disable\n" +
                "Label lbl2\n" +
                "Text b\n" +
                "end\n" +
                "Button kept\n" +
                "end\n");

            Assert.Equal("<Root><View name=\"V\"><Button ID=\"kept\" name=\"kept\" /></View></Root>", doc.OuterXml);
        }

        [Fact]
        public void BracketedWordKeepsItsSpaces()
        {
            // Parentheses keep "f(a b)" as one value, while the unmatched ")" after x becomes its
            // own value v3.
            XmlDocument doc = Convert("brackets.opv", "~~V\nButton B\nSize f(a b) x)\nend\n");

            Assert.Equal("<Root><View name=\"V\"><Button ID=\"B\" name=\"b\"><Size v1=\"f(a b)\" v2=\"x\" v3=\")\" /></Button></View></Root>", doc.OuterXml);
        }
    }
}
