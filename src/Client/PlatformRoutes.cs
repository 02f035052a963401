/*
 * Builds the HTTP method and relative path for the platform's endpoints; each factory returns a
 * new PlatformRoute and sends nothing itself. Record and singleton link and inclusion routes get
 * their shared prefixes from RecordAddress and SingletonAddress, and the three natural-key routes
 * share NaturalKey. Segments such as field, childId, partId, relationField and roomName go through
 * Uri.EscapeDataString, while entitySlug, recordId, functionSlug and playerId are inserted as
 * given. Actions beyond plain create, read, update and delete are written as a colon suffix on the
 * resource, such as records:query or :reorder.
 */
namespace VelbeTec.Sdk.Client;

internal static class PlatformRoutes
{
    /// <summary>
    /// Query, upsert and delete-by-filter are all POST on the records collection and are told apart
    /// only by the text after the colon, while create is POST on the bare collection path. Every
    /// path here is relative, with no leading slash.
    /// </summary>
    internal static PlatformRoute RecordsQuery(string entitySlug)         => new(HttpMethod.Post, $"data/tables/{entitySlug}/records:query");
    internal static PlatformRoute RecordsCreate(string entitySlug)        => new(HttpMethod.Post, $"data/tables/{entitySlug}/records");
    /// <summary>
    /// entitySlug and recordId are interpolated unescaped, so their text appears in the path
    /// exactly as passed. These three routes write out the same text as RecordAddress instead of
    /// calling it.
    /// </summary>
    internal static PlatformRoute RecordGet(string entitySlug, string recordId)    => new(HttpMethod.Get, $"data/tables/{entitySlug}/records/{recordId}");
    internal static PlatformRoute RecordPatch(string entitySlug, string recordId) => new(HttpMethod.Patch, $"data/tables/{entitySlug}/records/{recordId}");
    internal static PlatformRoute RecordDelete(string entitySlug, string recordId)=> new(HttpMethod.Delete, $"data/tables/{entitySlug}/records/{recordId}");
    internal static PlatformRoute RecordsUpsert(string entitySlug)        => new(HttpMethod.Post, $"data/tables/{entitySlug}/records:upsert");
    internal static PlatformRoute RecordsDeleteByFilter(string entitySlug) => new(HttpMethod.Post, $"data/tables/{entitySlug}/records:delete-by-filter");

    /// <summary>
    /// The three natural-key routes differ only in HTTP method and leave building the path and
    /// query to NaturalKey.
    /// </summary>
    internal static PlatformRoute RecordByNaturalKeyGet(string entitySlug, string field, string value)    => NaturalKey(HttpMethod.Get, entitySlug, field, value);
    internal static PlatformRoute RecordByNaturalKeyPatch(string entitySlug, string field, string value) => NaturalKey(HttpMethod.Patch, entitySlug, field, value);
    internal static PlatformRoute RecordByNaturalKeyDelete(string entitySlug, string field, string value)=> NaturalKey(HttpMethod.Delete, entitySlug, field, value);

    /// <summary>
    /// Singleton routes take no record id, and the singleton link and inclusion routes below reuse
    /// this same path through SingletonAddress.
    /// </summary>
    internal static PlatformRoute SingletonGet(string entitySlug)   => new(HttpMethod.Get, $"data/tables/{entitySlug}/singleton");
    internal static PlatformRoute SingletonPatch(string entitySlug) => new(HttpMethod.Patch, $"data/tables/{entitySlug}/singleton");

    internal static PlatformRoute Tables() => new(HttpMethod.Get, "data/tables");
    /// <summary>
    /// playerId is placed in the path without escaping, unlike roomName and the link and inclusion
    /// segments.
    /// </summary>
    internal static PlatformRoute PlayerGet(string playerId) => new(HttpMethod.Get, $"data/players/{playerId}");
    internal static PlatformRoute FunctionSecrets() => new(HttpMethod.Get, "data/function-secrets");

