// Stand-in for Unity Localization: English, its string tables and LocalizedString looked up in them.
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
    }

    public class Locale : ScriptableObject
    {
        public LocaleIdentifier Identifier { get; internal set; }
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

        // The entry of the table, else the key. Parts patch this overload.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetLocalizedString() => LocalizationSettings.StringDatabase.GetLocalizedString(m_TableReference, m_TableEntryReference);
    }
}

namespace UnityEngine.Localization.Tables
{
    public struct TableReference
    {
        public string TableCollectionName { get; set; }
        public static implicit operator TableReference(string name) => new TableReference { TableCollectionName = name };
    }

    public struct TableEntryReference
    {
        public string Key { get; set; }
        public static implicit operator TableEntryReference(string key) => new TableEntryReference { Key = key };
    }

    public class StringTable : ScriptableObject
    {
        internal readonly Dictionary<string, string> m_Entries = new Dictionary<string, string>();

        public void AddEntry(string key, string localized) => m_Entries[key] = localized;
    }
}

namespace UnityEngine.Localization.Settings
{
    public class LocalizedStringDatabase
    {
        readonly Dictionary<string, StringTable> m_Tables = new Dictionary<string, StringTable>();

        // Stand-in only: a table asked for that does not exist yet is created empty, for the game stand-in to fill
        // with AddEntry.
        public StringTable GetTable(TableReference tableReference)
        {
            var name = tableReference.TableCollectionName ?? "";
            if (!m_Tables.TryGetValue(name, out var table)) m_Tables[name] = table = ScriptableObject.CreateInstance<StringTable>();
            return table;
        }

        public string GetLocalizedString(TableReference tableReference, TableEntryReference tableEntryReference)
        {
            string key = tableEntryReference.Key;
            // A missing table or entry gives the key itself, or an empty string for a null key,
            // whereas Unity by default returns a "No translation found" message.
            return key != null && m_Tables.TryGetValue(tableReference.TableCollectionName ?? "", out var t) && t.m_Entries.TryGetValue(key, out var s) ? s : key ?? "";
        }
    }

    public class LocalizationSettings : ScriptableObject
    {
        static Locale s_Selected;

        public static LocalizedStringDatabase StringDatabase { get; } = new LocalizedStringDatabase();

        // English: no caller selects another locale.
        public static Locale SelectedLocale
        {
            get
            {
                if (s_Selected is null)
                {
                    s_Selected = CreateInstance<Locale>();
                    s_Selected.Identifier = new LocaleIdentifier("en");
                }
                return s_Selected;
            }
        }
    }
}
