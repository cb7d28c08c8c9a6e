// Stand-in for LethalModDataLib: saves and loads a mod's fields with the current save file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace LethalModDataLib.Helpers
{
    public static class ModDataHelper
    {
        internal static readonly Dictionary<string, (object Instance, FieldInfo Field)> Fields = new Dictionary<string, (object, FieldInfo)>();

        /// <summary>The key under which the instance's field is saved; the key remembers which field it names.</summary>
        public static string GetModDataKey(object instance, string fieldName)
        {
            Type type = instance.GetType();
            string key = $"{type.Assembly.GetName().Name}.{type.Name}.{fieldName}";
            Fields[key] = (instance, type.GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic));
            return key;
        }
    }
}

namespace LethalModDataLib.Features
{
    using LethalModDataLib.Helpers;

    /// <summary>
    /// Keeps the values in &lt;persistentDataPath&gt;/&lt;save file name&gt;.moddata, a "key=value" line each.
    /// </summary>
    public static class SaveLoadHandler
    {
        private static string FilePath => Path.Combine(Application.persistentDataPath, GameNetworkManager.Instance.currentSaveFileName + ".moddata");

        private static Dictionary<string, string> ReadFile()
        {
            if (!File.Exists(FilePath))
                return new Dictionary<string, string>();
            return File.ReadAllLines(FilePath).Where(x => x.Contains("="))
                .ToDictionary(x => x.Substring(0, x.IndexOf('=')), x => x.Substring(x.IndexOf('=') + 1));
        }

        public static bool SaveData(string key)
        {
            (object instance, FieldInfo field) = ModDataHelper.Fields[key];
            Dictionary<string, string> values = ReadFile();
            // In this stub each value is kept as invariant-culture text, so LoadData can restore
            // only types that Convert.ChangeType accepts; the library saves through its ES3 save
            // files instead.
            values[key] = Convert.ToString(field.GetValue(instance), CultureInfo.InvariantCulture);
            Directory.CreateDirectory(Application.persistentDataPath);
            File.WriteAllLines(FilePath, values.Select(x => x.Key + "=" + x.Value));
            return true;
        }

        public static bool LoadData(string key)
        {
            (object instance, FieldInfo field) = ModDataHelper.Fields[key];
            if (!ReadFile().TryGetValue(key, out string text))
                return false;
            field.SetValue(instance, Convert.ChangeType(text, field.FieldType, CultureInfo.InvariantCulture));
            return true;
        }
    }
}