    /// <summary>
    /// Matchmaking and room routes are keyed by functionSlug. RoomsList and RoomsBrowse are both
    /// GET on the same base and differ only by the :browse suffix.
    /// </summary>
    internal static PlatformRoute MatchmakingFind(string functionSlug) => new(HttpMethod.Post, $"matchmaking/{functionSlug}/find");
    internal static PlatformRoute RoomsList(string functionSlug)       => new(HttpMethod.Get,  $"rooms/{functionSlug}");
    internal static PlatformRoute RoomsUpsert(string functionSlug)     => new(HttpMethod.Post, $"rooms/{functionSlug}:upsert");
    /// <summary>
    /// roomName is escaped before the suffix is added, so a room named 'a:b' becomes 'a%3Ab' and
    /// ':close' stays the only raw colon in that segment; RoomJoin builds its path the same way.
    /// </summary>
    internal static PlatformRoute RoomClose(string functionSlug, string roomName) => new(HttpMethod.Post, $"rooms/{functionSlug}/{Uri.EscapeDataString(roomName)}:close");
    internal static PlatformRoute RoomsBrowse(string functionSlug)     => new(HttpMethod.Get,  $"rooms/{functionSlug}:browse");
    internal static PlatformRoute RoomJoin(string functionSlug, string roomName) => new(HttpMethod.Post, $"rooms/{functionSlug}/{Uri.EscapeDataString(roomName)}:join");

    /// <summary>
    /// These fixed routes sit under internal/, except PlayerSessionVerify, which uses
    /// players/sessions:verify and so differs from InternalSessionVerify in both prefix and
    /// separator.
    /// </summary>
    internal static PlatformRoute EventsPublish() => new(HttpMethod.Post, "internal/events/publish");
    internal static PlatformRoute ScoresSubmit() => new(HttpMethod.Post, "internal/scores");
    internal static PlatformRoute Leaderboard() => new(HttpMethod.Get, "internal/leaderboard");
    internal static PlatformRoute LogWrite() => new(HttpMethod.Post, "internal/log");
    internal static PlatformRoute PlayerSessionVerify() => new(HttpMethod.Post, "players/sessions:verify");
    internal static PlatformRoute InternalSessionVerify() => new(HttpMethod.Post, "internal/sessions/verify");
    internal static PlatformRoute FunctionCall() => new(HttpMethod.Post, "internal/call-function");

    /// <summary>
    /// The uplink routes are parameterless GETs nested as uplink, uplink/world and
    /// uplink/world/datagram.
    /// </summary>
    internal static PlatformRoute Uplink() => new(HttpMethod.Get, "uplink");
    internal static PlatformRoute UplinkWorld() => new(HttpMethod.Get, "uplink/world");
    internal static PlatformRoute UplinkWorldDatagrams() => new(HttpMethod.Get, "uplink/world/datagram");

    /// <summary>
    /// Record link routes share one path per field and differ by HTTP method: GET, POST, PUT and
    /// DELETE for get, add, replace and clear. An extra escaped childId narrows DELETE to one link,
    /// and POST with :reorder does reordering.
    /// </summary>
    internal static PlatformRoute RecordLinksGet(string entitySlug, string recordId, string field)     => new(HttpMethod.Get,    $"{RecordAddress(entitySlug, recordId)}/links/{Uri.EscapeDataString(field)}");
    internal static PlatformRoute RecordLinksAdd(string entitySlug, string recordId, string field)     => new(HttpMethod.Post,   $"{RecordAddress(entitySlug, recordId)}/links/{Uri.EscapeDataString(field)}");
    internal static PlatformRoute RecordLinksReplace(string entitySlug, string recordId, string field) => new(HttpMethod.Put,    $"{RecordAddress(entitySlug, recordId)}/links/{Uri.EscapeDataString(field)}");
    internal static PlatformRoute RecordLinksClear(string entitySlug, string recordId, string field)   => new(HttpMethod.Delete, $"{RecordAddress(entitySlug, recordId)}/links/{Uri.EscapeDataString(field)}");
    /// <summary>
    /// field and childId are escaped separately, so a childId containing '/' becomes '%2F' and
    /// stays a single segment instead of adding a path level.
    /// </summary>
    internal static PlatformRoute RecordLinkRemove(string entitySlug, string recordId, string field, string childId) => new(HttpMethod.Delete, $"{RecordAddress(entitySlug, recordId)}/links/{Uri.EscapeDataString(field)}/{Uri.EscapeDataString(childId)}");
    /// <summary>
    /// The suffix follows the escaped field, so a field named 'a:b' yields links/a%3Ab:reorder and
    /// the suffix can still be told apart from the field.
    /// </summary>
    internal static PlatformRoute RecordLinksReorder(string entitySlug, string recordId, string field) => new(HttpMethod.Post, $"{RecordAddress(entitySlug, recordId)}/links/{Uri.EscapeDataString(field)}:reorder");

