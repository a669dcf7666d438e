/*
 * Edits a script as a grid of rows beside a cast list, and hands back blocks and characters when
 * the user saves. The constructor wraps each incoming block in an EditorItem bound to GridEditor.
 * The ListBox shows SimpleDisplayCharacter wrappers, which RefreshCharList rebuilds from
 * _characters together with per-character line counts. Every changing action first calls
 * SaveLocalState, which pushes a deep snapshot of both lists and empties the redo stack. Undo and
 * Redo move snapshots between the two stacks, and RestoreState rebuilds the live collections in
 * place. BtnSave_Click turns the rows back into Block objects by their type label and role name.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Text;
using System.Threading;

namespace Y_Daihon
{
    public partial class SimpleEditorWindow : Window
    {
        /// <summary>
        /// Assigned only in BtnSave_Click, so callers should read it only when the dialog returned
        /// true.
        /// </summary>
        public List<Block> ResultBlocks { get; private set; }
        /// <summary>
        /// Set on save to the live _characters list itself, which is the same list object passed in
        /// through ScriptData.
        /// </summary>
        public List<Character> ResultCharacters { get; private set; }

        // 内部データ
        private ObservableCollection<EditorItem> _items;
        /// <summary>
        /// The same list object as data.Characters, not a copy. RestoreState clears and refills it
        /// rather than replacing it, so that shared reference stays valid.
        /// </summary>
        private List<Character> _characters;
        /// <summary>
        /// Rebuilt from scratch by RefreshCharList, so after each rebuild any selection has to be
        /// found again through the Original reference.
        /// </summary>
        private List<SimpleDisplayCharacter> _displayList;

        // クリップボード操作のリトライ回数
        private const int MaxClipboardRetries = 5;

        // 親ウィンドウ（カラーパレット取得用）
        private MainWindow MainWin => Owner as MainWindow;

        /// <summary>
        /// data and its Blocks and Characters must be non-null. Each block becomes one grid row, in
        /// the same order.
        /// </summary>
        public SimpleEditorWindow(ScriptData data)
        {
            InitializeComponent();

            _characters = data.Characters;
            _items = new ObservableCollection<EditorItem>();

            foreach (var b in data.Blocks)
            {
                _items.Add(new EditorItem(b, _characters));
            }

            GridEditor.ItemsSource = _items;

            GridEditor.PreviewKeyDown += GridEditor_PreviewKeyDown;

            // 状態保存イベントフック
            // GridEditorの編集開始時に状態を保存
            GridEditor.BeginningEdit += (s, e) => SaveLocalState();

            // Hooked on the window so Ctrl+Z and Ctrl+Y work whichever control has focus. Preview
            // events tunnel from the window before they reach the grid's own handler.
            this.PreviewKeyDown += SimpleEditorWindow_PreviewKeyDown;

            // ロード時に親からコレクションを借りる
            this.Loaded += (s, e) =>
            {
                // MainWin is null when Owner is not a MainWindow. The colour box then has no
                // palette but still accepts typed text.
                if (MainWin != null)
                {
                    ComboCharColor.ItemsSource = MainWin.PastelColors;
                }

                ComboCharColor.Text = "White";
                // The cast list and its counts are first built here, once the window has loaded
                // and every row exists.
                RefreshCharList();
            };
        }

        // --- アンドゥ・リドゥ用クラス ---
        private class SimpleEditorState
        {
            /// <summary>
            /// CaptureState fills this with new Character objects, so later edits to the live
            /// characters never reach a stored snapshot.
            /// </summary>
            public List<Character> Characters { get; set; }
            public List<EditorItemState> Items { get; set; }
        }

        /// <summary>
        /// Holds the EditorItem properties that CaptureState copies out and RestoreState writes
        /// back.
        /// </summary>
        private class EditorItemState
        {
            public string OriginalId { get; set; }
            public string OriginalCharId { get; set; }
            public string TypeLabel { get; set; }
            public string CustomRole { get; set; }
            public string Text { get; set; }
            public string Note { get; set; }
            public string NoteColor { get; set; }
            public int NoteSize { get; set; }
        }

        /// <summary>
        /// Each entry is a full snapshot of both lists. Undo moves the present state onto
        /// _redoStack and restores the top entry of this stack.
        /// </summary>
        private Stack<SimpleEditorState> _undoStack = new Stack<SimpleEditorState>();
        private Stack<SimpleEditorState> _redoStack = new Stack<SimpleEditorState>();

        /// <summary>
        /// Copies field by field, so strings are shared but every Character and row object is new.
        /// This keeps the snapshot independent of the live objects.
        /// </summary>
        private SimpleEditorState CaptureState()
        {
            return new SimpleEditorState
            {
                Characters = _characters.Select(c => new Character { Id = c.Id, Name = c.Name, Color = c.Color, ActorName = c.ActorName }).ToList(),
                Items = _items.Select(item => new EditorItemState
                {
                    OriginalId = item.OriginalId,
                    OriginalCharId = item.OriginalCharId,
                    TypeLabel = item.TypeLabel,
                    CustomRole = item.CustomRole,
                    Text = item.Text,
                    Note = item.Note,
                    NoteColor = item.NoteColor,
                    NoteSize = item.NoteSize
                }).ToList()
            };
        }

        /// <summary>
        /// Calling CommitEdit twice commits the open cell first and then its row, so the snapshot
        /// includes the text typed so far. Any new action makes the redo history invalid, which is
        /// why it is cleared.
        /// </summary>
        private void SaveLocalState()
        {
            // 編集中変更をコミット（TextBoxから抜けるとコミットされるが念のため）
            GridEditor.CommitEdit();
            GridEditor.CommitEdit();

            var state = CaptureState();
            _undoStack.Push(state);
            _redoStack.Clear(); // 新規操作でリドゥスタックはクリア
        }

        /// <summary>
        /// Example: after adding a character and then a row, the undo stack holds [before-add,
        /// before-row]. One Undo pushes the present state to redo and restores before-row; a second
        /// Undo restores before-add.
        /// </summary>
        private void Undo()
        {
            if (_undoStack.Count == 0) return;

            bool isEditing = IsEditing();

            // 編集中の場合は編集をキャンセルし、値が変更されていない状態にする
            if (isEditing)
            {
                GridEditor.CancelEdit();
                GridEditor.CancelEdit();
            }
            else
            {
                GridEditor.CommitEdit();
                GridEditor.CommitEdit();
            }

            // Captured after the cancel or commit, so the redo entry matches what the grid shows
            // once editing has ended.
            var current = CaptureState();
            _redoStack.Push(current);

            var prev = _undoStack.Pop();
            RestoreState(prev);
        }

        private void Redo()
        {
            // Works like Undo in reverse, except that an open edit is always committed before the
            // present state is saved.
            if (_redoStack.Count == 0) return;

            GridEditor.CommitEdit();
            GridEditor.CommitEdit();

            var current = CaptureState();
            _undoStack.Push(current);

            var next = _redoStack.Pop();
            RestoreState(next);
        }

        /// <summary>
        /// Refills the existing collections instead of assigning new ones, so
        /// GridEditor.ItemsSource and the shared _characters reference stay valid. Restored rows
        /// are built with the parameterless EditorItem constructor and the saved fields only.
        /// </summary>
        private void RestoreState(SimpleEditorState state)
        {
            // 現在選択しているインデックスを保存
            int index = GridEditor.SelectedIndex;

            // キャラクタリストを再生成（IDと参照を保つ）
            _characters.Clear();
            foreach (var c in state.Characters)
            {
                _characters.Add(c);
            }

            // アイテムリストを再生成
            _items.Clear();
            foreach (var s in state.Items)
            {
                _items.Add(new EditorItem
                {
                    OriginalId = s.OriginalId,
                    OriginalCharId = s.OriginalCharId,
                    TypeLabel = s.TypeLabel,
                    CustomRole = s.CustomRole,
                    Text = s.Text,
                    Note = s.Note,
                    NoteColor = s.NoteColor,
                    NoteSize = s.NoteSize
                });
            }

            // Recounts after the rows are back, then makes the grid rebind, because every row
            // object has been replaced.
            RefreshCharList();
            GridEditor.Items.Refresh();

            // 選択状態を可能な限りリストア
            if (index >= 0 && index < GridEditor.Items.Count)
            {
                // The old index is reused only if the restored list is still long enough. For
                // example, index 7 after undoing back to five rows selects nothing.
                GridEditor.SelectedIndex = index;
                GridEditor.ScrollIntoView(GridEditor.SelectedItem);
                // フォーカスもセットしておくと操作しやすい
                var row = GridEditor.ItemContainerGenerator.ContainerFromIndex(index) as DataGridRow;
                // ContainerFromIndex returns null for a row whose container has not been
                // generated, hence the null-conditional call.
                row?.Focus();
            }
        }

        private void SimpleEditorWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                if (e.Key == Key.Z) // Z = Undo
                {
                    Undo();
                    // Marking the key handled stops the focused TextBox from also running its own
                    // undo.
                    e.Handled = true;
                }
                else if (e.Key == Key.Y) // Y = Redo
                {
                    Redo();
                    e.Handled = true;
                }
            }
        }

        // --- 以下、イベント処理・ロジック ---

        // --- 台詞ピッカー連携 ---

        // キャラクターリストのダブルクリック -> 台詞追加
        private void ListCharacters_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Adds an empty dialogue row linked by Id to the double-clicked character. It goes
            // right below the selected row, or at the end when nothing is selected. The snapshot
            // comes first so that Undo removes the row. Counts are not refreshed here.
            if (ListCharacters.SelectedItem is SimpleDisplayCharacter dChar)
            {
                SaveLocalState();
                var ch = dChar.Original;
                int idx = GridEditor.SelectedIndex;

                var newItem = new EditorItem
                {
                    TypeLabel = "台詞",
                    CustomRole = ch.Name,
                    Text = "",
                    OriginalCharId = ch.Id
                };

                if (idx >= 0 && idx < _items.Count) _items.Insert(idx + 1, newItem);
                else _items.Add(newItem);
            }
        }

        // キャラクターリストの選択変更 -> 編集パネル更新
        private void ListCharacters_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ListCharacters.SelectedItem is SimpleDisplayCharacter dChar)
            {
                // Loads the character into the fields that BtnCharUpdate_Click reads back. With no
                // selection, the fields keep what they held.
                TxtCharName.Text = dChar.Original.Name;
                ComboCharColor.Text = dChar.Original.Color;
                TxtActorName.Text = dChar.Original.ActorName;
            }
        }

        // 再計算ボタン
        private void BtnRefreshCounts_Click(object sender, RoutedEventArgs e)
        {
            // Typing in the grid or deleting rows never calls RefreshCharList, so this button
            // recomputes the counts on demand.
            RefreshCharList();
        }

        // --- 色選択 ---
        private void BtnSelectColor_Click(object sender, RoutedEventArgs e)
        {
            // The WinForms dialog supplies custom colour slots. They are loaded from MainWin and
            // saved back there, so they carry over to the next dialog.
            using (var dialog = new System.Windows.Forms.ColorDialog())
            {
                dialog.FullOpen = true;
                if (MainWin != null)
                {
                    var saved = MainWin.GetCustomColors();
                    if (saved != null && saved.Length > 0)
                    {
                        dialog.CustomColors = saved;
                    }
                }
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    var c = dialog.Color;
                    // Formats the pick as #RRGGBB and drops alpha; for example, R=255, G=128, B=0
                    // gives #FF8000.
                    string hex = $"#{c.R:X2}{c.G:X2}{c.B:X2}";
                    ComboCharColor.Text = hex;
                    if (MainWin != null)
                    {
                        // Custom colours are stored only when the user confirms with OK.
                        MainWin.SaveCustomColors(dialog.CustomColors);
                    }
                }
            }
        }

        // --- キャラクター操作 ---

        private void BtnCharAdd_Click(object sender, RoutedEventArgs e)
        {
            string name = TxtCharName.Text.Trim();
            // An empty name falls back to a default. Duplicate names are refused because counting
            // and saving match characters by name, and FirstOrDefault would always pick the first
            // match.
            if (string.IsNullOrEmpty(name)) name = "新規役";
            if (_characters.Any(c => c.Name == name))
            {
                MessageBox.Show("役名「" + name + "」は既に存在します。");
                return;
            }
            // The snapshot is taken only after the checks pass, so a refused add leaves no undo
            // entry.
            SaveLocalState();

            // An empty colour box falls back to White, the same default the Loaded handler sets.
            string color = string.IsNullOrEmpty(ComboCharColor.Text) ? "White" : ComboCharColor.Text;

            // A fresh Guid string becomes the Id that dialogue rows link to through
            // OriginalCharId.
            var newChar = new Character
            {
                Id = Guid.NewGuid().ToString(),
                Name = name,
                Color = color,
                ActorName = TxtActorName.Text
            };
            _characters.Add(newChar);

            RefreshCharList();

            // RefreshCharList replaced every wrapper, so the new character is found again by
            // reference in order to select it.
            var newDisplay = _displayList.FirstOrDefault(d => d.Original == newChar);
            if (newDisplay != null) ListCharacters.SelectedItem = newDisplay;

            TxtCharName.Text = "";
            TxtActorName.Text = "";
        }

        private void BtnCharUpdate_Click(object sender, RoutedEventArgs e)
        {
            // Applies name, colour and actor from the edit fields to the selected character in
            // place. An empty name is ignored. Keeping the same name is allowed, but taking
            // another character's name is refused.
            if (ListCharacters.SelectedItem is SimpleDisplayCharacter dChar)
            {
                var ch = dChar.Original;
                string newName = TxtCharName.Text.Trim();
                string newColor = ComboCharColor.Text;

                if (string.IsNullOrEmpty(newName)) return;
                if (ch.Name != newName && _characters.Any(x => x.Name == newName))
                {
                    MessageBox.Show("役名「" + newName + "」は既に存在します。");
                    return;
                }
                SaveLocalState();

                ch.Name = newName;
                ch.Color = newColor;
                ch.ActorName = TxtActorName.Text;

                // 表示側の EditorItem.CustomRole は名前で保持しているため手動更新が必要
                // ここではキャラ名変更に伴い、IDが一致するアイテムは CustomRole を更新しておく
                RefreshCharList();

                // Rows linked by Id receive the new name as their role. Saving matches role text
                // against names, so these rows still link to this character.
                foreach (var it in _items)
                {
                    if (it.OriginalCharId == ch.Id)
                    {
                        it.CustomRole = newName;
                    }
                }
                // Makes the grid re-read every row so the changed role text is shown.
                GridEditor.Items.Refresh();

                // The rebuild dropped the selection, so the edited character is selected again
                // through its wrapper.
                var newDisplay = _displayList.FirstOrDefault(d => d.Original == ch);
                if (newDisplay != null) ListCharacters.SelectedItem = newDisplay;
            }
        }

        private void BtnCharDel_Click(object sender, RoutedEventArgs e)
        {
            if (ListCharacters.SelectedItem is SimpleDisplayCharacter dChar)
            {
                var ch = dChar.Original;

                if (MessageBox.Show($"「{ch.Name}」を削除しますか？", "確認", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    SaveLocalState();
                    _characters.Remove(ch);
                    RefreshCharList();

                    // 台詞側で参照していた場合は連動を解除する
                    foreach (var it in _items)
                    {
                        // Rows keep their role text but lose the Id link. On save they become
                        // free-text roles unless another character has exactly that name.
                        if (it.OriginalCharId == ch.Id) it.OriginalCharId = null; // 連動解除
                    }
                }
            }
        }

        private void BtnCharMoveUp_Click(object sender, RoutedEventArgs e)
        {
            if (ListCharacters.SelectedItem is SimpleDisplayCharacter dc)
            {
                // Swaps the character with the one above it. List order sets both the cast list
                // order and ResultCharacters. The first entry cannot move up.
                int idx = _characters.IndexOf(dc.Original);
                if (idx > 0)
                {
                    SaveLocalState();
                    var tmp = _characters[idx];
                    _characters.RemoveAt(idx);
                    _characters.Insert(idx - 1, tmp);
                    RefreshCharList();
                    var newDc = _displayList.FirstOrDefault(d => d.Original == dc.Original);
                    if (newDc != null) ListCharacters.SelectedItem = newDc;
                }
            }
        }

        private void BtnCharMoveDown_Click(object sender, RoutedEventArgs e)
        {
            if (ListCharacters.SelectedItem is SimpleDisplayCharacter dc)
            {
                int idx = _characters.IndexOf(dc.Original);
                // idx is -1 if the wrapper's character is no longer in the list, and this range
                // check rejects that case too.
                if (idx >= 0 && idx < _characters.Count - 1)
                {
                    SaveLocalState();
                    var tmp = _characters[idx];
                    _characters.RemoveAt(idx);
                    _characters.Insert(idx + 1, tmp);
                    RefreshCharList();
                    var newDc = _displayList.FirstOrDefault(d => d.Original == dc.Original);
                    if (newDc != null) ListCharacters.SelectedItem = newDc;
                }
            }
        }

        // --- リスト構築 ---
        private void RefreshCharList()
        {
            // Counts dialogue rows per character. Rows with an Id link count toward that Id;
            // unlinked rows count toward their role text. Example: two 台詞 rows linked to Id A and
            // one unlinked row with role Guard give character A, named Guard, a count of 3. Other
            // row types are ignored.
            var usedIdCounts = new Dictionary<string, int>();
            var usedNameCounts = new Dictionary<string, int>();

            foreach (var it in _items)
            {
                if (it.TypeLabel != "台詞") continue;
                // A row with an Id link is never also counted by name, so no row is counted twice.
                if (!string.IsNullOrEmpty(it.OriginalCharId))
                {
                    if (!usedIdCounts.ContainsKey(it.OriginalCharId)) usedIdCounts[it.OriginalCharId] = 0;
                    usedIdCounts[it.OriginalCharId]++;
                }
                else if (!string.IsNullOrEmpty(it.CustomRole))
                {
                    if (!usedNameCounts.ContainsKey(it.CustomRole)) usedNameCounts[it.CustomRole] = 0;
                    usedNameCounts[it.CustomRole]++;
                }
            }

            _displayList = new List<SimpleDisplayCharacter>();
            foreach (var ch in _characters)
            {
                int count = 0;
                if (usedIdCounts.ContainsKey(ch.Id)) count += usedIdCounts[ch.Id];
                if (usedNameCounts.ContainsKey(ch.Name)) count += usedNameCounts[ch.Name];

                _displayList.Add(new SimpleDisplayCharacter
                {
                    Original = ch,
                    Name = ch.Name,
                    Color = ch.Color,
                    Count = count,
                    ActorName = ch.ActorName
                });
            }

            // _displayList is a plain List, so ItemsSource is cleared first to make the ListBox
            // pick up the new items. This also clears the selection, which callers restore.
            ListCharacters.ItemsSource = null;
            ListCharacters.ItemsSource = _displayList;
        }

        // --- 行追加 ---
        private void InsertItem(string typeLabel, string text = "")
        {
            // Scene frames get the role text 場面 and stage directions get an empty role. The new
            // row goes just below the selection, or at the end when nothing is selected.
            SaveLocalState();
            int idx = GridEditor.SelectedIndex;
            var newItem = new EditorItem { TypeLabel = typeLabel, CustomRole = typeLabel == "ト書き" ? "" : "場面", Text = text };
            if (idx >= 0 && idx < _items.Count) _items.Insert(idx + 1, newItem);
            else _items.Add(newItem);
        }

        private void BtnAddTogaki_Click(object sender, RoutedEventArgs e) => InsertItem("ト書き");
        private void BtnAddScene1_Click(object sender, RoutedEventArgs e) => InsertItem("枠(一)");
        private void BtnAddScene2_Click(object sender, RoutedEventArgs e) => InsertItem("枠(二)");

        private void GridEditor_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            bool isCtrl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
            bool isAlt = (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt;

            // Key.SystemKey は Alt + Key の時発生するので補正して判定
            var key = (e.Key == Key.System) ? e.SystemKey : e.Key;

            // 1. 移動処理
            if (isAlt)
            {
                // Alt + Up
                if (key == Key.Up)
                {
                    SaveLocalState();
                    MoveSelectedRows(-1);
                    // Handled stops the DataGrid from also treating the arrow key as navigation.
                    e.Handled = true;
                    return;
                }
                // Alt + Down
                else if (key == Key.Down)
                {
                    SaveLocalState();
                    MoveSelectedRows(1);
                    e.Handled = true;
                    return;
                }
            }
            // 2. Ctrl + C: コピー
            else if (isCtrl && key == Key.C)
            {
                // Inside a TextBox the key is left alone so ordinary text copy works.
                // SelectionUnit is FullRow in the window markup, so outside editing the row copy
                // always runs.
                if (IsEditing()) return;
                if (GridEditor.SelectedCells.Count > 1 || GridEditor.SelectionUnit == DataGridSelectionUnit.FullRow)
                {
                    CopySelectedRows();
                    e.Handled = true;
                    return;
                }
            }
            // 3. Ctrl + V: ペースト
            else if (isCtrl && key == Key.V)
            {
                if (!IsEditing())
                {
                    // Outside editing, this replaces the grid's paste; a TextBox keeps ordinary
                    // text paste.
                    SaveLocalState();
                    PasteRows();
                    e.Handled = true;
                    return;
                }
            }
            // 4. Delete: 削除前に状態を保存
            else if (key == Key.Delete)
            {
                // 入力中(TextBox)は通常の文字削除
                if (IsEditing()) return;

                // 行が選択されている場合のみ
                if (GridEditor.SelectedItems.Count > 0)
                {
                    // The grid's own row deletion runs after this handler, so the snapshot still
                    // holds the rows about to go.
                    SaveLocalState();
                    // 行の削除自体はDataGridのデフォルト動作に任せる
                }
            }
        }

        /// <summary>
        /// Any focused TextBox counts as editing, including the name and actor fields in the side
        /// panel.
        /// </summary>
        private bool IsEditing() => Keyboard.FocusedElement is TextBox;

        /// <summary>
        /// Moves every selected row one step up (-1) or down (+1) as a block, then selects the same
        /// rows again.
        /// </summary>
        private void MoveSelectedRows(int direction)
        {
            try
            {
                GridEditor.CommitEdit();
                GridEditor.CommitEdit();

                // nullを除外して List<EditorItem> を取得
                var selected = new List<EditorItem>();
                foreach (var obj in GridEditor.SelectedItems)
                {
                    if (obj is EditorItem item) selected.Add(item);
                }

                if (selected.Count == 0) return;

                // OrderByで並び替えてからToListで確定
                var sortedItems = selected
                    .OrderBy(i => _items.IndexOf(i))
                    .ToList();

                // Nothing moves if the block already touches the edge in the direction of travel,
                // so the gaps between selected rows stay the same.
                if (direction < 0 && _items.IndexOf(sortedItems.First()) == 0) return;
                if (direction > 0 && _items.IndexOf(sortedItems.Last()) == _items.Count - 1) return;

                if (direction > 0)
                {
                    // With rows [a,b,c,d] and b and c selected, moving down c first gives
                    // [a,b,d,c], then b gives [a,d,b,c]. In ascending order b would swap with c
                    // and c would then swap back, leaving the order unchanged.
                    sortedItems.Reverse(); // 下に移動するときは逆順に回す
                }

                bool moved = false;
                foreach (var item in sortedItems)
                {
                    int currentIndex = _items.IndexOf(item);
                    int newIndex = currentIndex + direction;

                    if (newIndex >= 0 && newIndex < _items.Count)
                    {
                        _items.Move(currentIndex, newIndex);
                        moved = true;
                    }
                }

                if (moved)
                {
                    // Move keeps the same objects, so the stored references can be selected again
                    // directly.
                    GridEditor.SelectedItems.Clear();
                    // sortedItems は移動中に変更されていないので確実
                    foreach (var item in sortedItems) GridEditor.SelectedItems.Add(item);

                    GridEditor.ScrollIntoView(sortedItems.First());
                    GridEditor.Focus();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Writes one line per selected row, in list order, as type, role and text separated by
        /// tabs. A line break in the text is written as a backslash followed by n. Tabs in the text
        /// become spaces, so every line keeps three columns.
        /// </summary>
        private void CopySelectedRows()
        {
            try
            {
                var selected = new List<EditorItem>();
                foreach (var obj in GridEditor.SelectedItems)
                {
                    if (obj is EditorItem item) selected.Add(item);
                }

                // 物理的な順序で確定
                selected = selected.OrderBy(i => _items.IndexOf(i)).ToList();

                if (selected.Count == 0) return;

                var sb = new StringBuilder();
                foreach (var item in selected)
                {
                    // 改行などをサニタイズ
                    string cleanText = (item.Text ?? "").Replace("\t", " ").Replace("\r", "").Replace("\n", "\\n");
                    string line = $"{item.TypeLabel}\t{item.CustomRole ?? ""}\t{cleanText}";
                    sb.AppendLine(line);
                }

                // Clipboard操作はロックされると失敗するため、リトライを入れる
                bool success = false;
                // Up to five attempts 100 ms apart, which blocks the UI thread for at most about
                // half a second before the failure message.
                for (int i = 0; i < MaxClipboardRetries; i++)
                {
                    try
                    {
                        Clipboard.SetText(sb.ToString());
                        success = true;
                        break;
                    }
                    catch (System.Runtime.InteropServices.COMException)
                    {
                        // クリップボードビジーなら少し待って再試行
                        Thread.Sleep(100);
                    }
                }

                if (!success)
                {
                    MessageBox.Show("コピーに失敗しました。\nクリップボードが他のアプリで使用されている可能性があります。");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("コピー中にエラーが発生しました。\n" + ex.Message);
            }
        }

        /// <summary>
        /// Reads the tab-separated format that CopySelectedRows writes. The rows are inserted
        /// before the selected row, or at the end when nothing is selected, in their clipboard
        /// order.
        /// </summary>
        private void PasteRows()
        {
            string text = null;
            // 読み込みもリトライ
            for (int i = 0; i < MaxClipboardRetries; i++)
            {
                try
                {
                    // If every attempt throws, text stays null and nothing is pasted.
                    text = Clipboard.GetText();
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                    Thread.Sleep(100);
                    continue;
                }
                break;
            }

            if (string.IsNullOrEmpty(text)) return;

            int idx = GridEditor.SelectedIndex;
            if (idx < 0) idx = _items.Count;

            // Blank lines are dropped, so they never become empty rows.
            var lines = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                // Missing columns keep the defaults of a new EditorItem, and columns past the
                // third are ignored. Pasted rows carry no Id link and no OriginalId.
                var cols = line.Split('\t');
                var newItem = new EditorItem();

                if (cols.Length >= 1) newItem.TypeLabel = cols[0];
                if (cols.Length >= 2) newItem.CustomRole = cols[1];
                if (cols.Length >= 3) newItem.Text = cols[2].Replace("\\n", "\n");

                // An empty first column, as in a line that starts with a tab, makes the row a
                // dialogue row.
                if (string.IsNullOrEmpty(newItem.TypeLabel)) newItem.TypeLabel = "台詞";

                _items.Insert(idx, newItem);
                // Moving idx forward keeps the pasted lines in their original order.
                idx++;
            }
        }

        // --- 保存 ---
        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            ResultBlocks = new List<Block>();
            foreach (var item in _items)
            {
                var b = new Block();
                // Rows without an OriginalId, such as added or pasted ones, get a fresh Guid.
                b.Id = item.OriginalId ?? Guid.NewGuid().ToString();
                b.Text = item.Text ?? "";
                b.Note = item.Note;
                b.NoteColor = item.NoteColor;
                b.NoteSize = item.NoteSize;

                // Type labels map to a block type and an alignment. Any other label, including 台詞
                // and hand-typed text, becomes dialogue aligned to the top.
                switch (item.TypeLabel)
                {
                    case "ト書き": b.Type = "togaki"; b.Align = "top"; break;
                    case "枠(一)": b.Type = "scene_normal"; b.Align = "center"; break;
                    case "枠(二)": b.Type = "scene_double"; b.Align = "center"; break;
                    case "表紙": b.Type = "cover"; b.Align = "center"; break;
                    case "配役表": b.Type = "cast_list"; b.Align = "top"; break;
                    default:
                        b.Type = "dialogue"; b.Align = "top";
                        break;
                }

                // The role text decides the character link, not OriginalCharId. A role equal to a
                // character's name stores that Id with an empty CustomRole; anything else is kept
                // as free text with no Id.
                var ch = _characters.FirstOrDefault(c => c.Name == item.CustomRole);
                if (ch != null)
                {
                    b.CharacterId = ch.Id;
                    b.CustomRole = "";
                }
                else
                {
                    b.CharacterId = null;
                    b.CustomRole = item.CustomRole;
                }
                ResultBlocks.Add(b);
            }

            this.ResultCharacters = _characters;
            // Setting DialogResult to true lets the caller see the dialog was confirmed;
            // ResultCharacters is the live list, not a copy.
            this.DialogResult = true;
            this.Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Leaves ResultBlocks and ResultCharacters unassigned.
            this.DialogResult = false;
            this.Close();
        }
    }

    // 表示用クラス
    public class SimpleDisplayCharacter
    {
        /// <summary>
        /// Reference to the live character, used to find the wrapper again after RefreshCharList
        /// and to reach the real object when editing.
        /// </summary>
        public Character Original { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Bound straight to the swatch Border background, so WPF brush conversion parses it; a
        /// name such as White or a value such as #FF8000 both work.
        /// </summary>
        public string Color { get; set; }
        public int Count { get; set; }
        public string ActorName { get; set; }

        /// <summary>
        /// Example: Name Guard, Count 3 and no ActorName give Guard (3); with ActorName Actor1 the
        /// result is Guard (3) (Actor1).
        /// </summary>
        public string DisplayNameFull
        {
            get
            {
                string actorDisp = string.IsNullOrEmpty(ActorName) ? "" : $" ({ActorName})";
                return $"{Name} ({Count}){actorDisp}";
            }
        }
    }
}
