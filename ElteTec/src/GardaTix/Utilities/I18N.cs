/*
 * Keeps one global locale string and serves documentation attributes that match it. LoadI18N
 * stores the lower-cased locale, empties the cache, and pushes the locale to each loaded assembly
 * that exposes the hook; a failure in one assembly is logged and does not stop the others.
 * GetDocument, an extension on MemberInfo, prefers the first DocumentTranslationAttribute whose
 * locale is a prefix of Locale. Otherwise it falls back to the plain DocumentAttribute and caches
 * either result per member until the next LoadI18N.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace GardaTix.Utilities
{
    public static class I18N
    {
        /// <summary>
        /// Starts as "default", so before LoadI18N runs only translations whose locale is a prefix
        /// of that word will match.
        /// </summary>
        public static string Locale = "default";

        /// <summary>
        /// Lower-cases the locale, clears the document cache and calls a public static SetLocale on
        /// every loaded assembly that has a CalvanexI18N.Names type.
        /// </summary>
        public static void LoadI18N(string locale)
        {
            Locale = locale = locale.ToLower();
            cachedDocuments = new Dictionary<MemberInfo, DocumentAttribute>();
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    // GetTypes can throw for an assembly whose types fail to load, and the catch
                    // below keeps that from ending the loop.
                    var t = asm.GetTypes().FirstOrDefault(t => t.FullName == "CalvanexI18N.Names");
                    if (t != null)
                    {
                        var met = t.GetMethod("SetLocale", BindingFlags.Static | BindingFlags.Public);
                        if (met != null)
                            met.Invoke(null, new object[] { locale });
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("Error while setting locale in assembly " + asm.FullName + ": " + e.Message);
                }
            }
        }

        public class DocumentAttribute : Attribute
        {
            public string Name, Description, Content;
        }

        [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
        public class DocumentTranslationAttribute : Attribute
        {
            public string Name, Description, Content, locale;
        }

        static Dictionary<MemberInfo, DocumentAttribute> cachedDocuments = new Dictionary<MemberInfo, DocumentAttribute>();

        public static DocumentAttribute GetDocument(this MemberInfo mi)
        {
            if (cachedDocuments.TryGetValue(mi, out var ret))
                return ret;

            // Prefix match: with Locale "zh-cn", a translation tagged "zh" matches but one tagged
            // "zh-cn-x" does not.
            var dtr = mi.GetCustomAttributes<DocumentTranslationAttribute>(true).FirstOrDefault(t => Locale.StartsWith(t.locale));
            if (dtr != null)
                return cachedDocuments[mi] = new DocumentAttribute
                {
                    Content = dtr.Content,
                    Description = dtr.Description,
                    Name = dtr.Name
                };

            // A null result, for a member with no DocumentAttribute, is cached as well.
            return cachedDocuments[mi] = mi.GetCustomAttribute<DocumentAttribute>(true);
        }

        public static string S(Func<string> init)
        {
            return init.Invoke();
        }
    }
}
