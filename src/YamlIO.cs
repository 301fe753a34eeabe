using System;
using System.IO;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Blot
{
    // Every file we write is meant to be read and edited by someone, so it goes through a serializer with the
    // camelCase conventions the config entries already use, written atomically and defaults included. A file
    // that fails to parse is kept aside as .broken.
    internal static class YamlIO
    {
        /// <summary>
        /// Preserve writes default values too, so every field shows up in the file for editing.
        /// </summary>
        private static readonly ISerializer Ser = new SerializerBuilder()
            .WithNamingConvention(CamelCaseNamingConvention.Instance)
            .ConfigureDefaultValuesHandling(DefaultValuesHandling.Preserve)
            .Build();

        private static readonly IDeserializer De = new DeserializerBuilder()
            .WithNamingConvention(CamelCaseNamingConvention.Instance)
            .IgnoreUnmatchedProperties()
            .Build();

        public static T Load<T>(string path) where T : class, new()
        {
            try
            {
                if (!File.Exists(path)) return new T();
                var text = File.ReadAllText(path);
                if (string.IsNullOrWhiteSpace(text)) return new T();
                // A document with nothing in it deserializes to null, which becomes a fresh
                // default.
                return De.Deserialize<T>(text) ?? new T();
            }
            catch (Exception e)
            {
                BlotPlugin.Log.LogError($"Could not read {path}: {e.Message}. Keeping a copy as .broken and starting empty.");
                // The copy replaces an earlier .broken file, so only the latest bad file is kept.
                try { File.Copy(path, path + ".broken", true); } catch {}
                return new T();
            }
        }

        // Same file, but told about it: the caller gets the parse error instead of an empty value.
        public static bool TryLoad<T>(string path, out T value, out string error) where T : class, new()
        {
            value = null;
            error = null;
            try
            {
                // Unlike Load, a missing file is an error here and is reported to the caller.
                var text = File.ReadAllText(path);
                value = string.IsNullOrWhiteSpace(text) ? new T() : De.Deserialize<T>(text) ?? new T();
                return true;
            }
            catch (Exception e)
            {
                // The message is put on one line so it fits a single log or chat line.
                error = e.Message.Replace('\r', ' ').Replace('\n', ' ');
                return false;
            }
        }

        // Like Load, but a missing file is returned as null so the caller can keep what it already had.
        public static T LoadOrNull<T>(string path) where T : class, new() =>
            File.Exists(path) ? Load<T>(path) : null;

        public static void Save<T>(string path, T value, string header = null)
        {
            SaveText(path, (header ?? "") + Ser.Serialize(value));
        }

        public static void SaveText(string path, string text)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var tmp = path + ".tmp";
                // Writing beside the file and swapping it in means a crash never leaves a
                // half-written file at the real path.
                File.WriteAllText(tmp, text);
                if (File.Exists(path)) File.Replace(tmp, path, null);
                else File.Move(tmp, path);
            }
            catch (Exception e)
            {
                BlotPlugin.Log.LogError($"Could not write {path}: {e.Message}");
            }
        }

        public static void SaveBytes(string path, byte[] data)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var tmp = path + ".tmp";
                // Same temp-then-replace order as SaveText.
                File.WriteAllBytes(tmp, data);
                if (File.Exists(path)) File.Replace(tmp, path, null);
                else File.Move(tmp, path);
            }
            catch (Exception e)
            {
                BlotPlugin.Log.LogError($"Could not write {path}: {e.Message}");
            }
        }
    }
}
