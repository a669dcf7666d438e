/*
 * Turns a script into JSON and back: for .ydh files, for the undo and redo snapshots, and for the
 * page, which receives the snapshot string as a JavaScript literal and reads camelCase names such
 * as data.meta.layout.fontSizePt. No WPF types, so the tests compile this file in.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;

namespace Y_Daihon
{
    public static class FileService
    {
        /// <summary>
        /// camelCase names on writing; names are matched case-insensitively on reading.
        /// </summary>
        private static readonly JsonSerializerOptions _options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// The whole script as one JSON string, used as an undo snapshot and as render's argument.
        /// </summary>
        public static string SerializeForHistory(ScriptData data)
        {
            return JsonSerializer.Serialize(data, _options);
        }

        /// <summary>
        /// A new script object from a string made by SerializeForHistory.
        /// </summary>
        public static ScriptData DeserializeFromHistory(string json)
        {
            return JsonSerializer.Deserialize<ScriptData>(json, _options);
        }

        /// <summary>
        /// Writes the script as UTF-8 JSON to path. Returns false when the file cannot be written.
        /// </summary>
        public static bool Save(string path, ScriptData data)
        {
            try
            {
                File.WriteAllText(path, SerializeForHistory(data), Encoding.UTF8);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads a .ydh file. A missing file or text that is not a script throws, and the caller
        /// shows the error.
        /// </summary>
        public static ScriptData Load(string path)
        {
            return DeserializeFromHistory(File.ReadAllText(path, Encoding.UTF8));
        }
    }
}
