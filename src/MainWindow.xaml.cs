/*
 * Runs the editor's main window, keeping one in-memory script (_data) and mirroring it into a
 * WebView2 page that renders and edits it. Side-panel controls and toolbar buttons change _data,
 * then call SendDataToJs, which copies the layout fields from the controls into _data and passes
 * the whole script to the page's render function. The page reports back through web messages:
 * focus changes set the selection, text edits write into blocks, and render requests are
 * debounced. Before each structural change, SaveStateToHistory pushes a serialized snapshot onto
 * the undo stack; undo and redo swap snapshots through RestoreState. Saving writes the file and a
 * timestamped backup, and a timer autosaves every five minutes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace Y_Daihon
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The script being edited. Undo, redo and loading replace this reference with a new object
        /// rather than changing the old one in place.
        /// </summary>
        private ScriptData _data;
        /// <summary>
        /// Set once the WebView2 core exists and the page has been navigated to. SendDataToJs and
        /// the zoom slider do nothing until then.
        /// </summary>
        private bool _isWebViewReady = false;
        /// <summary>
        /// Primary selected block. With a multi-block selection this is the last Id in the list
        /// reported by the page.
        /// </summary>
        private string _selectedBlockId = null;
        /// <summary>
        /// Every selected block Id, in the order the page sent them. MoveBlock and BtnDelete act on
        /// this list and first add _selectedBlockId to it when it is empty.
        /// </summary>
        private List<string> _selectedBlockIds = new List<string>();
        /// <summary>
        /// Which part of a block last had focus, as reported by the page. SendDataToJs passes it
        /// back so the same part is focused again after a re-render.
        /// </summary>
        private string _selectedPart = "dialogue"; 
        /// <summary>
        /// False while the window is being built and while ApplyDataToUI fills the controls. This
        /// stops config handlers from rendering and the title box from editing the script.
        /// </summary>
        private bool _isInitialized = false;
        /// <summary>
        /// True when _data differs from the last save. It drives the "*" in the title, the autosave
        /// check and the prompts on close and on drop.
        /// </summary>
        private bool _isDirty = false; 
        private DispatcherTimer _autoSaveTimer;
        private string _currentFilePath = null;
        /// <summary>
        /// Coalesces render requests from the page. Each request restarts the 500 ms countdown, so
        /// a burst of requests ends in a single render.
        /// </summary>
        private DispatcherTimer _debounceTimer;
        /// <summary>
        /// Set while a page focus message copies a block's note settings into the side panel. It
        /// lets the note and config handlers ignore the control changes this causes.
        /// </summary>
        private bool _isUpdatingFocus = false;
        /// <summary>
        /// Set for the length of RestoreState. SaveStateToHistory and the config handlers then
        /// ignore the control changes the restore causes.
        /// </summary>
        private bool _isRestoringHistory = false;
        /// <summary>
        /// Time of the last render started from this side. requestRender messages that arrive
        /// within one second of it are dropped.
        /// </summary>
        private DateTime _lastManualRenderTime = DateTime.MinValue;
        /// <summary>
        /// Raised for 200 ms after MoveBlock or InsertBlock re-renders. Focus and saveHistory
        /// messages the page sends while re-rendering are then ignored, so the new selection is not
        /// overwritten.
        /// </summary>
        private bool _suppressFocusUpdate = false;
        /// <summary>
        /// Both stacks hold full serialized snapshots from FileService.SerializeForHistory, not
        /// diffs. A new snapshot clears the redo stack.
        /// </summary>
        private Stack<string> _undoStack = new Stack<string>();
        private Stack<string> _redoStack = new Stack<string>();
        /// <summary>
        /// Row objects currently bound to ListCharacters, rebuilt from scratch by UpdateCharList.
        /// </summary>
        private List<DisplayCharacter> _displayCharacters;

        /// <summary>
        /// Swatches offered in the editable character color combo. The first entry is selected at
        /// startup, and any typed text is also accepted as a color.
        /// </summary>
        public List<string> PastelColors { get; } = new List<string>
        {
            "#FFFFFF", "#FFDFBA", "#FFFFBA", "#BAFFC9", "#BAE1FF", "#E6E6FA", "#FFB3BA", "#F0F0F0", "#FFCCFF", "#CCFFFF"
        };

        /// <summary>
        /// Text a number box held when it gained focus. NumberBox_LostFocus puts it back when the
        /// new text does not parse.
        /// </summary>
        private string _lastValidNumberText = "";

        /// <summary>
        /// New-document constructor. The title box is filled before FinishInitialization sets
        /// _isInitialized, so its TextChanged handler does not mark the fresh script dirty.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            InitializeCommon();
            InitializeData();
            
            TxtScriptTitle.Text = _data.Meta.Title;
            FinishInitialization();
        }

        /// <summary>
        /// Opens a file at startup. The WebView is not ready when LoadFile runs here, so LoadFile's
        /// own render is skipped and the page's DOMContentLoaded handler does the first render
        /// instead. A file that cannot be read leaves a new script.
        /// </summary>
        public MainWindow(string filePath)
        {
            InitializeComponent();
            InitializeCommon();
            LoadFile(filePath);
            if (_data == null) InitializeData();
            FinishInitialization();
        }

        /// <summary>
        /// Work shared by both constructors. It must run before data is applied, because
        /// ApplyDataToUI can only select fonts that are already in the combo lists.
        /// </summary>
        private void InitializeCommon()
        {
            InitializeFonts();
            ComboCharColor.ItemsSource = PastelColors;
            ComboCharColor.SelectedIndex = 0;
            ComboPaper.SelectedIndex = 0;

            // The autosave timer fires every five minutes whatever the settings are.
            // AutoSaveTimer_Tick then checks the enable flag, the dirty flag and whether a path
            // exists.
            _autoSaveTimer = new DispatcherTimer();
            _autoSaveTimer.Interval = TimeSpan.FromMinutes(5);
            _autoSaveTimer.Tick += AutoSaveTimer_Tick;
            _autoSaveTimer.Start();

            _debounceTimer = new DispatcherTimer();
            _debounceTimer.Interval = TimeSpan.FromMilliseconds(500);
            // The tick stops the timer first so it fires once per burst. SendDataToJs also stops
            // it, so a render started elsewhere cancels a pending one.
            _debounceTimer.Tick += async (s, e) => {
                _debounceTimer.Stop();
                await SendDataToJs();
            };
        }

        /// <summary>
        /// Order matters here. The character list and controls are filled while _isInitialized is
        /// still false, so their change handlers do not render. The flag is set only after that,
        /// and the WebView is still loading asynchronously at this point.
        /// </summary>
        private void FinishInitialization()
        {
            InitializeWebView();
            UpdateCharList();
            ApplyDataToUI();
            _isInitialized = true;
            UpdateHistoryButtons();
            UpdateTitle();
        }

        // --- 役クラス ---
        public class DisplayCharacter
        {
            /// <summary>
            /// Reference to the real Character. After UpdateCharList rebuilds the rows, the list
            /// selection is restored by matching this reference.
            /// </summary>
            public Character Original { get; set; }
            public string Name { get; set; }
            public string Color { get; set; }
            /// <summary>
            /// Number of dialogue blocks attributed to this character, as counted by
            /// UpdateCharList.
            /// </summary>
            public int Count { get; set; }
            public string ActorName { get; set; }
            /// <summary>
            /// Example: Name "Wolf" with Count 3 and no actor gives "Wolf (3)", and with ActorName
            /// "Ken" it gives "Wolf (3) (Ken)".
            /// </summary>
            public string DisplayNameFull
            {
                get
                {
                    string act = string.IsNullOrEmpty(ActorName) ? "" : $" ({ActorName})";
                    return $"{Name} ({Count}){act}";
                }
            }
        }

        // --- 初期化メソッド ---
        private void InitializeData()
        {
            // A new script starts with one scene_double heading block so the page has something to
            // render and select.
            _data = new ScriptData();
            _data.Blocks.Add(new Block { Type = "scene_double", CustomRole = "", Text = "タイトル", Align = "left" });
        }

        /// <summary>
        /// async void method: the constructor does not wait for it, so other code must check
        /// _isWebViewReady before using CoreWebView2.
        /// </summary>
        private async void InitializeWebView()
        {
            await MainWebView.EnsureCoreWebView2Async(null);
            MainWebView.NavigateToString(HtmlGenerator.GetHtmlSource());
            _isWebViewReady = true;
            // The zoom is applied here because SliderZoom_ValueChanged ignores changes made before
            // the WebView is ready, such as the value LoadFile sets during construction.
            MainWebView.ZoomFactor = SliderZoom.Value;
            
            // Fires on every page load, so the current script is rendered as soon as the page's
            // script can receive it.
            MainWebView.CoreWebView2.DOMContentLoaded += async (s, e) =>
            {
                await SendDataToJs();
            };
        }

        private void InitializeFonts()
        {
            List<string> fonts = new List<string>();
            // Family names are shown in the current UI culture when the font provides that name.
            // Otherwise the en-us name is used, and failing that the font's Source string.
            var lang = XmlLanguage.GetLanguage(System.Globalization.CultureInfo.CurrentCulture.IetfLanguageTag);
            foreach (var font in System.Windows.Media.Fonts.SystemFontFamilies)
            {
                string name = font.Source;
                if (font.FamilyNames.ContainsKey(lang)) name = font.FamilyNames[lang];
                else if (font.FamilyNames.ContainsKey(XmlLanguage.GetLanguage("en-us"))) name = font.FamilyNames[XmlLanguage.GetLanguage("en-us")];
                
                fonts.Add(name);
            }
            
            fonts.Sort();
            // All six font combos share one sorted list instance, so they always offer the same
            // names.
            ComboFont.ItemsSource = fonts;
            ComboFontTogaki.ItemsSource = fonts;
            ComboFontScene1.ItemsSource = fonts;
            ComboFontScene2.ItemsSource = fonts;
            ComboFontActor.ItemsSource = fonts;
            ComboFontCast.ItemsSource = fonts;

            // Preferred default font. It is selected only when it is installed, and otherwise the
            // first name in the sorted list is used.
            string targetFont = "BIZ UDPゴシック";

            if (fonts.Contains(targetFont))
            {
                ComboFont.SelectedItem = targetFont;
                ComboFontTogaki.SelectedItem = targetFont;
                ComboFontScene1.SelectedItem = targetFont;
                ComboFontScene2.SelectedItem = targetFont;
                ComboFontActor.SelectedItem = targetFont;
                ComboFontCast.SelectedItem = targetFont;
            }
            else if (fonts.Count > 0)
            {
                ComboFont.SelectedIndex = 0;
                ComboFontTogaki.SelectedIndex = 0;
                ComboFontScene1.SelectedIndex = 0;
                ComboFontScene2.SelectedIndex = 0;
                ComboFontActor.SelectedIndex = 0;
                ComboFontCast.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Copies _data's layout settings into the panel controls. _isInitialized is lowered
        /// meanwhile so that each control change does not trigger its own render, though
        /// ConfigChanged still marks the document dirty.
        /// </summary>
        private void ApplyDataToUI()
        {
            _isInitialized = false;
            TxtRoleHeight.Text = _data.Meta.Layout.RoleAreaPercent.ToString();
            TxtLineHeight.Text = _data.Meta.Layout.LineHeight.ToString();
            TxtFontSize.Text = _data.Meta.Layout.FontSizePt.ToString();
            
            TxtMarginTop.Text = _data.Meta.Layout.MarginTop.ToString();
            TxtMarginBottom.Text = _data.Meta.Layout.MarginBottom.ToString();
            TxtMarginRight.Text = _data.Meta.Layout.MarginRight.ToString();
            TxtMarginLeft.Text = _data.Meta.Layout.MarginLeft.ToString();
            TxtGutter.Text = _data.Meta.Layout.GutterWidth.ToString();
            
            TxtPageNumBottom.Text = _data.Meta.Layout.PageNumBottomMm.ToString();
            ChkPageNum.IsChecked = _data.Meta.Layout.ShowPageNumbers;
            ChkAutoSave.IsChecked = _data.Meta.Layout.AutoSaveEnabled;
            ChkPrintNotes.IsChecked = _data.Meta.Layout.PrintNotes;

            // A paper size that matches no combo item leaves the current selection unchanged.
            if (!string.IsNullOrEmpty(_data.Meta.PaperSize)) {
                foreach (ComboBoxItem item in ComboPaper.Items) {
                    if (item.Content.ToString() == _data.Meta.PaperSize) { ComboPaper.SelectedItem = item; break; }
                }
            }
            // A stored font is selected only if it exists on this machine. Otherwise the combo
            // keeps whatever it showed before.
            if (!string.IsNullOrEmpty(_data.Meta.Layout.FontFamily) && ComboFont.Items.Contains(_data.Meta.Layout.FontFamily)) {
                ComboFont.SelectedItem = _data.Meta.Layout.FontFamily;
            }

            TxtSizeTogaki.Text = _data.Meta.Layout.TogakiSize.ToString();
            if (!string.IsNullOrEmpty(_data.Meta.Layout.TogakiFont) && ComboFontTogaki.Items.Contains(_data.Meta.Layout.TogakiFont)) {
                ComboFontTogaki.SelectedItem = _data.Meta.Layout.TogakiFont;
            }

            TxtSizeScene1.Text = _data.Meta.Layout.Scene1Size.ToString();
            if (!string.IsNullOrEmpty(_data.Meta.Layout.Scene1Font) && ComboFontScene1.Items.Contains(_data.Meta.Layout.Scene1Font)) {
                ComboFontScene1.SelectedItem = _data.Meta.Layout.Scene1Font;
            }

            TxtSizeScene2.Text = _data.Meta.Layout.Scene2Size.ToString();
            if (!string.IsNullOrEmpty(_data.Meta.Layout.Scene2Font) && ComboFontScene2.Items.Contains(_data.Meta.Layout.Scene2Font)) {
                ComboFontScene2.SelectedItem = _data.Meta.Layout.Scene2Font;
            }

            ChkShowActorName.IsChecked = _data.Meta.Layout.ShowActorName;
            TxtSizeActor.Text = _data.Meta.Layout.ActorNameSize.ToString();
            TxtColorActor.Text = _data.Meta.Layout.ActorNameColor;
            if (!string.IsNullOrEmpty(_data.Meta.Layout.ActorNameFont) && ComboFontActor.Items.Contains(_data.Meta.Layout.ActorNameFont)) {
                ComboFontActor.SelectedItem = _data.Meta.Layout.ActorNameFont;
            }

            if (!string.IsNullOrEmpty(_data.Meta.Layout.CastFont) && ComboFontCast.Items.Contains(_data.Meta.Layout.CastFont)) {
                ComboFontCast.SelectedItem = _data.Meta.Layout.CastFont;
            }
            // Stored cast size and line height of zero or less mean unset, so 14 and 1.5 are shown
            // instead.
            TxtSizeCast.Text = (_data.Meta.Layout.CastSize > 0 ? _data.Meta.Layout.CastSize : 14).ToString();
            TxtLineHeightCast.Text = (_data.Meta.Layout.CastLineHeight > 0 ? _data.Meta.Layout.CastLineHeight : 1.5).ToString();

            _isInitialized = true;
        }

        /// <summary>
        /// Counts dialogue blocks per character and rebinds the list. A block's CustomRole takes
        /// priority over its CharacterId, and a custom role is credited to any character with
        /// exactly that name. Example: two blocks with CharacterId = c.Id plus one with CustomRole
        /// "Wolf" give a character named "Wolf" a count of 3.
        /// </summary>
        private void UpdateCharList()
        {
            _displayCharacters = new List<DisplayCharacter>();
            var idCounts = new Dictionary<string, int>();
            var customRoleCounts = new Dictionary<string, int>();

            foreach (var b in _data.Blocks)
            {
                if (b.Type == "dialogue")
                {
                    if (!string.IsNullOrEmpty(b.CustomRole))
                    {
                        if (!customRoleCounts.ContainsKey(b.CustomRole)) customRoleCounts[b.CustomRole] = 0;
                        customRoleCounts[b.CustomRole]++;
                    }
                    else if (!string.IsNullOrEmpty(b.CharacterId))
                    {
                        if (!idCounts.ContainsKey(b.CharacterId)) idCounts[b.CharacterId] = 0;
                        idCounts[b.CharacterId]++;
                    }
                }
            }

            foreach (var c in _data.Characters)
            {
                int count = 0;
                if (idCounts.ContainsKey(c.Id)) count += idCounts[c.Id];
                if (customRoleCounts.ContainsKey(c.Name)) count += customRoleCounts[c.Name];

                _displayCharacters.Add(new DisplayCharacter
                {
                    Original = c,
                    Name = c.Name,
                    Color = c.Color,
                    Count = count,
                    ActorName = c.ActorName
                });
            }
            
            // Clearing ItemsSource before assigning the new list drops the old selection. Callers
            // that need the selection back reselect by matching Original.
            ListCharacters.ItemsSource = null;
            ListCharacters.ItemsSource = _displayCharacters;
        }

        /// <summary>
        /// Accepts full-width digits by mapping them to ASCII before parsing, so "１２" parses as 12.
        /// Blank or unparseable text returns defaultValue, and so does text with a thousands
        /// separator, because int.TryParse's default style does not allow one.
        /// </summary>
        private int ParseIntSafe(string text, int defaultValue)
        {
            if (string.IsNullOrWhiteSpace(text)) return defaultValue;
            string normalized = text.Replace("０", "0").Replace("１", "1").Replace("２", "2").Replace("３", "3")
                                    .Replace("４", "4").Replace("５", "5").Replace("６", "6").Replace("７", "7")
                                    .Replace("８", "8").Replace("９", "9").Replace("．", ".").Replace("。", ".").Replace("，", ",");

            if (int.TryParse(normalized, out int result)) return result;
            return defaultValue;
        }

        /// <summary>
        /// Same normalization as ParseIntSafe, but parsed as a double under the current culture, so
        /// "１．５" gives 1.5. Callers pass double.NaN as the default when they need to detect a
        /// failed parse.
        /// </summary>
        private double ParseDoubleSafe(string text, double defaultValue)
        {
            if (string.IsNullOrWhiteSpace(text)) return defaultValue;
            string normalized = text.Replace("０", "0").Replace("１", "1").Replace("２", "2").Replace("３", "3")
                                    .Replace("４", "4").Replace("５", "5").Replace("６", "6").Replace("７", "7")
                                    .Replace("８", "8").Replace("９", "9").Replace("．", ".").Replace("。", ".").Replace("，", ",");

            if (double.TryParse(normalized, out double result)) return result;
            return defaultValue;
        }

        // --- JS連携 ---
        private async Task SendDataToJs(string focusId = null)
        {
            // Quietly skips the render while the window is still initializing or the WebView is
            // not ready. The DOMContentLoaded handler covers the first render.
            if (!_isInitialized || !_isWebViewReady) return;
            // Stopping the debounce timer here cancels any render the page requested, because this
            // call already renders the latest state.
            if (_debounceTimer != null) _debounceTimer.Stop();

            // Stamped before the await, so requestRender messages the page sends while rendering
            // fall within the one-second window and are dropped.
            _lastManualRenderTime = DateTime.Now;

            // Every layout field is read back from the controls on each render, so _data always
            // matches the panel. Blank or invalid text takes the default given here, for example
            // an empty font size box becomes 16.
            _data.Meta.Layout.RoleAreaPercent = ParseIntSafe(TxtRoleHeight.Text, 10);
            _data.Meta.Layout.LineHeight = ParseDoubleSafe(TxtLineHeight.Text, 1.6);
            _data.Meta.Layout.FontSizePt = ParseIntSafe(TxtFontSize.Text, 16);
            
            _data.Meta.Layout.TogakiSize = ParseIntSafe(TxtSizeTogaki.Text, 12);
            if (ComboFontTogaki.SelectedItem != null) _data.Meta.Layout.TogakiFont = ComboFontTogaki.SelectedItem.ToString();
            
            _data.Meta.Layout.Scene1Size = ParseIntSafe(TxtSizeScene1.Text, 18);
            if (ComboFontScene1.SelectedItem != null) _data.Meta.Layout.Scene1Font = ComboFontScene1.SelectedItem.ToString();
            
            _data.Meta.Layout.Scene2Size = ParseIntSafe(TxtSizeScene2.Text, 20);
            if (ComboFontScene2.SelectedItem != null) _data.Meta.Layout.Scene2Font = ComboFontScene2.SelectedItem.ToString();
            
            if (ComboFontCast.SelectedItem != null) _data.Meta.Layout.CastFont = ComboFontCast.SelectedItem.ToString();
            _data.Meta.Layout.CastSize = ParseIntSafe(TxtSizeCast.Text, 14);
            _data.Meta.Layout.CastLineHeight = ParseDoubleSafe(TxtLineHeightCast.Text, 1.5);

            _data.Meta.Layout.ShowActorName = ChkShowActorName.IsChecked == true;
            _data.Meta.Layout.ActorNameSize = ParseIntSafe(TxtSizeActor.Text, 9);
            if (ComboFontActor.SelectedItem != null) _data.Meta.Layout.ActorNameFont = ComboFontActor.SelectedItem.ToString();
            _data.Meta.Layout.ActorNameColor = TxtColorActor.Text;
            
            _data.Meta.Layout.MarginTop = ParseIntSafe(TxtMarginTop.Text, 10);
            _data.Meta.Layout.MarginBottom = ParseIntSafe(TxtMarginBottom.Text, 10);
            _data.Meta.Layout.MarginRight = ParseIntSafe(TxtMarginRight.Text, 20);
            _data.Meta.Layout.MarginLeft = ParseIntSafe(TxtMarginLeft.Text, 20);
            _data.Meta.Layout.GutterWidth = ParseIntSafe(TxtGutter.Text, 6); 
            _data.Meta.Layout.PageNumBottomMm = ParseIntSafe(TxtPageNumBottom.Text, 10);
            
            var selectedItem = ComboPaper.SelectedItem as ComboBoxItem;
            if (selectedItem != null) _data.Meta.PaperSize = selectedItem.Content.ToString();
            
            if (ComboFont.SelectedItem != null) _data.Meta.Layout.FontFamily = ComboFont.SelectedItem.ToString();
            
            _data.Meta.Layout.ShowPageNumbers = ChkPageNum.IsChecked == true;
            _data.Meta.Layout.AutoSaveEnabled = ChkAutoSave.IsChecked == true;
            _data.Meta.Layout.PrintNotes = ChkPrintNotes.IsChecked == true;

            // The snapshot format is also used as a JavaScript literal in the script call below,
            // so it must serialize to valid JSON.
            string json = FileService.SerializeForHistory(_data);
            // The focus target is the explicit focusId if given, otherwise the current selection.
            // A comma-joined list means several blocks.
            string targetId = focusId;
            if (string.IsNullOrEmpty(targetId) && !string.IsNullOrEmpty(_selectedBlockId)) {
                targetId = _selectedBlockId;
            }
            string targetPart = "dialogue";
            // The remembered part is reused only when the focus target is the current selection or
            // a list containing it. Example: target "a,b" with _selectedBlockId "b" keeps the
            // part, and any other target focuses "dialogue".
            if (!string.IsNullOrEmpty(_selectedPart) && (targetId == _selectedBlockId || (targetId != null && targetId.Split(',').Contains(_selectedBlockId)))) {
                targetPart = _selectedPart;
            }

            // A missing target is passed as the literal null. Real Ids are JSON-encoded so quotes
            // or commas in them cannot break the script.
            string focusArg = string.IsNullOrEmpty(targetId) ? "null" : JsonSerializer.Serialize(targetId);
            string partArg = JsonSerializer.Serialize(targetPart);
            
            // Keyboard focus moves to the WebView for an explicit focus request, or when a block
            // is selected and the user is not typing in a side-panel TextBox or ComboBox. This
            // keeps a re-render from stealing the caret from a settings field.
            bool shouldFocus = false;
            if (!string.IsNullOrEmpty(focusId)) {
                shouldFocus = true;
            } else if (!string.IsNullOrEmpty(_selectedBlockId)) {
                var focused = Keyboard.FocusedElement;
                if (!(focused is TextBox) && !(focused is ComboBox)) {
                    shouldFocus = true;
                }
            }

            if (shouldFocus) {
                MainWebView.Focus();
            }

            await MainWebView.CoreWebView2.ExecuteScriptAsync($"render({json}, {focusArg}, {partArg});");
            UpdateStats();
        }

        // --- 行移動 ---
        private async void MoveBlock(int direction)
        {
            // A single selection arrives only in _selectedBlockId, so it is copied into the list
            // and both cases move through the same code.
            if (_selectedBlockIds.Count == 0 && !string.IsNullOrEmpty(_selectedBlockId)) {
                _selectedBlockIds.Add(_selectedBlockId);
            }
            if (_selectedBlockIds.Count == 0) return;

            var idsToMove = new HashSet<string>(_selectedBlockIds);

            // ブロック全体の一番上や一番下なら移動不可
            if (direction < 0 && idsToMove.Contains(_data.Blocks.First().Id)) return;
            // If any selected block already sits at the edge in the chosen direction, the whole
            // move is refused so the selection cannot break apart. Example: blocks [A, X, B] with
            // A and B selected cannot move down, because B is last.
            if (direction > 0 && idsToMove.Contains(_data.Blocks.Last().Id)) return;

            // The snapshot is taken before the swaps so that undo restores the old order.
            SaveStateToHistory();

            bool moved = false;

            if (direction < 0)
            {
                // 上に移動: インデックスの小さい方から走査し、swapして上がる
                for (int i = 1; i < _data.Blocks.Count; i++)
                {
                    var current = _data.Blocks[i];
                    var prev = _data.Blocks[i - 1];

                    // 現在のブロックが選択中で、前のブロックが選択されていなければswap
                    if (idsToMove.Contains(current.Id) && !idsToMove.Contains(prev.Id))
                    {
                        _data.Blocks[i] = prev;
                        _data.Blocks[i - 1] = current;
                        moved = true;
                    }
                }
            }
            else
            {
                // 下に移動: インデックスの大きい方から走査し、swapして下がる
                for (int i = _data.Blocks.Count - 2; i >= 0; i--)
                {
                    var current = _data.Blocks[i];
                    var next = _data.Blocks[i + 1];

                    // 現在のブロックが選択中で、次のブロックが選択されていなければswap
                    if (idsToMove.Contains(current.Id) && !idsToMove.Contains(next.Id))
                    {
                        _data.Blocks[i] = next;
                        _data.Blocks[i + 1] = current;
                        moved = true;
                    }
                }
            }

            if (moved)
            {
                // Raised before rendering so the focus events caused by the re-render do not
                // replace the multi-block selection.
                _suppressFocusUpdate = true;

                string targetFocus = string.Join(",", _selectedBlockIds);
                await SendDataToJs(targetFocus);
                
                // レンダリング後のフォーカス変更通知を遮断するため待機
                MarkDirty();
                await Task.Delay(200);
                _suppressFocusUpdate = false;
            }
        }

        // --- イベント ---
        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // With no path yet this behaves as Save As. Cancelling the dialog aborts without
            // saving.
            if (string.IsNullOrEmpty(_currentFilePath)) {
                SaveFileDialog sfd = new SaveFileDialog { Filter = "Y-Daihonファイル (*.ydh)|*.ydh", FileName = _data.Meta.Title };
                if (sfd.ShowDialog() == true) _currentFilePath = sfd.FileName;
                else return;
            }
            // Window size, position, state and zoom are stored in the metadata so the file reopens
            // with the same window.
            UpdateMetaDataWithWindowState();
            if (FileService.Save(_currentFilePath, _data)) {
                _isDirty = false;
                if (TextLastSaved != null) {
                    TextLastSaved.Text = $"保存完了: {DateTime.Now:HH:mm}";
                }
                UpdateStats();
                UpdateTitle();
                // The backup is written only after the main save succeeds. It is a separate copy,
                // so failures there are swallowed.
                PerformBackup(_currentFilePath);
            }
        }

        private void BtnSaveAs_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog sfd = new SaveFileDialog { Filter = "Y-Daihonファイル (*.ydh)|*.ydh", FileName = _data.Meta.Title };
            if (sfd.ShowDialog() == true) {
                _currentFilePath = sfd.FileName;
                UpdateMetaDataWithWindowState();
                if (FileService.Save(_currentFilePath, _data)) {
                    _isDirty = false;
                    if (TextLastSaved != null) {
                        TextLastSaved.Text = $"保存完了: {DateTime.Now:HH:mm}";
                    }
                    UpdateStats();
                    UpdateTitle();
                    PerformBackup(_currentFilePath);
                    MessageBox.Show("別名で保存しました。");
                }
            }
        }

        private void BtnLoad_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog { Filter = "Y-Daihonファイル (*.ydh)|*.ydh" };
            if (ofd.ShowDialog() == true) LoadFile(ofd.FileName);
        }

        /// <summary>
        /// Loads a script, replaces _data and re-applies everything from it. The undo and redo
        /// history is cleared once the file is read, because snapshots of the previous document
        /// must not be restored into this one. If FileService.Load returns null or throws, the
        /// previous data, path and history stay in place.
        /// </summary>
        private void LoadFile(string path) {
            try {
                var loadedData = FileService.Load(path);
                if (loadedData == null) return;
                _undoStack.Clear();
                _redoStack.Clear();
                UpdateHistoryButtons();
                _currentFilePath = path;

                _data = loadedData;
                // Older or partial files may lack metadata or layout, so defaults are created
                // before anything reads them.
                if (_data.Meta == null) _data.Meta = new MetaData();
                if (_data.Meta.Layout == null) _data.Meta.Layout = new LayoutConfig();

                // A saved zoom is used only if it lies within 0.1–5.0. The slider itself then
                // clamps the value to its own 0.5–3 range.
                if (_data.Meta.ZoomFactor >= 0.1 && _data.Meta.ZoomFactor <= 5.0) {
                    SliderZoom.Value = _data.Meta.ZoomFactor;
                }

                // Sizes below 500×400 are ignored so a corrupt value cannot produce an unusable
                // window.
                if (_data.Meta.WindowWidth >= 500 && _data.Meta.WindowHeight >= 400) {
                    this.Width = _data.Meta.WindowWidth;
                    this.Height = _data.Meta.WindowHeight;
                }

                if (_data.Meta.WindowLeft.HasValue && _data.Meta.WindowTop.HasValue)
                {
                    double left = _data.Meta.WindowLeft.Value;
                    double top = _data.Meta.WindowTop.Value;

                    double virtualLeft = SystemParameters.VirtualScreenLeft;
                    double virtualTop = SystemParameters.VirtualScreenTop;

                    // The saved position is accepted unless it lies more than 10000 units above or
                    // left of the virtual screen's origin. Startup location is switched to Manual
                    // so that CenterScreen does not override it.
                    if (left > virtualLeft - 10000 && top > virtualTop - 10000)
                    {
                        this.Left = left;
                        this.Top = top;
                        this.WindowStartupLocation = WindowStartupLocation.Manual;
                    }
                }

                // UpdateMetaDataWithWindowState stores the WindowState value as an int. Any value
                // other than Maximized opens the window normally.
                if (_data.Meta.WindowState == (int)WindowState.Maximized) {
                    this.WindowState = WindowState.Maximized;
                } else {
                    this.WindowState = WindowState.Normal;
                }

                UpdateCharList();
                ApplyDataToUI();

                // The old selection refers to blocks of the previous document, so it is cleared
                // before the render.
                _selectedBlockId = null;
                _selectedBlockIds.Clear();
                SendDataToJs();
                TxtScriptTitle.Text = _data.Meta.Title;
                _isDirty = false;
                UpdateStats();
                UpdateTitle();

            } catch (Exception ex) {
                MessageBox.Show("読み込みエラー: " + ex.Message);
            }
        }

        /// <summary>
        /// Opens the WebView2 print dialog for the rendered page, so the printout matches the
        /// preview.
        /// </summary>
        private void BtnPrint_Click(object sender, RoutedEventArgs e) { MainWebView.CoreWebView2.ShowPrintUI(); }

        private async void BtnExportPdf_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog sfd = new SaveFileDialog { Filter = "PDFファイル (*.pdf)|*.pdf", FileName = _data.Meta.Title };
            if (sfd.ShowDialog() == true)
            {
                try {
                    // The PDF is printed from the page itself, with backgrounds kept, no header or
                    // footer, and zero margins, so the page's own layout sets the margins.
                    var settings = MainWebView.CoreWebView2.Environment.CreatePrintSettings();
                    settings.ShouldPrintBackgrounds = true; 
                    settings.ShouldPrintHeaderAndFooter = false;
                    settings.MarginTop = 0; settings.MarginBottom = 0; settings.MarginLeft = 0; settings.MarginRight = 0;
                    // WebView2 page sizes are given in inches. This pair is the default, and the
                    // second pair is used only when PaperSize is "A3".
                    double w = 14.330708661417324; double h = 10.118110236220472;
                    if (_data.Meta.PaperSize == "A3") { w = 16.535433070866144; h = 11.692913385826772; }
                    settings.PageWidth = w; settings.PageHeight = h;
                    settings.Orientation = CoreWebView2PrintOrientation.Landscape;

                    bool success = await MainWebView.CoreWebView2.PrintToPdfAsync(sfd.FileName, settings);
                    if (success) MessageBox.Show("PDF出力完了");
                    else MessageBox.Show("PDF出力失敗");
                } catch (Exception ex) { MessageBox.Show("PDF出力エラー: " + ex.Message); }
            }
        }

        /// <summary>
        /// Captures window geometry into metadata before a save. When the window is maximized it
        /// stores RestoreBounds, so reopening restores the normal-size rectangle as well as
        /// maximizing.
        /// </summary>
        private void UpdateMetaDataWithWindowState()
        {
            if (MainWebView != null) {
                _data.Meta.ZoomFactor = MainWebView.ZoomFactor;
            } else {
                _data.Meta.ZoomFactor = SliderZoom.Value;
            }

            // A minimized window matches neither branch, so the previously stored geometry is
            // kept.
            if (this.WindowState == WindowState.Normal) {
                _data.Meta.WindowWidth = this.Width;
                _data.Meta.WindowHeight = this.Height;
                _data.Meta.WindowLeft = this.Left;
                _data.Meta.WindowTop = this.Top;
                _data.Meta.WindowState = (int)WindowState.Normal;
            } else if (this.WindowState == WindowState.Maximized) {
                _data.Meta.WindowWidth = this.RestoreBounds.Width;
                _data.Meta.WindowHeight = this.RestoreBounds.Height;
                _data.Meta.WindowLeft = this.RestoreBounds.Left;
                _data.Meta.WindowTop = this.RestoreBounds.Top;
                _data.Meta.WindowState = (int)WindowState.Maximized;
            }
        }

        private void BtnExportTxt_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog sfd = new SaveFileDialog { Filter = "テキストファイル (*.txt)|*.txt", FileName = _data.Meta.Title + ".txt" };
            if (sfd.ShowDialog() == true)
            {
                try {
                    // Plain-text layout: scene headings go in 【】 with blank lines around them,
                    // stage directions are indented by one full-width space, and dialogue is a
                    // "role：" line, then the text, then a blank line.
                    var sb = new StringBuilder();
                    sb.AppendLine($"タイトル：{_data.Meta.Title}");
                    sb.AppendLine(new string('-', 20));
                    sb.AppendLine();

                    foreach (var block in _data.Blocks)
                    {
                        string roleName = "";
                        // The role comes from CustomRole first, then from the character found by
                        // Id. An Id with no matching character gives no role line, and the text is
                        // still written.
                        if (!string.IsNullOrEmpty(block.CustomRole)) roleName = block.CustomRole;
                        else if (!string.IsNullOrEmpty(block.CharacterId)) {
                            var c = _data.Characters.FirstOrDefault(x => x.Id == block.CharacterId);
                            if (c != null) roleName = c.Name;
                        }

                        // StartsWith covers both scene_normal and scene_double.
                        if (block.Type.StartsWith("scene")) {
                            sb.AppendLine();
                            sb.AppendLine($"【 {block.Text} 】");
                            sb.AppendLine();
                        } else if (block.Type == "togaki") {
                            sb.AppendLine($"　{block.Text}");
                        } else {
                            if (!string.IsNullOrEmpty(roleName)) sb.AppendLine($"{roleName}：");
                            sb.AppendLine(block.Text);
                            sb.AppendLine();
                        }
                    }
                    System.IO.File.WriteAllText(sfd.FileName, sb.ToString(), Encoding.UTF8);
                    MessageBox.Show("書き出しました。");
                } catch (Exception ex) { MessageBox.Show("エラー: " + ex.Message); }
            }
        }

        private void BtnOpenSearch_Click(object sender, RoutedEventArgs e) {
            // The search window asks for the current _data each time and runs modeless. It reaches
            // back into this window only through these callbacks: snapshot before a replace,
            // re-render after one, and jump to a block.
            var searchWin = new SearchWindow(() => _data);
            searchWin.Owner = this;
            searchWin.OnRequestJump = async (blockId) => {
                await SendDataToJs(blockId);
            };
            searchWin.OnRequestPreSave = () => {
                SaveStateToHistory();
            };
            searchWin.OnRequestRender = async () => {
                MarkDirty();
                await SendDataToJs();
            };
            searchWin.Show();
        }

        /// <summary>
        /// Undo pushes the current state onto redo before restoring, so redo can return to it. Each
        /// action is one full snapshot swap.
        /// </summary>
        public void BtnUndo_Click(object sender, RoutedEventArgs e) {
            if (_undoStack.Count == 0) return;
            var currentState = FileService.SerializeForHistory(_data);
            _redoStack.Push(currentState);
            var prevState = _undoStack.Pop();
            RestoreState(prevState);
            UpdateHistoryButtons();
        }

        /// <summary>
        /// Mirror of undo: the current state goes onto the undo stack and the top redo snapshot is
        /// restored.
        /// </summary>
        public void BtnRedo_Click(object sender, RoutedEventArgs e) {
            if (_redoStack.Count == 0) return;
            var currentState = FileService.SerializeForHistory(_data);
            _undoStack.Push(currentState);
            var nextState = _redoStack.Pop();
            RestoreState(nextState);
            UpdateHistoryButtons();
        }

        // --- 簡易シーン編集 ---
        private void BtnSimpleEdit_Click(object sender, RoutedEventArgs e)
        {
            // The dialog gets a deep copy made by a serialize and deserialize round trip, so
            // nothing it edits touches _data unless the dialog is accepted.
            var win = new SimpleEditorWindow(FileService.DeserializeFromHistory(FileService.SerializeForHistory(_data)));
            win.Owner = this;
            if (win.ShowDialog() == true) {
                // The history snapshot is taken only once results exist, so a cancelled dialog
                // leaves no undo entry.
                if (win.ResultBlocks != null && win.ResultCharacters != null) {
                    SaveStateToHistory();
                    _data.Blocks = win.ResultBlocks;
                    _data.Characters = win.ResultCharacters;
                    UpdateCharList();
                    SendDataToJs();
                    MarkDirty();
                    MessageBox.Show("反映しました。");
                }
            }
        }

        // --- 文字数表示（別Window） ---
        private void BtnShowCharCount_Click(object sender, RoutedEventArgs e)
        {
            var win = new CharacterCountWindow(_data);
            win.Owner = this;
            win.ShowDialog();
        }

        private void BtnEditCover_Click(object sender, RoutedEventArgs e)
        {
            // The dialog is built in code. Only the close button sets DialogResult to true, so
            // closing with the title-bar X discards the checkbox change.
            Window win = new Window {
                Title = "表紙・配役ページ設定", Width = 300, Height = 200, 
                WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this, ResizeMode = ResizeMode.NoResize
            };

            StackPanel panel = new StackPanel { Margin = new Thickness(20) };
            CheckBox chkShowCover = new CheckBox { 
                Content = "表紙・配役ページを表示する", IsChecked = _data.ShowCoverPage,
                Margin = new Thickness(0, 0, 0, 20)
            };
            panel.Children.Add(chkShowCover);

            Button btnAuto = new Button { Content = "内容をリセットして自動生成", Height = 30, Margin = new Thickness(0, 0, 0, 20) };
            btnAuto.Click += (s, args) => {
                if (MessageBox.Show("現在の表紙・配役の内容は消去されます。よろしいですか？", "確認", MessageBoxButton.YesNo) == MessageBoxResult.Yes) {
                    // The reset writes into _data as soon as it is confirmed, independent of how
                    // the dialog is later closed. The new cover text is built from the title and
                    // the current year.
                    _data.CoverText = $"{_data.Meta.Title}\n\n{DateTime.Now:yyyy}年度 ○○発表会\n\n〇〇園";
                    _data.CastText = "";
                    MessageBox.Show("リセットしました。");
                }
            };
            panel.Children.Add(btnAuto);

            Button btnClose = new Button { Content = "閉じる", Height = 30 };
            btnClose.Click += (s, args) => { win.DialogResult = true; win.Close(); };
            panel.Children.Add(btnClose);

            win.Content = panel;
            if (win.ShowDialog() == true) {
                SaveStateToHistory();
                _data.ShowCoverPage = chkShowCover.IsChecked == true;
                SendDataToJs();
                MarkDirty();
            }
        }

        private void BtnMoveUp_Click(object sender, RoutedEventArgs e) => MoveBlock(-1);
        private void BtnMoveDown_Click(object sender, RoutedEventArgs e) => MoveBlock(1);

        /// <summary>
        /// Deleting several blocks asks for confirmation, and deleting one does not. The selection
        /// is cleared afterwards because the removed Ids no longer exist.
        /// </summary>
        private void BtnDelete_Click(object sender, RoutedEventArgs e) {
            if (_selectedBlockIds.Count == 0 && !string.IsNullOrEmpty(_selectedBlockId)) {
                _selectedBlockIds.Add(_selectedBlockId);
            }
            if (_selectedBlockIds.Count == 0) return;

            if (_selectedBlockIds.Count > 1) {
                if (MessageBox.Show($"{_selectedBlockIds.Count} 行を削除しますか？", "確認", MessageBoxButton.YesNo) == MessageBoxResult.No) return;
            }
            SaveStateToHistory();
            _data.Blocks.RemoveAll(b => _selectedBlockIds.Contains(b.Id));
            _selectedBlockIds.Clear();
            _selectedBlockId = null;
            SendDataToJs();
            MarkDirty();
        }

        private void BtnAddTogaki_Click(object sender, RoutedEventArgs e) => InsertBlock(new Block { Type = "togaki", Text = "", Align = "top" });
        private void BtnAddSceneNormal_Click(object sender, RoutedEventArgs e) => InsertBlock(new Block { Type = "scene_normal", CustomRole = "", Text = "", Align = "center" });
        private void BtnAddSceneDouble_Click(object sender, RoutedEventArgs e) => InsertBlock(new Block { Type = "scene_double", CustomRole = "", Text = "", Align = "center" });

        /// <summary>
        /// Inserts after the selected block, or at the end when nothing is selected or the Id is
        /// not found. The selection then moves to the new block.
        /// </summary>
        private async void InsertBlock(Block newBlock)
        {
            // Raised before anything else so that focus messages from the coming re-render cannot
            // pull the selection back to the old block during the 200 ms wait.
            _suppressFocusUpdate = true;
            SaveStateToHistory();
            int idx = -1;
            if (!string.IsNullOrEmpty(_selectedBlockId)) idx = _data.Blocks.FindIndex(b => b.Id == _selectedBlockId);

            if (idx >= 0 && idx < _data.Blocks.Count) _data.Blocks.Insert(idx + 1, newBlock);
            else _data.Blocks.Add(newBlock);
            
            _selectedBlockId = newBlock.Id;
            _selectedBlockIds.Clear();
            _selectedBlockIds.Add(newBlock.Id);
            // A new block always starts with its dialogue part focused.
            _selectedPart = "dialogue"; 
            
            await SendDataToJs(newBlock.Id);
            MarkDirty();
            
            await Task.Delay(200);
            _suppressFocusUpdate = false;
        }

        private void BtnCharAdd_Click(object sender, RoutedEventArgs e) {
            // The inputs are cleared only when the add succeeds. On a duplicate name they stay so
            // the user can correct them.
            var newChar = Shared_AddCharacter(TxtCharName.Text, ComboCharColor.Text, TxtActorName.Text);
            if (newChar != null) {
                TxtCharName.Text = ""; TxtActorName.Text = "";
                // UpdateCharList rebuilt the rows, so the new character is found by reference to
                // select it.
                ListCharacters.SelectedItem = _displayCharacters.FirstOrDefault(d => d.Original == newChar);
            }
        }

        private void BtnCharUpdate_Click(object sender, RoutedEventArgs e) {
            var sel = ListCharacters.SelectedItem as DisplayCharacter;
            if (sel != null) {
                Shared_UpdateCharacter(sel.Original, TxtCharName.Text, ComboCharColor.Text, TxtActorName.Text);
                ListCharacters.SelectedItem = _displayCharacters.FirstOrDefault(d => d.Original == sel.Original);
            }
        }

        private void BtnCharDel_Click(object sender, RoutedEventArgs e) {
            var sel = ListCharacters.SelectedItem as DisplayCharacter;
            if (sel != null && MessageBox.Show($"「{sel.Name}」を削除しますか？", "確認", MessageBoxButton.YesNo) == MessageBoxResult.Yes) {
                Shared_DeleteCharacter(sel.Original);
                TxtCharName.Text = "";
            }
        }

        private void BtnCharMoveUp_Click(object sender, RoutedEventArgs e) {
            var sel = ListCharacters.SelectedItem as DisplayCharacter;
            if (sel != null) {
                Shared_MoveCharacter(sel.Original, -1);
                ListCharacters.SelectedItem = _displayCharacters.FirstOrDefault(d => d.Original == sel.Original);
                ListCharacters.ScrollIntoView(ListCharacters.SelectedItem);
            }
        }

        private void BtnCharMoveDown_Click(object sender, RoutedEventArgs e) {
            var sel = ListCharacters.SelectedItem as DisplayCharacter;
            if (sel != null) {
                Shared_MoveCharacter(sel.Original, 1);
                ListCharacters.SelectedItem = _displayCharacters.FirstOrDefault(d => d.Original == sel.Original);
                ListCharacters.ScrollIntoView(ListCharacters.SelectedItem);
            }
        }

        private void BtnRefreshCounts_Click(object sender, RoutedEventArgs e) => UpdateCharList();

        private void BtnSelectColor_Click(object sender, RoutedEventArgs e)
        {
            // The WinForms color dialog shares the document's custom colors, and any changes to
            // them are stored back into the metadata, which is why choosing a color marks the file
            // dirty.
            using (System.Windows.Forms.ColorDialog dlg = new System.Windows.Forms.ColorDialog())
            {
                dlg.FullOpen = true; 
                if (_data.Meta.CustomColors != null) {
                    dlg.CustomColors = _data.Meta.CustomColors;
                }

                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    System.Drawing.Color c = dlg.Color;
                    // Colors are written as #RRGGBB, with alpha dropped.
                    ComboCharColor.Text = $"#{c.R:X2}{c.G:X2}{c.B:X2}";
                    _data.Meta.CustomColors = dlg.CustomColors;
                    MarkDirty();
                }
            }
        }

        private void BtnSelectActorColor_Click(object sender, RoutedEventArgs e)
        {
            using (System.Windows.Forms.ColorDialog dlg = new System.Windows.Forms.ColorDialog())
            {
                dlg.FullOpen = true; 
                if (_data.Meta.CustomColors != null) {
                    dlg.CustomColors = _data.Meta.CustomColors;
                }

                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    System.Drawing.Color c = dlg.Color;
                    TxtColorActor.Text = $"#{c.R:X2}{c.G:X2}{c.B:X2}";
                    _data.Meta.CustomColors = dlg.CustomColors;
                    MarkDirty();
                }
            }
        }

        /// <summary>
        /// The name check runs before the history snapshot, so a rejected duplicate leaves no undo
        /// entry and returns null. A blank name becomes the default role name and an empty color
        /// becomes black. Each character gets a new GUID string as its Id.
        /// </summary>
        public Character Shared_AddCharacter(string name, string color, string actorName) {
            if (string.IsNullOrWhiteSpace(name)) name = "新規役";
            if (_data.Characters.Any(c => c.Name == name)) { MessageBox.Show($"役名「{name}」は既に存在します。"); return null; }
            SaveStateToHistory();
            if (string.IsNullOrEmpty(color)) color = "#000000";
            var c = new Character { Id = Guid.NewGuid().ToString(), Name = name, Color = color, ActorName = actorName };
            _data.Characters.Add(c);
            UpdateCharList(); SendDataToJs(); MarkDirty();
            return c;
        }

        public void Shared_UpdateCharacter(Character target, string name, string color, string actorName) {
            if (target == null) return;
            // The uniqueness check is skipped when the name is unchanged, so a character never
            // collides with itself when only its color or actor changes.
            if (target.Name != name && _data.Characters.Any(c => c.Name == name)) { MessageBox.Show($"役名「{name}」は既に存在します。"); return; }
            SaveStateToHistory();
            target.Name = name; target.Color = color; target.ActorName = actorName;
            UpdateCharList(); SendDataToJs(); MarkDirty();
        }

        /// <summary>
        /// Only the character entry is removed. UpdateCharList then has no row to credit its blocks
        /// to.
        /// </summary>
        public void Shared_DeleteCharacter(Character target) {
            if (target == null) return;
            SaveStateToHistory();
            _data.Characters.Remove(target);
            UpdateCharList(); SendDataToJs(); MarkDirty();
        }

        public void Shared_MoveCharacter(Character target, int direction) {
            if (target == null) return;
            // Moves by removing the character and reinserting it. An index outside the list skips
            // the snapshot, the move and the re-render.
            int index = _data.Characters.IndexOf(target);
            int newIndex = index + direction;
            if (index >= 0 && newIndex >= 0 && newIndex < _data.Characters.Count) {
                SaveStateToHistory();
                var temp = _data.Characters[index];
                _data.Characters.RemoveAt(index);
                _data.Characters.Insert(newIndex, temp);
                UpdateCharList();
                MarkDirty();
                SendDataToJs();
            }
        }

        /// <summary>
        /// Fills the edit fields from the selected row so that Update edits that character.
        /// </summary>
        private void ListCharacters_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            var sel = ListCharacters.SelectedItem as DisplayCharacter;
            if (sel != null) {
                TxtCharName.Text = sel.Name; 
                ComboCharColor.Text = sel.Color;
                TxtActorName.Text = sel.ActorName;
            }
        }

        private void ListCharacters_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
            var sel = ListCharacters.SelectedItem as DisplayCharacter;
            // Double-clicking a character inserts a dialogue line for that character below the
            // current block.
            if (sel != null) InsertBlock(new Block { Type = "dialogue", CharacterId = sel.Original.Id, Align = "top" });
        }

        /// <summary>
        /// Three overloads exist because the XAML wires ConfigChanged to checkbox, selection and
        /// text events, each with its own event-args type. All of them render and then mark the
        /// document dirty.
        /// </summary>
        private async void ConfigChanged(object sender, RoutedEventArgs e) {
            // Control changes caused by restoring history or by copying a focused block's settings
            // must not cause extra renders or dirty marks.
            if (_isRestoringHistory || _isUpdatingFocus) {
                return;
            }
            if (_isInitialized) {
                await SendDataToJs();
            }
            MarkDirty();
        }

        private async void ConfigChanged(object sender, SelectionChangedEventArgs e) {
            if (_isRestoringHistory || _isUpdatingFocus) {
                return;
            }
            if (_isInitialized) {
                await SendDataToJs();
            }
            MarkDirty();
        }

        private async void ConfigChanged(object sender, TextChangedEventArgs e) {
            if (_isRestoringHistory || _isUpdatingFocus) {
                return;
            }
            if (_isInitialized) {
                await SendDataToJs();
            }
            MarkDirty();
        }

        private void NumberBox_GotFocus(object sender, RoutedEventArgs e) {
            if (sender is TextBox tb) _lastValidNumberText = tb.Text;
        }

        /// <summary>
        /// Normalizes a number box when it loses focus. Example: "１２" becomes "12", and "abc" goes
        /// back to the text it had on focus. The box is always checked as a double, even when the
        /// setting is an integer.
        /// </summary>
        private void NumberBox_LostFocus(object sender, RoutedEventArgs e) {
            if (sender is TextBox tb) {
                double val = ParseDoubleSafe(tb.Text, double.NaN);
                if (!double.IsNaN(val)) {
                    tb.Text = val.ToString();
                } else {
                    tb.Text = _lastValidNumberText;
                }
                // Calls the RoutedEventArgs overload, so a changed setting renders at once.
                ConfigChanged(sender, e);
            }
        }

        private void SliderZoom_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
            if (_isWebViewReady && MainWebView != null) {
                MainWebView.ZoomFactor = e.NewValue;
                if (TextZoomPercent != null) {
                    // The percentage is truncated, not rounded: 1.256 shows as "125%".
                    TextZoomPercent.Text = $"{(int)(e.NewValue * 100)}%";
                }
            }
        }
        
        private void TxtScriptTitle_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The guard stops the programmatic title updates made during construction from marking
            // the script dirty.
            if (_isInitialized && _data != null && _data.Meta != null) {
                _data.Meta.Title = TxtScriptTitle.Text;
                MarkDirty();
            }
        }

        // --- その他 ---
        private void AutoSaveTimer_Tick(object sender, EventArgs e) {
            // Autosave needs the option on, unsaved changes and an existing path. A never-saved
            // document is not autosaved.
            if (_data.Meta.Layout.AutoSaveEnabled && _isDirty && !string.IsNullOrEmpty(_currentFilePath)) {
                if (FileService.Save(_currentFilePath, _data)) {
                    if (TextLastSaved != null) {
                        TextLastSaved.Text = $"自動保存: {DateTime.Now:HH:mm}";
                    }
                    _isDirty = false;
                    UpdateTitle();
                    PerformBackup(_currentFilePath);
                }
            }
        }

        /// <summary>
        /// Yes saves before closing and keeps the window open when the save did not happen, Cancel
        /// keeps it open, and No closes without saving.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
            if (_isDirty) {
                var result = MessageBox.Show("保存されていない変更があります。保存しますか？", "確認", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
                if (result == MessageBoxResult.Yes) { BtnSave_Click(null, null); e.Cancel = _isDirty; }
                else if (result == MessageBoxResult.Cancel) e.Cancel = true;
            }
        }

        /// <summary>
        /// Any file drag is shown as a copy. The extension is checked only on drop.
        /// </summary>
        private void Window_DragOver(object sender, DragEventArgs e) {
            if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effects = DragDropEffects.Copy;
            else e.Effects = DragDropEffects.None;
            e.Handled = true;
        }

        private void Window_Drop(object sender, DragEventArgs e) {
            if (e.Data.GetDataPresent(DataFormats.FileDrop)) {
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                if (files != null && files.Length > 0) {
                    // Only the first dropped file is used, and its extension is compared
                    // case-insensitively.
                    if (System.IO.Path.GetExtension(files[0]).ToLower() == ".ydh") {
                        if (_isDirty) {
                            if (MessageBox.Show("保存されていない変更があります。保存しますか？", "確認", MessageBoxButton.YesNo) == MessageBoxResult.Yes) { BtnSave_Click(null, null); if (_isDirty) return; }
                        }
                        LoadFile(files[0]);
                    }
                }
            }
        }

        /// <summary>
        /// A Preview handler sees these keys before the focused side-panel TextBox does. Ctrl+3, 4
        /// and 5 insert a stage direction, a scene heading or a large scene heading.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e) {
            bool isCtrl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
            bool isShift = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
            if (isCtrl) {
                if (e.Key == Key.S) {
                    if (isShift) BtnSaveAs_Click(null, null); else BtnSave_Click(null, null);
                    e.Handled = true;
                } else if (e.Key == Key.Z && BtnUndo.IsEnabled) {
                    BtnUndo_Click(null, null); e.Handled = true;
                } else if (e.Key == Key.Y && BtnRedo.IsEnabled) {
                    BtnRedo_Click(null, null); e.Handled = true;
                } else if (e.Key == Key.P) { 
                    BtnPrint_Click(null, null); e.Handled = true; 
                }
                else if (e.Key == Key.D3) { BtnAddTogaki_Click(null, null); e.Handled = true; }
                else if (e.Key == Key.D4) { BtnAddSceneNormal_Click(null, null); e.Handled = true; }
                else if (e.Key == Key.D5) { BtnAddSceneDouble_Click(null, null); e.Handled = true; }
            }
        }

        /// <summary>
        /// Applies the note panel to the primary selected block. A missing color falls back to red,
        /// and the size changes only when the text parses as a plain integer.
        /// </summary>
        private void BtnUpdateNote_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_selectedBlockId)) return;
            var block = _data.Blocks.FirstOrDefault(b => b.Id == _selectedBlockId);
            if (block != null) {
                SaveStateToHistory();
                block.Note = TxtBlockNote.Text;
                var sel = ComboNoteColor.SelectedItem as System.Windows.Controls.ComboBoxItem;
                if (sel != null && sel.Tag != null) {
                    block.NoteColor = sel.Tag.ToString();
                } else {
                    block.NoteColor = "#FF0000";
                }
                int noteSize;
                if (int.TryParse(TxtNoteSize.Text, out noteSize)) {
                    block.NoteSize = noteSize;
                }
                
                SendDataToJs();
                MarkDirty();
            }
        }

        private void ComboNoteColor_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skipped during history restore and focus sync, because those set the combo from
            // block data and writing that value back would be redundant.
            if (_isRestoringHistory || _isUpdatingFocus || string.IsNullOrEmpty(_selectedBlockId)) return;
            var block = _data.Blocks.FirstOrDefault(b => b.Id == _selectedBlockId);
            if (block != null) {
                var sel = ComboNoteColor.SelectedItem as System.Windows.Controls.ComboBoxItem;
                if (sel != null) {
                    block.NoteColor = sel.Tag.ToString();
                    SendDataToJs();
                    MarkDirty();
                }
            }
        }

        /// <summary>
        /// Same guards as the color handler. Only a whole-number size is stored.
        /// </summary>
        private void TxtNoteSize_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isRestoringHistory || _isUpdatingFocus || string.IsNullOrEmpty(_selectedBlockId)) return;
            var block = _data.Blocks.FirstOrDefault(b => b.Id == _selectedBlockId);
            int noteSize;
            if (block != null && int.TryParse(TxtNoteSize.Text, out noteSize)) {
                block.NoteSize = noteSize;
                SendDataToJs();
                MarkDirty();
            }
        }

        // --- WebView2からのメッセージ受信 ---
        private void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Any malformed message, or one missing a required property, throws into the empty
            // catch and is ignored.
            try {
            using var doc = JsonDocument.Parse(e.TryGetWebMessageAsString());
            string type = doc.RootElement.GetProperty("type").GetString();

            // Cover text edits carry no block Id, so they are handled before the Id is read.
            if (type == "updateCover") {
                _data.CoverText = doc.RootElement.GetProperty("text").GetString();
                MarkDirty();
                return;
            }

            // Messages without an id property give null, which matches no block.
            string idStr = doc.RootElement.TryGetProperty("id", out var idProp) ? idProp.GetString() : null;

            if (type == "focus")
            {
                // Ignored right after MoveBlock or InsertBlock, so their chosen selection survives
                // the re-render.
                if (_suppressFocusUpdate) return;
                
                // Held up while the note controls are filled from the block, so their change
                // handlers do not write those values straight back.
                _isUpdatingFocus = true;
                if (doc.RootElement.TryGetProperty("part", out var partProp)) {
                    _selectedPart = partProp.GetString();
                }

                if (!string.IsNullOrEmpty(idStr)) {
                    // The page sends the selection as comma-separated Ids. The last one becomes
                    // the primary block shown in the note panel.
                    _selectedBlockIds = idStr.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    _selectedBlockId = _selectedBlockIds.LastOrDefault();

                    var block = _data.Blocks.FirstOrDefault(b => b.Id == _selectedBlockId);
                    if (block != null) {
                        TxtBlockNote.Text = block.Note;
                        // A size of zero or less means unset and is shown as 10.
                        TxtNoteSize.Text = block.NoteSize > 0 ? block.NoteSize.ToString() : "10";
                        bool matched = false;
                        if (!string.IsNullOrEmpty(block.NoteColor)) {
                            foreach(System.Windows.Controls.ComboBoxItem item in ComboNoteColor.Items) {
                                if (item.Tag != null && item.Tag.ToString() == block.NoteColor) {
                                    ComboNoteColor.SelectedItem = item;
                                    matched = true;
                                    break;
                                }
                            }
                        }
                        // A stored color that is not one of the combo's tags shows the first item.
                        if (!matched) {
                            ComboNoteColor.SelectedIndex = 0;
                        }
                    }
                } else {
                    _selectedBlockIds.Clear();
                    _selectedBlockId = null;
                    TxtBlockNote.Text = "";
                }
                UpdateStats();
                
                // The flag is cleared about 100 ms later at Background priority, after the
                // selection changes queued above have run.
                _ = Task.Run(async () => {
                    await Task.Delay(100);
                    await Dispatcher.BeginInvoke(new Action(() => { _isUpdatingFocus = false; }), DispatcherPriority.Background);
                });
            }
            else if (type == "saveHistory")
            {
                if (_suppressFocusUpdate) return;
                // The page asks for a snapshot before it edits, which gives typed changes undo
                // entries. It is ignored during the suppression window after a move or insert.
                SaveStateToHistory();
            }
            else if (type == "updateText")
            {
                // Typed text is written into the block without a snapshot or a re-render, because
                // the page already shows it.
                var block = _data.Blocks.FirstOrDefault(b => b.Id == idStr);
                if (block != null) {
                    block.Text = doc.RootElement.GetProperty("text").GetString();
                    MarkDirty();
                    UpdateStats(); 
                }
            }
            else if (type == "updateRole")
            {
                var block = _data.Blocks.FirstOrDefault(b => b.Id == idStr);
                if (block != null) {
                    block.CustomRole = doc.RootElement.GetProperty("text").GetString();
                    MarkDirty();
                }
            }
            else if (type == "toggleAlign")
            {
                var block = _data.Blocks.FirstOrDefault(b => b.Id == idStr);
                if (block != null) {
                    SaveStateToHistory();
                    // Any value other than "top" becomes "top", so an unset or "left" alignment
                    // flips to top.
                    block.Align = (block.Align == "top") ? "center" : "top";
                    SendDataToJs(); 
                    MarkDirty();
                }
            }
            else if (type == "insertBlockBelow")
            {
                // Inserted with no character, as an empty dialogue line below the selection.
                var newBlock = new Block { Type = "dialogue", CharacterId = "", Align = "top", Text = "" };
                InsertBlock(newBlock); 
            }
            else if (type == "requestRender")
            {
                // Requests within a second of a render started here are dropped. The rest restart
                // the 500 ms debounce.
                var elapsed = (DateTime.Now - _lastManualRenderTime).TotalMilliseconds;
                if (elapsed < 1000) return;

                _debounceTimer.Stop();
                _debounceTimer.Start();
            }
            } catch (Exception) {
            }
        }

        /// <summary>
        /// Pushes the current state before a change. It does nothing while a restore is running,
        /// and it skips a snapshot identical to the top of the stack, so repeated calls without a
        /// change add only one entry.
        /// </summary>
        private void SaveStateToHistory()
        {
            if (_isRestoringHistory) return;
            
            var json = FileService.SerializeForHistory(_data);
            
            if (_undoStack.Count > 0 && _undoStack.Peek() == json) return;

            _undoStack.Push(json);
            // A new edit makes the redo branch unreachable, so it is discarded.
            _redoStack.Clear();
            
            if (_undoStack.Count > 50) {
                var list = _undoStack.Reverse().Skip(1);
                _undoStack = new Stack<string>(list);
            }

            UpdateHistoryButtons();
        }

        /// <summary>
        /// Replaces _data with a deserialized snapshot and refreshes every view of it. The
        /// _isRestoringHistory flag is cleared in finally, so a failed restore cannot leave the
        /// handlers blocked.
        /// </summary>
        private void RestoreState(string jsonState)
        {
            _isRestoringHistory = true;
            try {
                _data = FileService.DeserializeFromHistory(jsonState);
                TxtScriptTitle.Text = _data.Meta.Title;
                
                // The selection is kept when its block exists in the restored state, and is
                // cleared otherwise.
                if (!string.IsNullOrEmpty(_selectedBlockId) && !_data.Blocks.Any(b => b.Id == _selectedBlockId)) {
                    _selectedBlockId = null;
                    _selectedBlockIds.Clear();
                    TxtBlockNote.Text = "";
                }
                
                UpdateCharList();
                ApplyDataToUI();
                
                SendDataToJs(_selectedBlockId); 
                UpdateStats();
                // The restored state differs from the saved file, so the document is marked dirty.
                MarkDirty();
            } catch (Exception ex) {
                MessageBox.Show("履歴の復元に失敗しました: " + ex.Message);
            } finally {
                _isRestoringHistory = false;
            }
        }

        /// <summary>
        /// The null checks cover calls made before InitializeComponent has created the buttons.
        /// </summary>
        private void UpdateHistoryButtons() {
            if (BtnUndo != null) BtnUndo.IsEnabled = _undoStack.Count > 0;
            if (BtnRedo != null) BtnRedo.IsEnabled = _redoStack.Count > 0;
        }

        private void MarkDirty() {
            _isDirty = true;
            UpdateTitle();
        }

        private void UpdateTitle() {
            // Example: "Y-Daihon - play.ydh *" for a saved file with changes, or "Y-Daihon - 新規 "
            // for an unsaved clean document.
            this.Title = $"Y-Daihon - {(_currentFilePath != null ? System.IO.Path.GetFileName(_currentFilePath) : "新規")} {(_isDirty ? "*" : "")}";
        }

        private void UpdateStats() {
            if (StatusText != null) {
                // The character count is the sum of every block's Text length, including headings
                // and stage directions.
                StatusText.Content = $"総ブロック: {_data.Blocks.Count} | 文字数: {_data.Blocks.Sum(b => b.Text.Length)}";
            }
            // メインウィンドウ下部の総文字数表示も更新
            if (TextCharCount != null) {
                TextCharCount.Text = $"総文字数: {_data.Blocks.Sum(b => b.Text.Length)}";
            }
        }

        /// <summary>
        /// Writes a copy to a "backup" folder beside the file, named name_yyyyMMdd-HHmmss.ydh.
        /// Example: play.ydh saved at 14:05:09 gives backup/play_YYYYMMDD-140509.ydh. Two saves in
        /// the same second write the same backup name.
        /// </summary>
        private void PerformBackup(string originalPath)
        {
            if (string.IsNullOrEmpty(originalPath)) return;
            try
            {
                string dir = System.IO.Path.GetDirectoryName(originalPath);
                string fileName = System.IO.Path.GetFileNameWithoutExtension(originalPath);
                string backupDir = System.IO.Path.Combine(dir, "backup");

                if (!System.IO.Directory.Exists(backupDir)) {
                    System.IO.Directory.CreateDirectory(backupDir);
                }

                string timestamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
                string backupPath = System.IO.Path.Combine(backupDir, $"{fileName}_{timestamp}.ydh");

                FileService.Save(backupPath, _data);

                CleanUpBackups(backupDir, fileName);
            }
            catch (Exception)
            {
                // バックアップは失敗しても本体の保存を邪魔させない
            }
        }

        /// <summary>
        /// Keeps at most 20 backups per base name, deleting the oldest by creation time. With 23
        /// files the three earliest go. A failed delete is skipped and the next one is still tried.
        /// </summary>
        private void CleanUpBackups(string backupDir, string baseFileName)
        {
            try
            {
                string[] files = System.IO.Directory.GetFiles(backupDir, $"{baseFileName}_*.ydh");
                if (files.Length <= 20) return;

                var sortedFiles = files.OrderBy(f => System.IO.File.GetCreationTime(f)).ToList();
                int toDeleteCount = sortedFiles.Count - 20;

                for (int i = 0; i < toDeleteCount; i++)
                {
                    try {
                        System.IO.File.Delete(sortedFiles[i]);
                    } catch {}
                }
            }
            catch {}
        }
        /// <summary>
        /// Null-safe accessors for the document's custom color palette. Saving a palette marks the
        /// document dirty.
        /// </summary>
        public int[] GetCustomColors() { return _data?.Meta?.CustomColors; }
        public void SaveCustomColors(int[] colors) { if (_data != null && _data.Meta != null) { _data.Meta.CustomColors = colors; MarkDirty(); } }
    }
}
