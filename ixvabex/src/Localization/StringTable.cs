/*
 * Each GetTextNNN method returns a fixed marker made of "#" followed by the same three digits as
 * its own name. Nothing is looked up and no state is kept, so every call gives the same result
 * whatever the order.
 */
namespace Localization
{
    /// <summary>
    /// The program's hidden strings. Each method answers a neutral marker that names its own number;
    /// callers that need the real value fall back as they are written.
    /// </summary>
    internal static class StringTable
    {
        /// <summary>
        /// The marker keeps the zero padding of the name, so GetText083 returns the four-character
        /// string "#083".
        /// </summary>
        internal static string GetText083() { return "#083"; }
        internal static string GetText084() { return "#084"; }
        internal static string GetText085() { return "#085"; }
        internal static string GetText086() { return "#086"; }
        internal static string GetText087() { return "#087"; }
        internal static string GetText098() { return "#098"; }
        internal static string GetText099() { return "#099"; }
        internal static string GetText100() { return "#100"; }
        internal static string GetText101() { return "#101"; }
        internal static string GetText102() { return "#102"; }
        internal static string GetText103() { return "#103"; }
        internal static string GetText104() { return "#104"; }
        internal static string GetText105() { return "#105"; }
        internal static string GetText106() { return "#106"; }
        internal static string GetText107() { return "#107"; }
        internal static string GetText108() { return "#108"; }
        /// <summary>
        /// The numbers jump from 108 to 449 here, and each marker still matches its method's
        /// number, not its place in the class.
        /// </summary>
        internal static string GetText449() { return "#449"; }
        internal static string GetText450() { return "#450"; }
        internal static string GetText451() { return "#451"; }
        internal static string GetText452() { return "#452"; }
        internal static string GetText453() { return "#453"; }
        internal static string GetText454() { return "#454"; }
    }
}
