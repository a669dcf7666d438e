/*
 * Finds and replaces text in the blocks of the main window's script, as a modeless window beside
 * the main one. It asks for the script each time, changes its blocks directly and otherwise reaches
 * back into the main window only through three callbacks: jump to a match, snapshot before a
 * change, render after one.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace Y_Daihon
{
    public partial class SearchWindow : Window
    {
        /// <summary>
        /// Selects and focuses the block with this Id in the main window.
        /// </summary>
        public Func<string, Task> OnRequestJump { get; set; }
        /// <summary>
        /// Pushes an undo snapshot. Called once before each change, so one Undo takes it back.
        /// </summary>
        public Action OnRequestPreSave { get; set; }
        /// <summary>
        /// Marks the script dirty and re-renders it. Called after each change.
        /// </summary>
        public Func<Task> OnRequestRender { get; set; }

        /// <summary>
        /// Returns the main window's script as it is now. Undo, redo and opening a file replace
        /// that object, so each search asks for it again.
        /// </summary>
        private readonly Func<ScriptData> _getData;
        /// <summary>
        /// Index of the block of the last match, where the next search starts; -1 before the
        /// first.
        /// </summary>
        private int _lastIndex = -1;
        /// <summary>
        /// Id of the block of the current match, which 置換 replaces in. Null when there is none.
        /// </summary>
        private string _currentId = null;

        public SearchWindow(Func<ScriptData> getData)
        {
            InitializeComponent();
            _getData = getData;
        }

        private async void BtnFindNext_Click(object sender, RoutedEventArgs e) => await FindNext();

        /// <summary>
        /// Finds the next block after the last match, wrapping round to the first, whose Text
        /// contains the search text, and jumps to it. Returns that block, or null after saying
        /// that nothing was found. An empty search text finds nothing and says nothing.
        /// </summary>
        private async Task<Block> FindNext()
        {
            string query = TxtSearch.Text;
            if (string.IsNullOrEmpty(query)) return null;

            var blocks = _getData().Blocks;
            int count = blocks.Count;
            for (int i = 1; i <= count; i++)
            {
                int idx = (_lastIndex + i) % count;
                var block = blocks[idx];
                if (block.Text != null && block.Text.Contains(query))
                {
                    _lastIndex = idx;
                    _currentId = block.Id;
                    if (OnRequestJump != null) await OnRequestJump(block.Id);
                    return block;
                }
            }
            _currentId = null;
            MessageBox.Show($"「{query}」は見つかりませんでした。");
            return null;
        }

        /// <summary>
        /// Replaces the search text in the block of the current match, finding one first when
        /// there is none, then renders and finds the next.
        /// </summary>
        private async void BtnReplace_Click(object sender, RoutedEventArgs e)
        {
            string query = TxtSearch.Text;
            if (string.IsNullOrEmpty(query)) return;

            var block = _getData().Blocks.FirstOrDefault(b => b.Id == _currentId && b.Text != null && b.Text.Contains(query));
            if (block == null) block = await FindNext();
            if (block == null) return;

            OnRequestPreSave?.Invoke();
            block.Text = block.Text.Replace(query, TxtReplace.Text);
            if (OnRequestRender != null) await OnRequestRender();
            await FindNext();
        }

        /// <summary>
        /// Replaces the search text in every block's Text, then renders and says how many
        /// occurrences were replaced.
        /// </summary>
        private async void BtnReplaceAll_Click(object sender, RoutedEventArgs e)
        {
            string query = TxtSearch.Text;
            if (string.IsNullOrEmpty(query)) return;

            var targets = _getData().Blocks.Where(b => b.Text != null && b.Text.Contains(query)).ToList();
            if (targets.Count == 0)
            {
                MessageBox.Show($"「{query}」は見つかりませんでした。");
                return;
            }

            OnRequestPreSave?.Invoke();
            int replaced = 0;
            foreach (var block in targets)
            {
                // Replace takes non-overlapping occurrences, so the length lost counts them.
                string withoutQuery = block.Text.Replace(query, "");
                replaced += (block.Text.Length - withoutQuery.Length) / query.Length;
                block.Text = block.Text.Replace(query, TxtReplace.Text);
            }
            if (OnRequestRender != null) await OnRequestRender();
            MessageBox.Show($"{replaced} 件置換しました。");
        }
    }
}
