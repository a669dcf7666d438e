/*
 * Returns a whole editor page as one string, to be loaded into a WebView2 control. The host drives
 * the page by calling its render(data, focusId, focusPart). Each call rebuilds every sheet from
 * the data's blocks, characters and layout settings, then puts back the selection, focus, caret
 * and scroll position. Pagination happens in the live DOM: rows are appended and measured one by
 * one until a page overflows. Every edit, selection change and keyboard command goes back as a
 * JSON string through window.chrome.webview.postMessage, with a type field such as focus,
 * updateText, updateRole, saveHistory, requestRender or insertBlockBelow.
 */
using System;

namespace Y_Daihon
{
    /// <summary>
    /// Holds no state, but the page it returns keeps its own across renders. saveHistory is posted
    /// only on the first input after each focus. A blur posts requestRender only when the text
    /// differs from what the area held at focus, ignoring line breaks and outer whitespace. For 200
    /// ms after render moves focus, isRenderingFocus makes the focus handlers return early, so
    /// restoring focus sends no focus message back to the host. The caret offset saved before a
    /// render is restored only when the same block and part get focus again and the offset is above
    /// zero.
    /// </summary>
    public static class HtmlGenerator
    {
        /// <summary>
        /// Builds nothing at run time: the result is a constant, and the values in :root are only
        /// defaults until render overwrites them with setProperty. Each render empties
        /// #sheet-container and fills the right page of a sheet before its left. Body page numbers
        /// therefore run 1 on the right and 2 on the left of sheet 0, then 3 and 4 on sheet 1.
        /// fillPage keeps a page's first row even if it overflows, so an oversized block gets a
        /// page of its own instead of stalling the loop. The sheet loop also stops after 500
        /// sheets, and the cast loop after 50.
        /// </summary>
        public static string GetHtmlSource()
        {
            // Inside this verbatim literal a double quote must be written twice, so the page uses
            // single quotes for its own strings and selectors, and a doubled pair comes out as
            // one. A backslash sequence such as \n stays as written, so the script's regexes
            // receive it unchanged. The cast list converts at 3.7795 px per mm and 1.3333 px per
            // pt. For example, on B4 with a 30 mm gutter and 15 mm side margins, one side is 167
            // mm and the printable width 137 mm. That is about 518 px, less 20 px padding. At 14
            // pt and line height 1.5 a row is about 28 px wide, so 17 names fit per page.
            return @"
<!DOCTYPE html>
<html>
<head>
    <style>
        :root {
            /* 基本設定 */
            --font-family: 'Yu Mincho', serif;
            --font-size: 16pt;
            --line-height: 1.8;

            /* 配役表専用設定 */
            --cast-font: 'Yu Mincho', serif;
            --cast-size: 14pt;
            --cast-line-height: 1.5;

            /* その他レイアウト変数 */
            --role-percent: 20%;
            --gutter-width: 30mm;
            --page-num-bottom: 10mm;
            
            --actor-font: 'Yu Mincho', serif;
            --actor-size: 9pt;
            --actor-color: #555;
            
            /* フォント設定用 */
            --togaki-font: 'Yu Mincho', serif;
            --togaki-size: 12pt;
            --scene1-font: 'Yu Mincho', serif;
            --scene1-size: 18pt;
            --scene2-font: 'Yu Mincho', serif;
            --scene2-size: 20pt;
        }

        @page { size: landscape; margin: 0; }
        body.no-print-notes .note-area { display: none !important; }
        @media print {
            body { display: block !important; background-color: white !important; margin: 0 !important; padding: 0 !important; width: 100% !important; height: 100% !important; }
            .sheet { box-shadow: none !important; border: none !important; margin: 0 !important; page-break-after: always !important; overflow: hidden !important; }
            .sheet.A3 { width: 420mm !important; height: 296mm !important; }
            .sheet.B4 { width: 364mm !important; height: 256mm !important; }
            .sheet:last-child { page-break-after: auto !important; }
            .gutter { border: none !important; color: transparent !important; background-color: transparent !important; }
            .row.selected { background-color: transparent !important; }
            .row { border-left: none !important; }
            * { box-shadow: none !important; text-shadow: none !important; }
        }
        body { background-color: #555; display: flex; flex-direction: column; align-items: center; padding: 20px; margin: 0; font-family: var(--font-family); }
        .sheet { background-color: white; box-shadow: 0 0 15px rgba(0,0,0,0.5); display: flex; flex-direction: row; overflow: hidden; justify-content: center; align-items: stretch; margin-bottom: 20px; flex-shrink: 0; position: relative; }
        .sheet.B4 { width: 364mm; height: 257mm; }
        .sheet.A3 { width: 420mm; height: 297mm; }
        .page-area { flex: 1; height: 100%; box-sizing: border-box; writing-mode: vertical-rl; display: flex; align-content: flex-start; flex-wrap: wrap; gap: 0; position: relative; }
        .gutter { flex: none; background-color: #F8F8F8; border-left: 1px dashed #CCC; border-right: 1px dashed #CCC; display: flex; align-items: center; justify-content: center; writing-mode: vertical-rl; color: #CCC; height: 100%; }
        .page-number { position: absolute; font-size: 10pt; color: #555; width: 100px; text-align: center; pointer-events: none; writing-mode: horizontal-tb; bottom: var(--page-num-bottom); left: 50%; transform: translateX(-50%); }
        .row { 
            font-size: var(--font-size); 
            line-height: var(--line-height); 
            margin: 0; 
            border-left: 1px solid #EEE;
            height: 100%; 
            display: flex; 
            flex-direction: row; 
            padding: 0; 
            flex-shrink: 0; 
        }

        .row.selected { 
            background-color: rgba(255, 255, 0, 0.1); 
            border-left: 1px solid #CCC; /* 線の種類や太さを変えず、色だけ変化させる */
        }

        .row:hover { 
            border-left: 1px solid #DDD; /* ここも色だけ変える */
        }
        .role-area { height: var(--role-percent); width: 100%; border-bottom: 1px solid #000; display: flex; flex-direction: column; justify-content: flex-start; align-items: flex-start; font-weight: bold; box-sizing: border-box; white-space: pre; flex-shrink: 0; outline: none; padding-right: 10px; padding-left: 5px; position: relative; }
        .actor-name-overlay { position: absolute; top: 0; left: 0; width: 100%; height: 100%; pointer-events: none; display: flex; flex-direction: column; justify-content: flex-start; align-items: flex-end; writing-mode: vertical-rl; font-family: var(--actor-font); font-size: var(--actor-size); color: var(--actor-color); padding-right: 2px; padding-left: 0; }
        .actor-name-overlay::after { content: attr(data-actor); }
        .dialogue-area { flex: 1; width: 100%; padding-right: 10px; padding-left: 10px; padding-top: 5px; box-sizing: border-box; white-space: pre-wrap; word-break: break-all; display: block; flex-direction: column; justify-content: flex-start; }
        .align-top { align-items: flex-start; text-align: left; }
        .align-center { align-items: center; text-align: center; }
        .row.togaki .role-area { font-size: var(--togaki-size) !important; font-family: var(--togaki-font) !important; border-bottom: none; background-color: transparent !important; color: transparent; pointer-events: none; }
        .row.togaki .dialogue-area { font-size: var(--togaki-size) !important; font-family: var(--togaki-font) !important; color: #555; padding-top: 2em; }
        .row.scene_normal .role-area { font-size: var(--scene1-size) !important; font-family: var(--scene1-font) !important; border-bottom: 1px solid #000; }
        .row.scene_normal .dialogue-area { font-size: var(--scene1-size) !important; font-family: var(--scene1-font) !important; border: 2px solid #000; font-weight: bold; margin: 0 2px; cursor: pointer; }
        .row.scene_double .role-area { font-size: var(--scene2-size) !important; font-family: var(--scene2-font) !important; border-bottom: 1px solid #000; }
        .row.scene_double .dialogue-area { font-size: var(--scene2-size) !important; font-family: var(--scene2-font) !important; border: 6px double #000; font-weight: bold; margin: 0 2px; cursor: pointer; }
        [contenteditable]:focus { outline: none; }
        .note-area { position: absolute; bottom: 5px; right: 5px; width: auto; height: auto; pointer-events: none; z-index: 10; display: flex; flex-direction: row-reverse; align-items: flex-end; }
        .note-text { writing-mode: vertical-rl; background-color: rgba(255, 255, 255, 0.9); border: 1px solid; padding: 4px; border-radius: 4px; max-height: 150px; white-space: pre-wrap; box-shadow: 1px 1px 3px rgba(0,0,0,0.2); margin-right: 2px; }
        .cover-content { width: 100%; height: 100%; display: flex; flex-direction: column; justify-content: center; align-items: center; writing-mode: vertical-rl; font-size: 2em; font-weight: bold; border: none; padding: 20px; box-sizing: border-box; white-space: pre-wrap; text-align: center; outline: none; }
        .cover-content:hover { background-color: #FAFAFA; }

        /* 配役表CSS変数適用 */
        .cast-content {
            width: 100%; height: 100%;
            padding: 20px;
            box-sizing: border-box;
            border: none;
            overflow: hidden;
            outline: none;
            font-family: var(--cast-font);
            font-size: var(--cast-size);
            line-height: var(--cast-line-height);
        }
        .cast-content:hover { background-color: #FAFAFA; }

    </style>
</head>
<body>
    <div id='sheet-container'></div>

<script>

        // デバッグログの一括管理スイッチ (不要な時は false にします)
        const DEBUG_MODE = true; 

        function logDebug(...args) {
            if (DEBUG_MODE) {
                console.log(...args);
            }
        }


        let currentSelectedId = null;
        let isRenderingFocus = false;
        let hasSavedHistoryForCurrentFocus = false;
        let isComposing = false; // 日本語IMEの変換中フラグ

        // 日本語変換中・確定のイベント処理
        document.addEventListener('compositionstart', () => { 
            isComposing = true; 
        });
        document.addEventListener('compositionend', () => { 
            isComposing = false; 
        });

        function updateBlockNote(id, text) { 
            const row = document.querySelector(`.row[data-id='${id}']`);
            if(!row) return;
            const noteArea = row.querySelector('.note-text');
            if(noteArea) noteArea.innerText = text; 
        }


        // キャレット（カーソル）の文字オフセット位置を取得するヘルパー
        function getCaretOffset(element) {
            let caretOffset = 0;
            const sel = window.getSelection();
            if (sel.rangeCount > 0) {
                try {
                    const range = sel.getRangeAt(0);
                    const preCaretRange = range.cloneRange();
                    preCaretRange.selectNodeContents(element);
                    preCaretRange.setEnd(range.endContainer, range.endOffset);
                    caretOffset = preCaretRange.toString().length;
                } catch (e) {
                    caretOffset = 0;
                }
            }
            return caretOffset;
        }



        // キャレット（カーソル）の文字オフセット位置を復元するヘルパー
        function setCaretOffset(element, offset) {
            const range = document.createRange();
            const sel = window.getSelection();
            let charCount = 0;
            const nodeStack = [element];
            let node;
            let found = false;

            while (nodeStack.length > 0) {
                node = nodeStack.pop();
                if (node.nodeType === Node.TEXT_NODE) {
                    const nextCharCount = charCount + node.length;
                    if (offset >= charCount && offset <= nextCharCount) {
                        range.setStart(node, offset - charCount);
                        range.collapse(true);
                        found = true;
                        break;
                    }
                    charCount = nextCharCount;
                } else {
                    let i = node.childNodes.length;
                    while (i--) {
                        nodeStack.push(node.childNodes[i]);
                    }
                }
            }

            if (found) {
                sel.removeAllRanges();
                sel.addRange(range);
            } else {
                // オフセットが特定できない場合は末尾に配置
                try {
                    range.selectNodeContents(element);
                    range.collapse(false);
                    sel.removeAllRanges();
                    sel.addRange(range);
                } catch (e) {}
            }
        }



        function render(data, focusId, focusPart) {
            logDebug('[JS Debug] render() execution starting. focusId:', focusId, 'focusPart:', focusPart);
            
            // --- 再レンダリング前のフォーカス位置とカーソル（文字数）の退避 ---
            let savedFocusBlockId = null;
            let savedFocusPart = null;
            let savedCaretOffset = 0;

            const activeEl = document.activeElement;
            if (activeEl && (activeEl.classList.contains('dialogue-area') || activeEl.classList.contains('role-area'))) {
                const parentRow = activeEl.closest('.row');
                if (parentRow) {
                    savedFocusBlockId = parentRow.dataset.id;
                    savedFocusPart = activeEl.classList.contains('dialogue-area') ? 'dialogue' : 'role';
                    savedCaretOffset = getCaretOffset(activeEl);
                    logDebug('[JS Debug] Saved caret offset before render:', savedFocusBlockId, savedFocusPart, savedCaretOffset);
                }
            }

            const memScroll = window.scrollY; // 現在のスクロール位置を記憶
            const container = document.getElementById('sheet-container');
            container.innerHTML = '';
            
            const r = document.documentElement.style;
            const l = data.meta.layout;
            
            r.setProperty('--role-percent', l.roleAreaPercent + '%');
            r.setProperty('--line-height', l.lineHeight);
            r.setProperty('--font-size', l.fontSizePt + 'pt');
            r.setProperty('--font-family', l.fontFamily);
            
            // 配役表CSS変数設定
            r.setProperty('--cast-font', l.castFont || l.fontFamily);
            r.setProperty('--cast-size', (l.castSize || 14) + 'pt');
            r.setProperty('--cast-line-height', (l.castLineHeight || 1.5));

            r.setProperty('--page-num-bottom', l.pageNumBottomMm + 'mm');
            r.setProperty('--togaki-font', l.togakiFont || l.fontFamily);
            r.setProperty('--togaki-size', (l.togakiSize || l.fontSizePt) + 'pt');
            r.setProperty('--scene1-font', l.scene1Font || l.fontFamily);
            r.setProperty('--scene1-size', (l.scene1Size || l.fontSizePt) + 'pt');
            r.setProperty('--scene2-font', l.scene2Font || l.fontFamily);
            r.setProperty('--scene2-size', (l.scene2Size || l.fontSizePt) + 'pt');
            r.setProperty('--actor-font', l.actorNameFont || l.fontFamily);
            r.setProperty('--actor-size', (l.actorNameSize || 9) + 'pt');
            r.setProperty('--actor-color', l.actorNameColor || '#555');

            if (data.meta.layout.printNotes) document.body.classList.remove('no-print-notes');
            else document.body.classList.add('no-print-notes');

            const totalBlocks = data.blocks.length;
            let blockIndex = 0;
            let sheetIndex = 0;

            // --- 表紙・配役表 ---
            if (data.showCoverPage) {
                let remainingChars = [...(data.characters || [])];
                
                let maxActorLen = 5;
                if (data.characters && data.characters.length > 0) {
                     const lengths = data.characters.map(c => (c.actorName || '').length);
                     const max = Math.max(...lengths);
                     if (max > maxActorLen) maxActorLen = max;
                }

                // 計算ロジック
                let paperWidthMm = 364; // B4
                if (data.meta.paperSize === 'A3') paperWidthMm = 420;
                else if (data.meta.paperSize === 'A4') paperWidthMm = 297;

                // 片ページの幅
                const oneSideMm = (paperWidthMm - l.gutterWidth) / 2;
                // 有効幅(mm)
                const printableMm = oneSideMm - l.marginLeft - l.marginRight;
                const printablePx = printableMm * 3.7795;
                // コンテナのpadding(20px)を引く
                const effectiveWidthPx = printablePx - 20;

                // 配役表専用のフォントサイズ・行間を使用
                const castSizePt = l.castSize || 14;
                const castLineHeight = l.castLineHeight || 1.5;

                // 1行幅(px) = フォントサイズ(px) × 行間
                const castFontSizePx = castSizePt * 1.3333;
                const castSingleRowWidthPx = castFontSizePx * castLineHeight;

                // マージン(片側) = (行幅 - 文字幅) / 2
                const rowSideMarginPx = (castSingleRowWidthPx - castFontSizePx) / 2;

                // 1ページに入る行数
                let maxLinesPerPage = Math.floor(effectiveWidthPx / castSingleRowWidthPx);
                if (maxLinesPerPage < 1) maxLinesPerPage = 1;

                let castPageIndex = 0;
                
                while (castPageIndex === 0 || remainingChars.length > 0) {
                    const sheet = document.createElement('div');
                    sheet.className = 'sheet ' + data.meta.paperSize;

                    const pageLeft = document.createElement('div'); pageLeft.className = 'page-area'; 
                    const gutter = document.createElement('div'); gutter.className = 'gutter'; gutter.innerText = '山折り'; gutter.style.width = l.gutterWidth + 'mm';
                    const pageRight = document.createElement('div'); pageRight.className = 'page-area'; 

                    const widthStyle = `width: calc(50% - (${l.gutterWidth}mm / 2));`;
                    const commonPadding = `padding-top: ${l.marginTop}mm; padding-bottom: ${l.marginBottom}mm;`;
                    pageRight.style.cssText = widthStyle + commonPadding + `padding-right: ${l.marginRight}mm; padding-left: 0;`;
                    pageLeft.style.cssText = widthStyle + commonPadding + `padding-left: ${l.marginLeft}mm; padding-right: 0;`;

                    const createCastPage = (targetPageDiv) => {
                        const castDiv = document.createElement('div');
                        castDiv.className = 'cast-content';
                        castDiv.contentEditable = true;
                        castDiv.addEventListener('focus', () => { window.chrome.webview.postMessage(JSON.stringify({ type: 'focus', id: null })); });
                        const castContainer = document.createElement('div');
                        castDiv.appendChild(castContainer);
                        targetPageDiv.appendChild(castDiv);
                        return castContainer;
                    };

                    if (castPageIndex === 0) {
                        const container1 = createCastPage(pageLeft);
                        fillCastContainer(container1, remainingChars, maxActorLen, maxLinesPerPage, rowSideMarginPx);

                        const coverDiv = document.createElement('div');
                        coverDiv.className = 'cover-content';
                        coverDiv.contentEditable = true;
                        coverDiv.innerText = data.coverText || '';
                        coverDiv.addEventListener('focus', () => { window.chrome.webview.postMessage(JSON.stringify({ type: 'focus', id: null })); });
                        coverDiv.addEventListener('input', (e) => { window.chrome.webview.postMessage(JSON.stringify({ type: 'updateCover', text: e.target.innerText })); });
                        pageRight.appendChild(coverDiv);
                    } else {
                        if (remainingChars.length > 0) {
                            const containerR = createCastPage(pageRight);
                            fillCastContainer(containerR, remainingChars, maxActorLen, maxLinesPerPage, rowSideMarginPx);
                        }
                        if (remainingChars.length > 0) {
                            const containerL = createCastPage(pageLeft);
                            fillCastContainer(containerL, remainingChars, maxActorLen, maxLinesPerPage, rowSideMarginPx);
                        }
                    }

                    sheet.appendChild(pageLeft); sheet.appendChild(gutter); sheet.appendChild(pageRight);
                    container.appendChild(sheet);
                    
                    castPageIndex++;
                    if (castPageIndex > 50) break;
                }
            }

            // --- 本文の生成 ---
            while (blockIndex < totalBlocks) {
                const sheet = document.createElement('div');
                sheet.className = 'sheet ' + data.meta.paperSize;
                const pageLeft = document.createElement('div'); pageLeft.className = 'page-area'; 
                const gutter = document.createElement('div'); gutter.className = 'gutter'; gutter.innerText = '山折り'; gutter.style.width = l.gutterWidth + 'mm';
                const pageRight = document.createElement('div'); pageRight.className = 'page-area'; 
                const widthStyle = `width: calc(50% - (${l.gutterWidth}mm / 2));`;
                const commonPadding = `padding-top: ${l.marginTop}mm; padding-bottom: ${l.marginBottom}mm;`;
                pageRight.style.cssText = widthStyle + commonPadding + `padding-right: ${l.marginRight}mm; padding-left: 0;`;
                pageLeft.style.cssText = widthStyle + commonPadding + `padding-left: ${l.marginLeft}mm; padding-right: 0;`;
                sheet.appendChild(pageLeft); sheet.appendChild(gutter); sheet.appendChild(pageRight);
                if (l.showPageNumbers) {
                    const numR = document.createElement('div'); numR.className = 'page-number'; numR.innerText = '- ' + ((sheetIndex * 2) + 1) + ' -'; pageRight.appendChild(numR);
                    const numL = document.createElement('div'); numL.className = 'page-number'; numL.innerText = '- ' + ((sheetIndex * 2) + 2) + ' -'; pageLeft.appendChild(numL);
                }
                
                container.appendChild(sheet);
                
                fillPage(pageRight, data, () => blockIndex, (idx) => blockIndex = idx);
                if (blockIndex < totalBlocks) fillPage(pageLeft, data, () => blockIndex, (idx) => blockIndex = idx);
                sheetIndex++;
                if(sheetIndex > 500) break;
            }

            // スクロール位置復元
            window.scrollTo(0, memScroll); 

            // --- フォーカス復元とカーソル位置（キャレットオフセット）の適用ロジック ---
            let targetBlockId = focusId || savedFocusBlockId;
            let targetPart = focusPart || savedFocusPart || 'dialogue';

            if (targetBlockId) {
                requestAnimationFrame(() => {
                    const ids = targetBlockId.split(',');
                    document.querySelectorAll('.row').forEach(r => r.classList.remove('selected'));
                    let lastTargetRow = null;
                    ids.forEach(id => {
                        const row = document.querySelector(`.row[data-id='${id}']`);
                        if (row) {
                            row.classList.add('selected');
                            lastTargetRow = row;
                        }
                    });

                    if (lastTargetRow) {
                        currentSelectedId = ids[ids.length - 1];
                        isRenderingFocus = true;
                        
                        let targetEl = lastTargetRow.querySelector('.dialogue-area'); 
                        if (targetPart === 'role') {
                            const roleEl = lastTargetRow.querySelector('.role-area');
                            if (roleEl) targetEl = roleEl;
                        }
                        
                        if (targetEl) {
                            targetEl.focus({ preventScroll: true });
                            
                            // 描画前と同じブロック・同じパーツにフォーカスする場合は、カーソル位置を復元
                            if (targetBlockId === savedFocusBlockId && targetPart === savedFocusPart && savedCaretOffset > 0) {
                                setCaretOffset(targetEl, savedCaretOffset);
                                logDebug('[JS Debug] Restored caret offset:', savedCaretOffset);
                            }
                            
                            targetEl.scrollIntoView({ block: 'nearest', inline: 'nearest' });
                        }
                        
                        setTimeout(() => { isRenderingFocus = false; }, 200);
                    }
                });
            }
        }






        // 配役表の1ページ分に役を並べる（点線は行の中央）
        function fillCastContainer(container, remainingChars, maxLen, maxLinesPerPage, marginPx) {
            const heightStyle = (maxLen + 2) + 'em';

            container.innerHTML = '';
            container.style.cssText = `
                width: 100%; 
                height: 100%; 
                writing-mode: vertical-rl;
                display: flex;
                flex-direction: column;
                flex-wrap: nowrap;
                align-content: flex-start;
                box-sizing: border-box;
                padding: 10px;
                overflow: hidden;
            `;

            let countInPage = 0;

            while (remainingChars.length > 0) {
                if (countInPage >= maxLinesPerPage) break;

                const c = remainingChars[0];

                const row = document.createElement('div');
                row.className = 'cast-row';
                
                // align-items を center にして、文字と点線の軸を真ん中に揃える
                row.style.cssText = `
                    display: flex;
                    flex-direction: row;     
                    align-items: center; 
                    margin-left: ${marginPx}px;       
                    margin-right: ${marginPx}px;
                    width: auto;
                    flex-shrink: 0;
                    white-space: nowrap;
                `;
                
                const roleSpan = document.createElement('span');
                roleSpan.className = 'cast-role'; 
                roleSpan.innerText = '・' + c.name;
                roleSpan.style.fontWeight = 'bold';

                const dotsSpan = document.createElement('span');
                dotsSpan.className = 'cast-dots';
                // width:0px にして、border-left が要素の完全な中心に来るようにする
                // margin を調整して、文字と点線の間に少し隙間(0.2em)を作る
                dotsSpan.style.cssText = `
                    flex-grow: 1;
                    width: 0px; 
                    border-bottom: none;
                    border-left: 3px dotted #888; 
                    margin: 0.2em 0; 
                    min-height: 20px;
                `;

                const actorSpan = document.createElement('span');
                actorSpan.className = 'cast-actor';
                actorSpan.style.cssText = `
                    display: inline-flex;
                    flex-direction: row;
                    justify-content: space-between;
                    align-items: center;
                    height: ${heightStyle}; 
                `;

                const p1 = document.createElement('span'); p1.innerText = '(';
                const nm = document.createElement('span'); nm.className = 'cast-actor-name';
                nm.innerText = (c.actorName && c.actorName.trim() !== '') ? c.actorName : '　　　';
                nm.style.margin = 'auto 0';
                const p2 = document.createElement('span'); p2.innerText = ')';
                
                actorSpan.appendChild(p1); actorSpan.appendChild(nm); actorSpan.appendChild(p2);
                row.appendChild(roleSpan); row.appendChild(dotsSpan); row.appendChild(actorSpan);
                
                container.appendChild(row);

                remainingChars.shift();
                countInPage++;
            }
        }        
        function fillPage(pageElement, data, getIndex, setIndex) {
            const style = window.getComputedStyle(pageElement);
            const pLeft = parseFloat(style.paddingLeft);
            const containerRect = pageElement.getBoundingClientRect();
            const limitLeft = containerRect.left + pLeft;
            let idx = getIndex();
            let countInPage = 0;
            while (idx < data.blocks.length) {
                const block = data.blocks[idx];
                const row = createBlockElement(block, data.characters, data.meta.layout);
                if (currentSelectedId === block.id) row.classList.add('selected');
                pageElement.appendChild(row);
                const rowRect = row.getBoundingClientRect();
                if (rowRect.left < limitLeft - 0.5) {
                    if (countInPage > 0) { pageElement.removeChild(row); break; } else { idx++; break; }
                }
                idx++; countInPage++;
            }
            setIndex(idx);
        }

        function escapeHtml(s) {
            return String(s).replace(/&/g, '&amp;').replace(/</g, '&lt;').replace(/>/g, '&gt;');
        }

function createBlockElement(block, characters, layout) {
            const rowDiv = document.createElement('div');
            rowDiv.className = 'row ' + block.type;
            rowDiv.dataset.id = block.id;
            rowDiv.style.position = 'relative';

            // 選択状態の通知
            const notifySelection = () => {
                const selectedRows = document.querySelectorAll('.row.selected');
                const ids = Array.from(selectedRows).map(r => r.dataset.id);
                const idStr = ids.length > 0 ? ids.join(',') : '';
                window.chrome.webview.postMessage(JSON.stringify({ type: 'focus', id: idStr }));
                if (rowDiv.classList.contains('selected')) currentSelectedId = block.id;
                else if (ids.length > 0) currentSelectedId = ids[ids.length - 1];
                else currentSelectedId = null;
            };

            // コピー＆ペースト制御 (プレーンテキストのみ許可)
            const handlePaste = (e) => {
                e.preventDefault();
                const text = (e.clipboardData || window.clipboardData).getData('text');
                
                const sel = window.getSelection();
                if (!sel.rangeCount) return;
                
                // 現在の選択範囲（ドラッグ選択されていた部分など）を削除
                sel.deleteFromDocument();
                
                // プレーンテキストのみのノードを作成し、現在のカーソル位置に挿入
                const textNode = document.createTextNode(text);
                sel.getRangeAt(0).insertNode(textNode);
                
                // カーソル（キャレット）位置をペーストしたテキストの末尾に移動
                sel.collapseToEnd();
                // 既定の貼り付けを止めたため input が起きないので、入力と同じ通知を送る
                e.currentTarget.dispatchEvent(new Event('input'));
            };

            // ドラッグ＆ドロップ制御 (HTML混入防止)
            const handleDrop = (e) => {
                e.preventDefault();
                e.stopPropagation();
            };

            // 選択トグル (Ctrlクリックなど)
            const toggleSelection = (e) => {
                if (e.ctrlKey || e.metaKey) {
                    rowDiv.classList.toggle('selected');
                    e.preventDefault(); e.stopPropagation();
                } else {
                    if (!rowDiv.classList.contains('selected')) {
                        document.querySelectorAll('.row').forEach(r => r.classList.remove('selected'));
                        rowDiv.classList.add('selected');
                    }
                }
                notifySelection();
            };

            // --- 役名エリア作成 ---
            const roleDiv = document.createElement('div');
            roleDiv.className = 'role-area';
            roleDiv.contentEditable = true;
            
            roleDiv.addEventListener('mousedown', (e) => {
                window.chrome.webview.postMessage(JSON.stringify({ type: 'focus', id: block.id, part: 'role' }));
                if (e.ctrlKey || e.metaKey || !rowDiv.classList.contains('selected')) {
                    if (e.ctrlKey || e.metaKey) toggleSelection(e);
                    else {
                        document.querySelectorAll('.row').forEach(r => r.classList.remove('selected'));
                        rowDiv.classList.add('selected');
                        notifySelection();
                    }
                }

                // カーソル位置は e.preventDefault() や caretRangeFromPoint で計算し直さず、
                // ブラウザ標準の挙動に委ねる。
            });





            // --- 役名エリアのイベント ---
            roleDiv.addEventListener('focus', (e) => {
                hasSavedHistoryForCurrentFocus = false; 
                roleDiv.dataset.original = roleDiv.innerText;
                if (isRenderingFocus) return;
                logDebug('[JS Debug] roleDiv focused. ID:', block.id);
                
                window.chrome.webview.postMessage(JSON.stringify({ type: 'focus', id: block.id, part: 'role' }));
                
                if (!rowDiv.classList.contains('selected')) {
                    document.querySelectorAll('.row').forEach(r => r.classList.remove('selected'));
                    rowDiv.classList.add('selected');
                    // notifySelection(); // 二重送信防止のため通常フォーカス時は呼ばない
                    currentSelectedId = block.id;
                }
                
            });

            // フォーカスが外れた（編集が終わった）瞬間に、全体の改ページを計算する
            roleDiv.addEventListener('blur', () => {
                if (roleDiv.dataset.original === undefined) return;
                
                const current = roleDiv.innerText.replace(/\r\n|\n|\r/g, '').trim();
                const original = roleDiv.dataset.original.replace(/\r\n|\n|\r/g, '').trim();
                
                if (current !== original) {
                    logDebug('[JS Debug] roleDiv content changed. Requesting render.');
                    window.chrome.webview.postMessage(JSON.stringify({ type: 'requestRender' }));
                } else {
                    logDebug('[JS Debug] roleDiv blurred. No changes detected.');
                }
            });



            // --- 台詞エリア作成 ---
            const textDiv = document.createElement('div');
            textDiv.className = 'dialogue-area align-' + (block.align || 'top');
            textDiv.contentEditable = true;
            
            textDiv.addEventListener('mousedown', (e) => {
                window.chrome.webview.postMessage(JSON.stringify({ type: 'focus', id: block.id, part: 'dialogue' }));
                if (e.ctrlKey || e.metaKey) { toggleSelection(e); return; }
                if (block.type === 'togaki') {
                     if (!rowDiv.classList.contains('selected')) {
                         document.querySelectorAll('.row').forEach(r => r.classList.remove('selected'));
                         rowDiv.classList.add('selected');
                         notifySelection();
                     }
                }

                // カーソル位置は e.preventDefault() や caretRangeFromPoint で計算し直さず、
                // ブラウザ標準の挙動に委ねる。
            });

            // --- 台詞エリアのイベント ---
            textDiv.addEventListener('focus', (e) => {
                hasSavedHistoryForCurrentFocus = false; 
                textDiv.dataset.original = textDiv.innerText;
                if (isRenderingFocus) return;
                logDebug('[JS Debug] textDiv focused. ID:', block.id);
                
                window.chrome.webview.postMessage(JSON.stringify({ type: 'focus', id: block.id, part: 'dialogue' }));
                
                if (!rowDiv.classList.contains('selected') || document.querySelectorAll('.row.selected').length > 1) {
                    if (!e.ctrlKey && !e.metaKey) {
                        document.querySelectorAll('.row').forEach(r => r.classList.remove('selected'));
                        rowDiv.classList.add('selected');
                        // notifySelection(); // 二重送信防止のため通常フォーカス時は呼ばない
                        currentSelectedId = block.id;
                    }
                }
            });


            // 前後の空白や改行コードの違いを無視して比較する
            textDiv.addEventListener('blur', () => {
                if (textDiv.dataset.original === undefined) return;
                
                const current = textDiv.innerText.replace(/\r\n|\n|\r/g, '').trim();
                const original = textDiv.dataset.original.replace(/\r\n|\n|\r/g, '').trim();
                
                if (current !== original) {
                    logDebug('[JS Debug] textDiv content changed. Requesting render.');
                    window.chrome.webview.postMessage(JSON.stringify({ type: 'requestRender' }));
                } else {
                    logDebug('[JS Debug] textDiv blurred. No changes detected.');
                }
            });



            // --- 役名・色・役者名の決定ロジック ---
            let displayName = ''; 
            let displayColor = ''; 
            let actorName = ''; 
            
            let charObj = characters.find(c => c.id === block.characterId);

            if (block.customRole) {
                displayName = block.customRole;
                
                // 優先順位1: そのまま完全一致を探す
                let matchChar = characters.find(c => c.name === block.customRole);

                // 優先順位2: 改行を除去して一致を探す (例: ""A\nB"" -> ""AB"")
                if (!matchChar) {
                    const flattenedName = block.customRole.replace(/\r\n|\n|\r/g, '');
                    matchChar = characters.find(c => c.name === flattenedName);
                }

                // 優先順位3: それでもなければ、行ごとの部分一致を探す
                if (!matchChar) {
                    const lines = block.customRole.split(/\r\n|\n|\r/);
                    for (const line of lines) {
                        const cleanName = line.trim();
                        if (cleanName) {
                            const found = characters.find(c => c.name === cleanName);
                            if (found) {
                                matchChar = found;
                                break;
                            }
                        }
                    }
                }

                if (matchChar) {
                    displayColor = matchChar.color;
                    actorName = matchChar.actorName;
                } else if (charObj) {
                    displayColor = charObj.color;
                    actorName = charObj.actorName;
                }
            } else {
                if (charObj) { 
                    displayName = charObj.name; 
                    displayColor = charObj.color; 
                    actorName = charObj.actorName; 
                }
            }

            // innerText ではなく innerHTML を使い、改行コードを <br> に変換して代入（ダブル改行防止）

            // --- 適用 ---
            roleDiv.innerHTML = escapeHtml(displayName).replace(/\n/g, '<br>'); 
            
            if (layout.showActorName && actorName && block.type === 'dialogue') {
                const actorSpan = document.createElement('div');
                actorSpan.className = 'actor-name-overlay';
                // 役名として送られないよう、役者名は編集中の文字に含めず ::after で表示する
                actorSpan.dataset.actor = actorName;
                roleDiv.appendChild(actorSpan);
            }
            
            if (displayColor) roleDiv.style.backgroundColor = displayColor;
            
            textDiv.innerHTML = escapeHtml(block.text).replace(/\n/g, '<br>');

            // --- イベントリスナー登録 ---
            roleDiv.addEventListener('paste', handlePaste); 
            textDiv.addEventListener('paste', handlePaste);
            roleDiv.addEventListener('drop', handleDrop);
            textDiv.addEventListener('drop', handleDrop);





            // 役名エリアでの Enter/Tab 制御（改行させずに台詞エリアへジャンプ）
            roleDiv.addEventListener('keydown', (e) => {
                if (e.key === 'Enter' || e.key === 'Tab') {
                    e.preventDefault();
                    textDiv.focus();
                }
            });

            roleDiv.addEventListener('input', (e) => { 
                if (!hasSavedHistoryForCurrentFocus) {
                    window.chrome.webview.postMessage(JSON.stringify({ type: 'saveHistory' }));
                    hasSavedHistoryForCurrentFocus = true;
                }
                let text = e.target.innerText;
                if (text.endsWith('\n')) {
                    text = text.replace(/\n$/, '');
                }
                window.chrome.webview.postMessage(JSON.stringify({ type: 'updateRole', id: block.id, text: text })); 
            });




            // 台詞エリアでの Enter キー制御（ダブル改行を防止）
            textDiv.addEventListener('keydown', (e) => {
                if (e.key === 'Enter') {
                    if (e.ctrlKey || e.metaKey) {
                        e.preventDefault();
                        window.chrome.webview.postMessage(JSON.stringify({ type: 'insertBlockBelow', id: block.id }));
                    } else {
                        e.preventDefault();
                        document.execCommand('insertLineBreak');
                    }
                }
            });

            textDiv.addEventListener('input', (e) => { 
                if (!hasSavedHistoryForCurrentFocus) {
                    window.chrome.webview.postMessage(JSON.stringify({ type: 'saveHistory' }));
                    hasSavedHistoryForCurrentFocus = true;
                }
                let text = e.target.innerText;
                if (text.endsWith('\n')) {
                    text = text.replace(/\n$/, '');
                }
                window.chrome.webview.postMessage(JSON.stringify({ type: 'updateText', id: block.id, text: text })); 
            });

            textDiv.addEventListener('dblclick', () => { window.chrome.webview.postMessage(JSON.stringify({ type: 'toggleAlign', id: block.id })); });
            
            // --- メモ表示 ---
            if (block.note) {
                const noteDiv = document.createElement('div'); noteDiv.className = 'note-area';
                const noteText = document.createElement('div'); noteText.className = 'note-text';
                noteText.innerText = block.note; 
                noteText.style.color = block.noteColor || 'red'; 
                noteText.style.fontSize = (block.noteSize || 10) + 'pt'; 
                noteText.style.borderColor = block.noteColor || 'red';
                noteDiv.appendChild(noteText); rowDiv.appendChild(noteDiv);
            }
            

            // roleDiv（役名エリア）へのキーバインド追加
            roleDiv.addEventListener('keydown', (e) => {
                if (e.key === 'Enter' || e.key === 'Tab') {
                    e.preventDefault(); // 通常の改行やフォーカス移動を抑止
                    textDiv.focus();    // 同じ行の台詞エリアへフォーカスを移動
                }
            });





            rowDiv.appendChild(roleDiv); rowDiv.appendChild(textDiv);
            return rowDiv;
        }
    </script></body>
</html>";
        }
    }
}
