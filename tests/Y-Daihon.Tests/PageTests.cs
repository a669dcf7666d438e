/*
 * Each test builds a small script, runs it through RunPage with a JavaScript probe, and compares
 * the JSON the probe returned. The four tests cover rows with role names, colour and note, blocks
 * spread over several numbered sheets, the cover sheet with its cast list, and the messages posted
 * for a run of edits. RunPage writes the generated page into a temporary folder and starts
 * chromium on it. It then cuts the probe's result out of the dumped DOM and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace Y_Daihon.Tests
{
    /// <summary>
    /// Runs HtmlGenerator's page in headless Chromium, the engine WebView2 is built on. A script
    /// added before &lt;/body&gt; plays the host: it records what the page posts through
    /// window.chrome.webview.postMessage, calls render with FileService's JSON as SendDataToJs
    /// does, runs a probe and writes the probe's result into the DOM that Chromium dumps.
    /// </summary>
    public class PageTests
    {
        private static JsonElement RunPage(ScriptData data, string probe)
        {
            string dir = Directory.CreateTempSubdirectory("ydh-page-").FullName;
            try
            {
                // The stub for chrome.webview is set before render runs, so even the first post is
                // recorded. The serialized script is inlined as a JavaScript object literal, which
                // JSON always is. The probe is wrapped in an arrow function so that it can end
                // with return. The result goes into a script element of type application/json: the
                // browser does not run it, and its text is dumped without HTML escaping, so it can
                // be parsed directly.
                string host = "<script>\n"
                    + "window.chrome = window.chrome || {};\n"
                    + "const posted = [];\n"
                    + "window.chrome.webview = { postMessage: m => posted.push(m) };\n"
                    + $"render({FileService.SerializeForHistory(data)}, null, \"dialogue\");\n"
                    + $"const result = (() => {{ {probe} }})();\n"
                    + "const out = document.createElement('script'); out.type = 'application/json'; out.id = 'result';\n"
                    + "out.textContent = JSON.stringify(result); document.body.appendChild(out);\n"
                    + "</script>";
                string page = Path.Combine(dir, "page.html");
                // Inserting the host before </body> makes it run after the page's own markup and
                // scripts, which define the render it calls.
                File.WriteAllText(page, HtmlGenerator.GetHtmlSource().Replace("</body>", host + "</body>"));

                // chromium is looked up on the PATH; both output streams are redirected so they
                // can be read.
                var psi = new ProcessStartInfo("chromium") { RedirectStandardOutput = true, RedirectStandardError = true };
                // The profile folder lies inside the temporary folder, so it is deleted with it.
                // --dump-dom prints the serialized DOM to stdout after loading, and the page is
                // passed as a file URI.
                foreach (string arg in new[] { "--headless", "--no-sandbox", "--disable-gpu", "--disable-quic", "--no-first-run",
                    "--disable-background-networking", "--disable-component-update", "--disable-sync",
                    "--user-data-dir=" + Path.Combine(dir, "profile"), "--dump-dom", new Uri(page).AbsoluteUri })
                {
                    // ArgumentList passes each argument separately, so a path with spaces stays
                    // one argument.
                    psi.ArgumentList.Add(arg);
                }
                using var chromium = Process.Start(psi);
                // Both streams are read before waiting, so a full pipe buffer cannot stall
                // chromium while the test waits for it to exit.
                var stdout = chromium.StandardOutput.ReadToEndAsync();
                var stderr = chromium.StandardError.ReadToEndAsync();
                // The test waits at most 60 seconds.
                Assert.True(chromium.WaitForExit(60000), "chromium did not finish");
                string dom = stdout.Result;

                const string start = "<script type=\"application/json\" id=\"result\">";
                int from = dom.IndexOf(start);
                // No marker means the host script did not reach its end, for example after a
                // JavaScript error, so stderr goes into the message.
                Assert.True(from >= 0, "no result in the page: " + stderr.Result);
                from += start.Length;
                // The text runs up to the first </script> after the marker. Clone gives an element
                // that does not depend on the parsed document.
                return JsonDocument.Parse(dom.Substring(from, dom.IndexOf("</script>", from) - from)).RootElement.Clone();
            }
            finally
            {
                // The finally block removes the page and the profile even when an assertion fails.
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// Turns a JSON array of strings into a list, so rows and pages can be compared with
        /// Assert.Equal.
        /// </summary>
        private static List<string> Strings(JsonElement array) => array.EnumerateArray().Select(e => e.GetString()).ToList();

        [Fact]
        public void RenderShowsRowsInOrderWithRoleNamesColourAndNote()
        {
            var data = new ScriptData();
            data.Characters.Add(new Character { Id = "c1", Name = "おじいさん", Color = "#FFDFBA" });
            data.Blocks.Add(new Block { Id = "b1", Type = "scene_double", Text = "第一場", Align = "center" });
            data.Blocks.Add(new Block { Id = "b2", Type = "dialogue", CharacterId = "c1", Text = "うんとこしょ", Align = "top", Note = "大きな声で", NoteColor = "#0000FF" });
            data.Blocks.Add(new Block { Id = "b3", Type = "dialogue", CustomRole = "ナレーター", Text = "かぶはぬけません", Align = "top" });
            data.Blocks.Add(new Block { Id = "b4", Type = "togaki", Text = "幕が開く", Align = "top" });

            // For each row the probe returns its Id, its second class (the block type), the role
            // text, the role background colour, the dialogue text, and the note text or an empty
            // string.
            JsonElement rows = RunPage(data, @"return [...document.querySelectorAll('.row')].map(r => [r.dataset.id, r.classList[1],
                r.querySelector('.role-area').innerText, r.querySelector('.role-area').style.backgroundColor,
                r.querySelector('.dialogue-area').innerText, r.querySelector('.note-text')?.innerText ?? '']);");

            // The colour #FFDFBA comes back in the computed form rgb(255, 223, 186). Scene and
            // togaki rows have an empty role area. b3 has no colour because it names its role by
            // CustomRole without a character.
            Assert.Equal(new[]
            {
                new List<string> { "b1", "scene_double", "", "", "第一場", "" },
                new List<string> { "b2", "dialogue", "おじいさん", "rgb(255, 223, 186)", "うんとこしょ", "大きな声で" },
                new List<string> { "b3", "dialogue", "ナレーター", "", "かぶはぬけません", "" },
                new List<string> { "b4", "togaki", "", "", "幕が開く", "" },
            }, rows.EnumerateArray().Select(Strings));
        }

        [Fact]
        public void BlocksThatOverflowGoOnToMoreSheetsNumberedRightThenLeft()
        {
            var data = new ScriptData();
            data.Meta.Layout.ShowPageNumbers = true;
            // Sixty dialogue blocks are more than one page holds, which the next assertions rely
            // on.
            for (int i = 0; i < 60; i++)
            {
                data.Blocks.Add(new Block { Id = "b" + i, Type = "dialogue", CustomRole = "役", Text = "セリフ" + i, Align = "top" });
            }

            // Each sheet as [right page, left page], each page as [number, ids of its rows...].
            JsonElement sheets = RunPage(data, @"return [...document.querySelectorAll('.sheet')].map(s => [s.children[2], s.children[0]].map(p =>
                [p.querySelector('.page-number')?.innerText ?? '', ...[...p.querySelectorAll('.row')].map(r => r.dataset.id)]));");

            // Flattening keeps the order right page, then left page, sheet by sheet, which is the
            // order the page numbers follow.
            var pages = sheets.EnumerateArray().SelectMany(s => s.EnumerateArray()).Select(Strings).ToList();
            Assert.True(sheets.GetArrayLength() > 1);
            // The first sheet's right page is 1 and its left page is 2, and the second sheet's
            // right page is 3.
            Assert.Equal(new[] { "- 1 -", "- 2 -", "- 3 -" }, pages.Take(3).Select(p => p[0]));
            // None of the first three pages is empty.
            Assert.All(pages.Take(3), p => Assert.True(p.Count > 1));
            // Reading the row Ids page by page gives every block Id in script order, so no block
            // is lost, repeated or moved at a page break.
            Assert.Equal(data.Blocks.Select(b => b.Id), pages.SelectMany(p => p.Skip(1)));
        }

        [Fact]
        public void CoverPageShowsCoverTextAndCastWithActorNames()
        {
            var data = new ScriptData { ShowCoverPage = true, CoverText = "おおきなかぶ\n\n〇〇園" };
            data.Characters.Add(new Character { Id = "c1", Name = "おじいさん", ActorName = "たろう" });
            data.Characters.Add(new Character { Id = "c2", Name = "ねずみ", ActorName = "はなこ" });
            data.Blocks.Add(new Block { Id = "b1", Type = "dialogue", CharacterId = "c1", Text = "うんとこしょ" });

            JsonElement result = RunPage(data, @"const first = document.querySelector('.sheet');
                return [first.querySelector('.cover-content')?.innerText ?? '',
                    ...[...first.querySelectorAll('.cast-row')].map(r => r.querySelector('.cast-role').innerText + '|' + r.querySelector('.cast-actor-name').innerText)];");

            // The probe joins each cast row's role and actor with '|'. innerText keeps the blank
            // line of the cover text, and each role name comes with a leading "・".
            Assert.Equal(new[] { "おおきなかぶ\n\n〇〇園", "・おじいさん|たろう", "・ねずみ|はなこ" }, Strings(result));
        }

        [Fact]
        public void EditsArePostedToTheHostOnceEach()
        {
            var data = new ScriptData { ShowCoverPage = true, CoverText = "表紙" };
            data.Meta.Layout.ShowActorName = true;
            data.Characters.Add(new Character { Id = "c1", Name = "おじいさん", ActorName = "たろう" });
            data.Blocks.Add(new Block { Id = "b1", Type = "scene_double", Text = "第一場" });
            // The empty Text means the first input's message carries only the newly typed text.
            data.Blocks.Add(new Block { Id = "b2", Type = "dialogue", CharacterId = "c1", Text = "", Align = "top" });

            // The probe focuses the dialogue and types twice. It then pastes at the end of the
            // text and edits the role's first text node. Finally it presses Ctrl+Enter,
            // double-clicks, and edits the cover text.
            JsonElement posted = RunPage(data, @"const row = document.querySelector(`.row[data-id='b2']`);
                const text = row.querySelector('.dialogue-area'), role = row.querySelector('.role-area');
                text.focus();
                text.innerText = 'うんとこしょ'; text.dispatchEvent(new Event('input'));
                text.innerText = 'どっこいしょ'; text.dispatchEvent(new Event('input'));
                const clipboard = new DataTransfer(); clipboard.setData('text/plain', 'よいしょ');
                getSelection().selectAllChildren(text); getSelection().collapseToEnd();
                text.dispatchEvent(new ClipboardEvent('paste', { clipboardData: clipboard, cancelable: true }));
                role.firstChild.textContent = 'おばあさん'; role.dispatchEvent(new Event('input'));
                text.dispatchEvent(new KeyboardEvent('keydown', { key: 'Enter', ctrlKey: true, cancelable: true }));
                text.dispatchEvent(new MouseEvent('dblclick'));
                const cover = document.querySelector('.cover-content');
                cover.innerText = '新しい表紙'; cover.dispatchEvent(new Event('input'));
                return posted;");

            // Focus posts first, then a single saveHistory comes ahead of the first edit and is
            // not repeated for the later ones. The paste appends its plain text to the existing
            // text. Ctrl+Enter posts insertBlockBelow, the double click posts toggleAlign, and the
            // cover message carries no Id.
            Assert.Equal(new[]
            {
                "{\"type\":\"focus\",\"id\":\"b2\",\"part\":\"dialogue\"}",
                "{\"type\":\"saveHistory\"}",
                "{\"type\":\"updateText\",\"id\":\"b2\",\"text\":\"うんとこしょ\"}",
                "{\"type\":\"updateText\",\"id\":\"b2\",\"text\":\"どっこいしょ\"}",
                "{\"type\":\"updateText\",\"id\":\"b2\",\"text\":\"どっこいしょよいしょ\"}",
                "{\"type\":\"updateRole\",\"id\":\"b2\",\"text\":\"おばあさん\"}",
                "{\"type\":\"insertBlockBelow\",\"id\":\"b2\"}",
                "{\"type\":\"toggleAlign\",\"id\":\"b2\"}",
                "{\"type\":\"updateCover\",\"text\":\"新しい表紙\"}",
            }, Strings(posted));
        }
    }
}
