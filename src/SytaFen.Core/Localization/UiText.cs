/*
 * Serves English and Turkish UI strings loaded once from an embedded XML resource into a map with
 * ordinal keys. The selected language is a process-wide int that is read and written atomically,
 * and Get, Format and the helpers pick their text for it. Every unknown key and every missing
 * Turkish text is counted in MissingResourceCount. Format applies the culture matching the
 * language, and FunctionReturn maps an English return type back to its localized text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace SytaFen.Core.Localization
{
    public static class UiText
    {
        private sealed class Entry
        {
            internal Entry(string english,string turkish,bool same){English=english;Turkish=turkish;Same=same;}
            internal string English { get; }
            internal string Turkish { get; }
            internal bool Same { get; }
        }
        /// <summary>
        /// Built by the type initializer; any exception in Load, such as a duplicate key, surfaces
        /// as a TypeInitializationException on first use of UiText.
        /// </summary>
        private static readonly IReadOnlyDictionary<string,Entry> entries=Load();
        private static int language;
        private static int missing;
        public static SytaFenLanguage Language
        {
            get => (SytaFenLanguage)Volatile.Read(ref language);
            // Any language other than Turkish is stored as 0, and the getter casts the stored int
            // straight back to the enum.
            set => Interlocked.Exchange(ref language,value==SytaFenLanguage.Turkish?1:0);
        }
        public static int MissingResourceCount => Volatile.Read(ref missing);
        public static IReadOnlyCollection<string> Keys => entries.Keys.ToArray();
        public static string Get(string key) => Get(key,Language);
        public static bool Contains(string key) => key!=null && entries.ContainsKey(key);
        /// <summary>
        /// Keys with the Create. or Template. prefix always go through Get, so an unknown one
        /// returns the fallback text and counts as missing. Any other unknown text is returned
        /// unchanged.
        /// </summary>
        public static string CatalogText(string keyOrText)
            => (Contains(keyOrText) || keyOrText?.StartsWith("Create.",StringComparison.Ordinal)==true || keyOrText?.StartsWith("Template.",StringComparison.Ordinal)==true) ? Get(keyOrText) : keyOrText;
        public static string FunctionReturn(string value)
        {
            // Linear scan of the FunctionReturn.* entries for one whose English text equals the
            // value ordinally; when none matches, the value comes back unchanged.
            foreach(var item in entries)
                if(item.Key.StartsWith("FunctionReturn.",StringComparison.Ordinal) && item.Value.English==value)
                    return Get(item.Key);
            return value;
        }
        public static string Get(string key,SytaFenLanguage selected)
        {
            if(!entries.TryGetValue(key,out var value))
            {
                // An unknown key returns a fixed English fallback instead of throwing.
                Interlocked.Increment(ref missing);
                return "SytaFen: information unavailable.";
            }
            return Select(value.English,value.Turkish,selected);
        }
        public static string Select(string english,string turkish,SytaFenLanguage selected)
        {
            // An empty or whitespace Turkish text falls back to English and counts as missing.
            if(selected!=SytaFenLanguage.Turkish) return english;
            if(!string.IsNullOrWhiteSpace(turkish)) return turkish;
            Interlocked.Increment(ref missing);
            return english;
        }
        public static string Format(string key,params object[] args)
            => string.Format(Language==SytaFenLanguage.Turkish?CultureInfo.GetCultureInfo("tr-TR"):CultureInfo.GetCultureInfo("en-US"),Get(key),args);
        /// <summary>
        /// Unlike Get, an unknown key here throws KeyNotFoundException.
        /// </summary>
        public static bool IntentionalSame(string key)=>entries[key].Same;
        private static IReadOnlyDictionary<string,Entry> Load()
        {
            using(var stream=typeof(UiText).Assembly.GetManifestResourceStream("SytaFen.Core.Localization.UiStrings.xml"))
            {
                // Each text element supplies its key attribute, its en and tr child texts, and an
                // optional same flag that is false unless it is literally true.
                return XDocument.Load(stream).Root.Elements("text")
                    .ToDictionary(e=>(string)e.Attribute("key"),e=>new Entry((string)e.Element("en"),(string)e.Element("tr"),(bool?)e.Attribute("same")==true),StringComparer.Ordinal);
            }
        }
    }
}
