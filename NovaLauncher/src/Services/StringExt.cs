/*
 * Lets the null, empty and whitespace string checks be called as extension methods, even on null
 * references.
 */
namespace NovaLauncher.Services
{
    public static class StringExt
    {
        public static bool IsNullOrEmpty(this string? s) => string.IsNullOrEmpty(s);
        public static bool IsNullOrWhiteSpace(this string? s) => string.IsNullOrWhiteSpace(s);
    }
}
