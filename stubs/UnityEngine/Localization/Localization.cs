// Stand-in for Unity Localization: locales, string tables and LocalizedString looked up in the selected locale.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;

namespace UnityEngine.Localization
{
    public struct LocaleIdentifier
    {
        public LocaleIdentifier(string code) => Code = code;
        public string Code { get; }
        public static implicit operator LocaleIdentifier(string code) => new LocaleIdentifier(code);
        public override string ToString() => Code;
    }

    public class Locale : ScriptableObject
    {
        public LocaleIdentifier Identifier { get; set; }

        public static Locale CreateLocale(string code)
        {
            var locale = CreateInstance<Locale>();
            locale.Identifier = code;
            locale.name = code;
            return locale;
        }

        public override string ToString() => $"{name} ({Identifier.Code})";
    }

    [Serializable]
    public class LocalizedString
    {
        [SerializeField] TableReference m_TableReference;
        [SerializeField] TableEntryReference m_TableEntryReference;

        public LocalizedString() { }
        public LocalizedString(TableReference tableReference, TableEntryReference entryReference)
        {
            m_TableReference = tableReference;
            m_TableEntryReference = entryReference;
        }

        public TableReference TableReference { get => m_TableReference; set => m_TableReference = value; }
        public TableEntryReference TableEntryReference { get => m_TableEntryReference; set => m_TableEntryReference = value; }
        public bool IsEmpty => string.IsNullOrEmpty(m_TableReference.TableCollectionName) || string.IsNullOrEmpty(m_TableEntryReference.Key);

        // The entry in the selected locale's table, else in English, else the key. Parts patch this overload.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetLocalizedString() => LocalizationSettings.StringDatabase.GetLocalizedString(m_TableReference, m_TableEntryReference);

        public override string ToString() => $"{m_TableReference}/{m_TableEntryReference}";
    }
}

namespace UnityEngine.Localization.Tables
{
    public struct TableReference
    {
        public string TableCollectionName { get; set; }
        public static implicit operator TableReference(string name) => new TableReference { TableCollectionName = name };
        public override string ToString() => TableCollectionName;
    }

    public struct TableEntryReference
    {
        public string Key { get; set; }
        public static implicit operator TableEntryReference(string key) => new TableEntryReference { Key = key };
        public override string ToString() => Key;
    }

    public class StringTableEntry
    {
        internal StringTableEntry(string key, string value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; }
        public string Value { get; set; }
        public string GetLocalizedString() => Value;
    }

    public class StringTable : ScriptableObject
    {
        readonly Dictionary<string, StringTableEntry> m_Entries = new Dictionary<string, StringTableEntry>();

        public string TableCollectionName { get; internal set; }
        public LocaleIdentifier LocaleIdentifier { get; internal set; }

        public StringTableEntry AddEntry(string key, string localized)
        {
            if (m_Entries.TryGetValue(key, out var entry)) entry.Value = localized;
            else m_Entries[key] = entry = new StringTableEntry(key, localized);
            return entry;
        }

        public StringTableEntry GetEntry(string key) => key != null && m_Entries.TryGetValue(key, out var e) ? e : null;
    }
}

namespace UnityEngine.Localization.Settings
{
    public class LocalesProvider
    {
        public List<Locale> Locales { get; } = new List<Locale>();

        public Locale GetLocale(LocaleIdentifier id) => Locales.Find(l => string.Equals(l.Identifier.Code, id.Code, StringComparison.OrdinalIgnoreCase));

        public void AddLocale(Locale locale)
        {
            if (GetLocale(locale.Identifier) == null) Locales.Add(locale);
        }
    }

    public class LocalizedStringDatabase
    {
        readonly Dictionary<(string table, string code), StringTable> m_Tables = new Dictionary<(string, string), StringTable>();

        // Stand-in only: a table asked for in a locale that has none is created empty, for the game stand-in to fill
        // with AddEntry.
        public StringTable GetTable(TableReference tableReference, Locale locale = null)
        {
            var code = (locale ?? LocalizationSettings.SelectedLocale).Identifier.Code;
            var key = (tableReference.TableCollectionName ?? "", code.ToLowerInvariant());
            if (!m_Tables.TryGetValue(key, out var table))
            {
                table = ScriptableObject.CreateInstance<StringTable>();
                table.name = $"{key.Item1}_{code}";
                table.TableCollectionName = key.Item1;
                table.LocaleIdentifier = code;
                m_Tables[key] = table;
            }
            return table;
        }

        public string GetLocalizedString(TableReference tableReference, TableEntryReference tableEntryReference, Locale locale = null)
        {
            var code = (locale ?? LocalizationSettings.SelectedLocale)?.Identifier.Code ?? "en";
            return Lookup(tableReference, tableEntryReference.Key, code) ?? Lookup(tableReference, tableEntryReference.Key, "en") ?? tableEntryReference.Key ?? "";
        }

        string Lookup(TableReference table, string key, string code) =>
            m_Tables.TryGetValue((table.TableCollectionName ?? "", code.ToLowerInvariant()), out var t) ? t.GetEntry(key)?.Value : null;
    }

    public class LocalizationSettings : ScriptableObject
    {
        static Locale s_Selected;
        static LocalesProvider s_Available;

        public static LocalesProvider AvailableLocales
        {
            get
            {
                if (s_Available == null)
                {
                    s_Available = new LocalesProvider();
                    s_Available.AddLocale(Locale.CreateLocale("en"));
                }
                return s_Available;
            }
        }

        public static LocalizedStringDatabase StringDatabase { get; } = new LocalizedStringDatabase();

        // English until set; setting a locale not yet available adds it.
        public static Locale SelectedLocale
        {
            get => s_Selected ??= AvailableLocales.GetLocale("en") ?? AvailableLocales.Locales[0];
            set
            {
                if (value != null) AvailableLocales.AddLocale(value);
                if (s_Selected == value) return;
                s_Selected = value;
                SelectedLocaleChanged?.Invoke(value);
            }
        }

        public static event Action<Locale> SelectedLocaleChanged;
    }
}