    /// <summary>
    /// Inclusion routes use includes/ in place of links/ for the field-level operations, then add
    /// row-level GET, PATCH and DELETE addressed by an escaped partId.
    /// </summary>
    internal static PlatformRoute RecordInclusionList(string entitySlug, string recordId, string field)    => new(HttpMethod.Get,    $"{RecordAddress(entitySlug, recordId)}/includes/{Uri.EscapeDataString(field)}");
    internal static PlatformRoute RecordInclusionAdd(string entitySlug, string recordId, string field)    => new(HttpMethod.Post,   $"{RecordAddress(entitySlug, recordId)}/includes/{Uri.EscapeDataString(field)}");
    internal static PlatformRoute RecordInclusionReplace(string entitySlug, string recordId, string field)=> new(HttpMethod.Put,    $"{RecordAddress(entitySlug, recordId)}/includes/{Uri.EscapeDataString(field)}");
    internal static PlatformRoute RecordInclusionClear(string entitySlug, string recordId, string field)  => new(HttpMethod.Delete, $"{RecordAddress(entitySlug, recordId)}/includes/{Uri.EscapeDataString(field)}");
    internal static PlatformRoute RecordInclusionReorder(string entitySlug, string recordId, string field)=> new(HttpMethod.Post,   $"{RecordAddress(entitySlug, recordId)}/includes/{Uri.EscapeDataString(field)}:reorder");
    internal static PlatformRoute RecordInclusionRowGet(string entitySlug, string recordId, string field, string partId)    => new(HttpMethod.Get,    $"{RecordAddress(entitySlug, recordId)}/includes/{Uri.EscapeDataString(field)}/{Uri.EscapeDataString(partId)}");
    internal static PlatformRoute RecordInclusionRowPatch(string entitySlug, string recordId, string field, string partId)  => new(HttpMethod.Patch,  $"{RecordAddress(entitySlug, recordId)}/includes/{Uri.EscapeDataString(field)}/{Uri.EscapeDataString(partId)}");
    internal static PlatformRoute RecordInclusionRowDelete(string entitySlug, string recordId, string field, string partId) => new(HttpMethod.Delete, $"{RecordAddress(entitySlug, recordId)}/includes/{Uri.EscapeDataString(field)}/{Uri.EscapeDataString(partId)}");
    /// <summary>
    /// Part link routes nest a links/ path under one inclusion row. For example, entity 'deck',
    /// record '7', field 'cards', partId 'p 1' and relationField 'art' give
    /// data/tables/deck/records/7/includes/cards/p%201/links/art. Only get, replace and clear exist
    /// at this level.
    /// </summary>
    internal static PlatformRoute RecordPartLinksGet(string entitySlug, string recordId, string field, string partId, string relationField)     => new(HttpMethod.Get,    $"{RecordAddress(entitySlug, recordId)}/includes/{Uri.EscapeDataString(field)}/{Uri.EscapeDataString(partId)}/links/{Uri.EscapeDataString(relationField)}");
    internal static PlatformRoute RecordPartLinksReplace(string entitySlug, string recordId, string field, string partId, string relationField) => new(HttpMethod.Put,    $"{RecordAddress(entitySlug, recordId)}/includes/{Uri.EscapeDataString(field)}/{Uri.EscapeDataString(partId)}/links/{Uri.EscapeDataString(relationField)}");
    internal static PlatformRoute RecordPartLinksClear(string entitySlug, string recordId, string field, string partId, string relationField)   => new(HttpMethod.Delete, $"{RecordAddress(entitySlug, recordId)}/includes/{Uri.EscapeDataString(field)}/{Uri.EscapeDataString(partId)}/links/{Uri.EscapeDataString(relationField)}");

    /// <summary>
    /// Singleton link routes repeat the record link set with SingletonAddress in place of
    /// RecordAddress, so the paths differ only in having singleton where the others have
    /// records/{recordId}.
    /// </summary>
    internal static PlatformRoute SingletonLinksGet(string entitySlug, string field)     => new(HttpMethod.Get,    $"{SingletonAddress(entitySlug)}/links/{Uri.EscapeDataString(field)}");
    internal static PlatformRoute SingletonLinksAdd(string entitySlug, string field)     => new(HttpMethod.Post,   $"{SingletonAddress(entitySlug)}/links/{Uri.EscapeDataString(field)}");
    internal static PlatformRoute SingletonLinksReplace(string entitySlug, string field) => new(HttpMethod.Put,    $"{SingletonAddress(entitySlug)}/links/{Uri.EscapeDataString(field)}");
    internal static PlatformRoute SingletonLinksClear(string entitySlug, string field)   => new(HttpMethod.Delete, $"{SingletonAddress(entitySlug)}/links/{Uri.EscapeDataString(field)}");
    internal static PlatformRoute SingletonLinkRemove(string entitySlug, string field, string childId) => new(HttpMethod.Delete, $"{SingletonAddress(entitySlug)}/links/{Uri.EscapeDataString(field)}/{Uri.EscapeDataString(childId)}");
    internal static PlatformRoute SingletonLinksReorder(string entitySlug, string field) => new(HttpMethod.Post, $"{SingletonAddress(entitySlug)}/links/{Uri.EscapeDataString(field)}:reorder");

