/*
 * Turns a script Block into an editable row: the constructor copies the block's ids, text and note
 * styling, maps its type string to a display label, and picks the shown role from the block's own
 * role or the matching character's name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Y_Daihon
{
    public class EditorItem
    {
        public string OriginalId { get; set; }
        public string OriginalCharId { get; set; }
        public string TypeLabel { get; set; }
        public string CustomRole { get; set; }
        public string Text { get; set; }
        public string Note { get; set; }
        public string NoteColor { get; set; }
        public int NoteSize { get; set; }

        public EditorItem() { }

        public EditorItem(Block b, List<Character> chars)
        {
            OriginalId = b.Id;
            OriginalCharId = b.CharacterId;
            Text = b.Text;
            Note = b.Note;
            NoteColor = b.NoteColor;
            NoteSize = b.NoteSize;

            // Any type not listed here, including null, gets the dialogue label.
            if (b.Type == "togaki") TypeLabel = "ト書き";
            else if (b.Type == "scene_normal") TypeLabel = "枠(一)";
            else if (b.Type == "scene_double") TypeLabel = "枠(二)";
            else if (b.Type == "cover") TypeLabel = "表紙";
            else if (b.Type == "cast_list") TypeLabel = "配役表";
            else TypeLabel = "台詞";

            // An empty role counts as absent, and a set role beats the character's name, so
            // CustomRole stays null when neither gives one.
            if (!string.IsNullOrEmpty(b.CustomRole))
            {
                CustomRole = b.CustomRole;
            }
            else if (!string.IsNullOrEmpty(b.CharacterId))
            {
                // Only the first character with that Id is used, and with no match the role stays
                // unset.
                var c = chars.FirstOrDefault(x => x.Id == b.CharacterId);
                if (c != null) CustomRole = c.Name;
            }
        }
    }
}
