/*
 * Declares three issue severity levels, in the order Fatal, Warning, Info.
 */
namespace NovaLauncher.Services
{
    public enum IssueSeverity { Fatal, Warning, Info }
}
