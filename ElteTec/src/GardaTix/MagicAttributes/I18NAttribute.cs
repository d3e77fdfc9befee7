/*
 * Attaches per-language text to any code element, with one public string field for each language
 * code. AllowMultiple lets several sets sit on one element.
 */
namespace GardaTix.MagicAttributes
{
    /// <summary>
    /// ElteTec I18N supported - tell the weaver about multilanguage strings.
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.All, AllowMultiple = true)]
    public class I18NAttribute : System.Attribute
    {
        public string en;
        public string zh_cn;
        public string zh_hans;
        public string es;
        public string fr;
        public string de;
        public string ja;
        public string ru;
        public string ar;
        public string ko;
        public string it;
        public string nl;
        public string hi;
        public string ca;
    }
}
