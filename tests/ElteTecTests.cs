/*
 * Checks three utility areas. Tic's timing is measured in Stopwatch ticks. I18N picks translated
 * documentation attributes by locale, caches that choice, and hands the locale to
 * CalvanexI18N.Names. Enssentials refuses an assembly that lacks its resources.
 */
using System;
using System.Reflection;
using System.Threading;
using ElteTec.Utilities;
using GardaTix.Utilities;
using Xunit;

namespace CalvanexI18N
{
    // LoadI18N hands the locale to every loaded assembly that has this type.
    public static class Names
    {
        /// <summary>
        /// Holds the last locale handed over by LoadI18N.
        /// </summary>
        public static string Locale;
        public static void SetLocale(string locale) => Locale = locale;
    }
}

namespace Tests
{
    public class ElteTecTests
    {
        [Fact]
        public void TicCountsUpAndConvertsToMilliseconds()
        {
            long a = Tic.ElapsedTicks();
            Thread.Sleep(20);
            long span = Tic.ElapsedTicks() - a;
            Assert.True(span > 0);
            Assert.InRange(Tic.MillisSpan(span), 15, 2000);
            // Stopwatch.Frequency ticks make one second, so MillisSpan must give 1000 ms to six
            // decimals.
            Assert.Equal(1000.0, Tic.MillisSpan(System.Diagnostics.Stopwatch.Frequency), 6);
        }

        [I18N.Document(Name = "plain")]
        [I18N.DocumentTranslation(Name = "chinese", locale = "zh")]
        static void Documented() { }

        [Fact]
        public void I18NPicksTranslationByLocalePrefixAndCachesUntilReload()
        {
            MethodInfo mi = typeof(ElteTecTests).GetMethod(nameof(Documented), BindingFlags.NonPublic | BindingFlags.Static);

            // LoadI18N lowercases the locale, and the "zh" translation then matches "zh-cn" by its
            // prefix.
            I18N.LoadI18N("ZH-CN");
            Assert.Equal("zh-cn", I18N.Locale);
            Assert.Equal("zh-cn", CalvanexI18N.Names.Locale);
            Assert.Equal("chinese", mi.GetDocument().Name);

            // Setting Locale directly leaves the cached choice in place; only LoadI18N clears it.
            I18N.Locale = "en";
            Assert.Equal("chinese", mi.GetDocument().Name);

            I18N.LoadI18N("en");
            Assert.Equal("plain", mi.GetDocument().Name);
        }

        [Fact]
        public void EnssentialsRefuseAnAssemblyWithoutTheResources()
        {
            Assembly asm = typeof(ElteTecTests).Assembly;
            // Both loaders throw a plain Exception whose message ends with the asserted text.
            Assert.EndsWith("doesn't have calvanex enssentials", Assert.Throws<Exception>(() => Enssentials.Load(asm)).Message);
            Assert.EndsWith("doesn't have calvanex enssentials2.", Assert.Throws<Exception>(() => Enssentials.Load2(asm)).Message);
        }
    }
}
