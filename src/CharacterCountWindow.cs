/*
 * Counts the dialogue of a script per role, for sharing out lines between performers: one row per
 * role that speaks, in order of first appearance, with its number of dialogue blocks and of
 * characters, and a total line below. The window only reads the script it is given.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Y_Daihon
{
    public partial class CharacterCountWindow : Window
    {
        /// <summary>
        /// A block's role is the one the grid editor shows for it (EditorItem): its CustomRole when
        /// set, else the name of the character whose Id is its CharacterId. A dialogue block with
        /// neither is left out.
        /// Characters are counted as the status bar counts them, by Text.Length.
        /// </summary>
        public CharacterCountWindow(ScriptData data)
        {
            InitializeComponent();

            var rows = new List<CharacterCountRow>();
            foreach (var block in data.Blocks)
            {
                if (block.Type != "dialogue") continue;

                string roleName = new EditorItem(block, data.Characters).CustomRole;
                if (string.IsNullOrEmpty(roleName)) continue;

                var row = rows.FirstOrDefault(r => r.Role == roleName);
                if (row == null)
                {
                    row = new CharacterCountRow { Role = roleName };
                    rows.Add(row);
                }
                row.Lines++;
                row.Chars += block.Text.Length;
            }

            GridCounts.ItemsSource = rows;
            TextTotal.Text = $"合計: セリフ数 {rows.Sum(r => r.Lines)} / 文字数 {rows.Sum(r => r.Chars)}";
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }

    // 表示用クラス
    public class CharacterCountRow
    {
        public string Role { get; set; }
        /// <summary>
        /// Number of dialogue blocks of this role.
        /// </summary>
        public int Lines { get; set; }
        /// <summary>
        /// Sum of the Text lengths of those blocks.
        /// </summary>
        public int Chars { get; set; }
    }
}
