/*
 * Immutable records for realm status; a realm page only wraps a list of realms.
 */
namespace Nova.Core;

public sealed record RealmInfo(int Id, string Name, string Status, int? PlayersOnline, bool PlayersAvailable);

public sealed record RealmPage(List<RealmInfo> Items);
