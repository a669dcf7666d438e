/*
 * Checks FileService against one sample script. A save and load keeps every block, role, note,
 * character, cover field and layout value it was given. A snapshot string comes back as an object
 * independent of the original, with the camelCase names the page reads. Saving into a folder that
 * does not exist returns false, and loading accepts PascalCase names but throws on plain text.
 * Each test writes only into its own temporary folder, which Dispose removes afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Xunit;

namespace Y_Daihon.Tests
{
    public class FileServiceTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a fresh folder whose name
        /// starts with "ydh-".
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("ydh-").FullName;

        /// <summary>
        /// The recursive delete removes the files a test wrote along with the folder.
        /// </summary>
        public void Dispose() => Directory.Delete(_dir, true);

        /// <summary>
        /// Several values differ from the class defaults (A3 rather than B4, 20 pt rather than 16,
        /// line height 1.8 rather than 1.6), so a property lost on saving would come back as its
        /// default and fail the comparison.
        /// </summary>
        private static ScriptData SampleScript()
        {
            var data = new ScriptData { CoverText = "おおきなかぶ\n\n〇〇園", ShowCoverPage = true };
            data.Meta.Title = "おおきなかぶ";
            data.Meta.PaperSize = "A3";
            data.Meta.WindowLeft = 120;
            data.Meta.Layout.FontSizePt = 20;
            data.Meta.Layout.LineHeight = 1.8;
            data.Meta.Layout.ShowActorName = true;
            data.Characters.Add(new Character { Id = "c1", Name = "おじいさん", Color = "#FFDFBA", ActorName = "たろう" });
            data.Blocks.Add(new Block { Id = "b1", Type = "scene_double", Text = "第一場", Align = "center" });
            // This block names its role by CharacterId and the next one by CustomRole, so both
            // ways are checked.
            data.Blocks.Add(new Block { Id = "b2", Type = "dialogue", CharacterId = "c1", Text = "うんとこしょ\nどっこいしょ", Note = "大きな声で", NoteColor = "#0000FF", NoteSize = 12 });
            data.Blocks.Add(new Block { Id = "b3", Type = "dialogue", CustomRole = "みんな", Text = "ぬけた！" });
            return data;
        }

        [Fact]
        public void SavedScriptOpensAgainWithBlocksRolesCoverAndLayout()
        {
            // The Japanese file name checks a path that is not ASCII.
            string path = Path.Combine(_dir, "かぶ.ydh");
            Assert.True(FileService.Save(path, SampleScript()));

            ScriptData loaded = FileService.Load(path);

            // ConvertAll keeps the list order, so this checks the order of the blocks as well as
            // their Ids.
            Assert.Equal(new[] { "b1", "b2", "b3" }, loaded.Blocks.ConvertAll(b => b.Id));
            Block line = loaded.Blocks[1];
            Assert.Equal(("dialogue", "c1", "うんとこしょ\nどっこいしょ"), (line.Type, line.CharacterId, line.Text));
            Assert.Equal(("大きな声で", "#0000FF", 12), (line.Note, line.NoteColor, line.NoteSize));
            Assert.Equal("みんな", loaded.Blocks[2].CustomRole);
            Character c = Assert.Single(loaded.Characters);
            Assert.Equal(("c1", "おじいさん", "#FFDFBA", "たろう"), (c.Id, c.Name, c.Color, c.ActorName));
            Assert.Equal("おおきなかぶ\n\n〇〇園", loaded.CoverText);
            Assert.True(loaded.ShowCoverPage);
            // WindowLeft is a double?, so 120 comes back as 120.0 rather than null.
            Assert.Equal(("おおきなかぶ", "A3", 120.0), (loaded.Meta.Title, loaded.Meta.PaperSize, loaded.Meta.WindowLeft));
            Assert.Equal((20, 1.8, true), (loaded.Meta.Layout.FontSizePt, loaded.Meta.Layout.LineHeight, loaded.Meta.Layout.ShowActorName));
        }

        [Fact]
        public void SnapshotComesBackAsSeparateCopyWithCamelCaseNames()
        {
            ScriptData data = SampleScript();
            string json = FileService.SerializeForHistory(data);

            ScriptData copy = FileService.DeserializeFromHistory(json);
            copy.Blocks[1].Text = "changed";
            copy.Characters.Clear();

            Assert.Equal("うんとこしょ\nどっこいしょ", data.Blocks[1].Text);
            Assert.Single(data.Characters);
            // Serializing the copy again gives the same string, so a snapshot survives a round
            // trip unchanged.
            Assert.Equal(json, FileService.SerializeForHistory(FileService.DeserializeFromHistory(json)));
            // The page reads these names from the same string.
            using var doc = JsonDocument.Parse(json);
            Assert.Equal(20, doc.RootElement.GetProperty("meta").GetProperty("layout").GetProperty("fontSizePt").GetInt32());
            Assert.Equal("みんな", doc.RootElement.GetProperty("blocks")[2].GetProperty("customRole").GetString());
        }

        [Fact]
        public void SaveToAPathThatCannotBeWrittenReturnsFalse()
        {
            // The folder is never created, so writing throws inside Save, which turns the
            // exception into false.
            Assert.False(FileService.Save(Path.Combine(_dir, "no-such-folder", "a.ydh"), SampleScript()));
        }

        [Fact]
        public void LoadReadsNamesInAnyCaseAndThrowsOnAFileThatIsNotAScript()
        {
            string pascal = Path.Combine(_dir, "pascal.ydh");
            // PascalCase names, as a serializer without a naming policy writes them, still match
            // because names are read case-insensitively.
            File.WriteAllText(pascal, "{\"Blocks\":[{\"Id\":\"x\",\"Type\":\"togaki\",\"Text\":\"幕が開く\"}],\"Meta\":{\"Title\":\"T\"}}");
            ScriptData loaded = FileService.Load(pascal);
            Assert.Equal(("x", "幕が開く", "T"), (loaded.Blocks[0].Id, loaded.Blocks[0].Text, loaded.Meta.Title));

            string text = Path.Combine(_dir, "note.ydh");
            File.WriteAllText(text, "これは台本ではありません");
            // ThrowsAny also accepts a subclass of JsonException, which is what the text that is
            // not JSON raises.
            Assert.ThrowsAny<JsonException>(() => FileService.Load(text));
        }
    }
}