    /// <summary>
    /// Singleton inclusion and part-link routes likewise mirror their record versions one for one,
    /// dropping only the recordId parameter.
    /// </summary>
    internal static PlatformRoute SingletonInclusionList(string entitySlug, string field)    => new(HttpMethod.Get,    $"{SingletonAddress(entitySlug)}/includes/{Uri.EscapeDataString(field)}");
    internal static PlatformRoute SingletonInclusionAdd(string entitySlug, string field)    => new(HttpMethod.Post,   $"{SingletonAddress(entitySlug)}/includes/{Uri.EscapeDataString(field)}");
    internal static PlatformRoute SingletonInclusionReplace(string entitySlug, string field)=> new(HttpMethod.Put,    $"{SingletonAddress(entitySlug)}/includes/{Uri.EscapeDataString(field)}");
    internal static PlatformRoute SingletonInclusionClear(string entitySlug, string field)  => new(HttpMethod.Delete, $"{SingletonAddress(entitySlug)}/includes/{Uri.EscapeDataString(field)}");
    internal static PlatformRoute SingletonInclusionReorder(string entitySlug, string field)=> new(HttpMethod.Post,   $"{SingletonAddress(entitySlug)}/includes/{Uri.EscapeDataString(field)}:reorder");
    internal static PlatformRoute SingletonInclusionRowGet(string entitySlug, string field, string partId)    => new(HttpMethod.Get,    $"{SingletonAddress(entitySlug)}/includes/{Uri.EscapeDataString(field)}/{Uri.EscapeDataString(partId)}");
    internal static PlatformRoute SingletonInclusionRowPatch(string entitySlug, string field, string partId)  => new(HttpMethod.Patch,  $"{SingletonAddress(entitySlug)}/includes/{Uri.EscapeDataString(field)}/{Uri.EscapeDataString(partId)}");
    internal static PlatformRoute SingletonInclusionRowDelete(string entitySlug, string field, string partId) => new(HttpMethod.Delete, $"{SingletonAddress(entitySlug)}/includes/{Uri.EscapeDataString(field)}/{Uri.EscapeDataString(partId)}");
    internal static PlatformRoute SingletonPartLinksGet(string entitySlug, string field, string partId, string relationField)     => new(HttpMethod.Get,    $"{SingletonAddress(entitySlug)}/includes/{Uri.EscapeDataString(field)}/{Uri.EscapeDataString(partId)}/links/{Uri.EscapeDataString(relationField)}");
    internal static PlatformRoute SingletonPartLinksReplace(string entitySlug, string field, string partId, string relationField) => new(HttpMethod.Put,    $"{SingletonAddress(entitySlug)}/includes/{Uri.EscapeDataString(field)}/{Uri.EscapeDataString(partId)}/links/{Uri.EscapeDataString(relationField)}");
    internal static PlatformRoute SingletonPartLinksClear(string entitySlug, string field, string partId, string relationField)   => new(HttpMethod.Delete, $"{SingletonAddress(entitySlug)}/includes/{Uri.EscapeDataString(field)}/{Uri.EscapeDataString(partId)}/links/{Uri.EscapeDataString(relationField)}");

    /// <summary>
    /// Returns a bare path prefix rather than a PlatformRoute so the link and inclusion factories
    /// can append their own segments. RecordGet, RecordPatch and RecordDelete write the same text
    /// inline, so a change here does not reach them.
    /// </summary>
    private static string RecordAddress(string entitySlug, string recordId) => $"data/tables/{entitySlug}/records/{recordId}";
    /// <summary>
    /// Used by every singleton link and inclusion route. SingletonGet and SingletonPatch write the
    /// same text inline rather than calling it.
    /// </summary>
    private static string SingletonAddress(string entitySlug) => $"data/tables/{entitySlug}/singleton";

    /// <summary>
    /// Puts the natural key in the query string, not the path, escaping both parts. Field 'email'
    /// with value 'a&amp;b' gives records:by-natural-key?field=email&amp;value=a%26b, so an '&amp;'
    /// or '=' in the value cannot start a new parameter.
    /// </summary>
    private static PlatformRoute NaturalKey(HttpMethod method, string entitySlug, string field, string value)
        => new(method, $"data/tables/{entitySlug}/records:by-natural-key" +
                       $"?field={Uri.EscapeDataString(field)}&value={Uri.EscapeDataString(value)}");
}
