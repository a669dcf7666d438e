/*
 * The script as it is kept in memory, saved to a .ydh file and handed to the page: an ordered list
 * of blocks (headings, stage directions and dialogue), the cast, the cover and cast pages, and the
 * metadata with the layout settings. No WPF types, so the tests compile this file in.
 */
using System;
using System.Collections.Generic;

namespace Y_Daihon
{
    public class ScriptData
    {
        public List<Block> Blocks { get; set; } = new List<Block>();
        public List<Character> Characters { get; set; } = new List<Character>();
        public MetaData Meta { get; set; } = new MetaData();
        public string CoverText { get; set; }
        public string CastText { get; set; }
        public bool ShowCoverPage { get; set; }
    }

    public class MetaData
    {
        public string Title { get; set; }
        /// <summary>
        /// "B4" or "A3": the page uses it as the sheet's class name.
        /// </summary>
        public string PaperSize { get; set; } = "B4";
        public LayoutConfig Layout { get; set; } = new LayoutConfig();
        public double ZoomFactor { get; set; }
        public double WindowWidth { get; set; }
        public double WindowHeight { get; set; }
        /// <summary>
        /// Null until the window position has been saved once.
        /// </summary>
        public double? WindowLeft { get; set; }
        public double? WindowTop { get; set; }
        /// <summary>
        /// The WPF WindowState as an int: 0 for a normal window, 2 for a maximized one.
        /// </summary>
        public int WindowState { get; set; }
        /// <summary>
        /// Custom colours of the colour dialog, as its int values.
        /// </summary>
        public int[] CustomColors { get; set; }
    }

    /// <summary>
    /// Layout settings of the side panel. The defaults equal the fallbacks SendDataToJs uses for a
    /// blank box, because ApplyDataToUI shows them for a new script. Sizes are in pt, margins,
    /// gutter and page-number offset in mm.
    /// </summary>
    public class LayoutConfig
    {
        public int RoleAreaPercent { get; set; } = 10;
        public double LineHeight { get; set; } = 1.6;
        public int FontSizePt { get; set; } = 16;
        public int MarginTop { get; set; } = 10;
        public int MarginBottom { get; set; } = 10;
        public int MarginRight { get; set; } = 20;
        public int MarginLeft { get; set; } = 20;
        public int GutterWidth { get; set; } = 6;
        public int PageNumBottomMm { get; set; } = 10;
        public bool ShowPageNumbers { get; set; }
        public bool AutoSaveEnabled { get; set; }
        public bool PrintNotes { get; set; }
        public string FontFamily { get; set; }
        public int TogakiSize { get; set; } = 12;
        public string TogakiFont { get; set; }
        public int Scene1Size { get; set; } = 18;
        public string Scene1Font { get; set; }
        public int Scene2Size { get; set; } = 20;
        public string Scene2Font { get; set; }
        public bool ShowActorName { get; set; }
        public int ActorNameSize { get; set; } = 9;
        public string ActorNameFont { get; set; }
        public string ActorNameColor { get; set; }
        public string CastFont { get; set; }
        public int CastSize { get; set; } = 14;
        public double CastLineHeight { get; set; } = 1.5;
    }

    /// <summary>
    /// One row of the script. Type is "dialogue", "togaki", "scene_normal", "scene_double",
    /// "cover" or "cast_list". The role shown is CustomRole when set, else the name of the
    /// character whose Id is CharacterId.
    /// </summary>
    public class Block
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Type { get; set; }
        public string CharacterId { get; set; }
        public string CustomRole { get; set; }
        public string Text { get; set; } = "";
        /// <summary>
        /// "top" or "center"; the page uses it as the align-* class of the dialogue area.
        /// </summary>
        public string Align { get; set; }
        public string Note { get; set; }
        public string NoteColor { get; set; }
        public int NoteSize { get; set; }
    }

    public class Character
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Color { get; set; }
        public string ActorName { get; set; }
    }
}
