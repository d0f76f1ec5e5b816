/*
 * Extension helpers grouped by receiver. Data readers get null-aware typed reads and
 * case-insensitive column lookup; strings get last-occurrence replacement; sequences get a
 * null-or-empty test and type filtering. Objects get JSON and XML round-tripping, and principals
 * yield user and audit identities from their claims.
 */
using System.Data;
using System.Security.Claims;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;
using Assemble.Common.Auditing;
using Assemble.Common.Dto.Auditing;
using Assemble.Common.Extensions;
using Assemble.Common.Security;
using Newtonsoft.Json;

namespace Assemble.Data;

/// <summary>
/// Helpers on readers, strings, sequences, principals and payloads used across this part.
/// </summary>
internal static class DataExtensions
{
    /// <summary>
    /// These getters test IsDBNull first, so a NULL column gives null instead of the exception the
    /// typed getter would throw.
    /// </summary>
    public static string GetNullableString(this IDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);

    public static int? GetNullableInt32(this IDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : reader.GetInt32(ordinal);

    public static long? GetNullableInt64(this IDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : reader.GetInt64(ordinal);

    /// <summary>
    /// Ordinal of the column (names compared ignoring case), or -1 when the result set lacks it.
    /// </summary>
    public static int ColumnOrdinal(this IDataReader reader, string name)
    {
        // Scans every field on each call; when two columns differ only in case, the first one
        // wins.
        for (var i = 0; i < reader.FieldCount; i++)
            if (string.Equals(reader.GetName(i), name, StringComparison.OrdinalIgnoreCase))
                return i;
        return -1;
    }

    public static bool ContainsColumn(this IDataReader reader, string name) => reader.ColumnOrdinal(name) >= 0;

    public static string ReplaceLastOccurrence(this string value, string find, string replace)
    {
        var index = value.LastIndexOf(find, StringComparison.Ordinal);
        // Example: "a.b.c" with find "." and replace "-" finds index 3 and gives "a.b-c". When
        // find is absent, the input comes back unchanged.
        return index < 0 ? value : value.Remove(index, find.Length).Insert(index, replace);
    }

    /// <summary>
    /// A null sequence counts as empty, so callers need no separate null check.
    /// </summary>
    public static bool IsNullOrEmpty<T>(this IEnumerable<T> items) => items == null || !items.Any();

    /// <summary>
    /// Same result as OfType&lt;T&gt;, but the constraint T : TBase rejects at compile time a T
    /// that is not derived from the element type.
    /// </summary>
    public static IEnumerable<T> ItemsOfType<T, TBase>(this IEnumerable<TBase> items) where T : TBase => items.OfType<T>();

    public static string ToJson(this object value) => JsonConvert.SerializeObject(value);

    /// <summary>
    /// Serializes with the runtime type of value rather than T, so a derived instance keeps its own
    /// members; a null value throws on GetType.
    /// </summary>
    public static string ToXml<T>(this T value)
    {
        using var writer = new StringWriter();
        new XmlSerializer(value.GetType()).Serialize(writer, value);
        return writer.ToString();
    }

    /// <summary>
    /// Unlike ToXml, this deserializes exactly as T, with no runtime-type lookup.
    /// </summary>
    public static T FromXml<T>(this string xml)
    {
        using var reader = XmlReader.Create(new StringReader(xml));
        return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
    }

    public static string ConvertObjectToXml(this object target, string rootNode = null) =>
        AuditHelper.ConvertObjectToXml(target, rootNode);

    public static int GetUserId(this IPrincipal principal)
    {
        // A missing or non-numeric claim leaves the TryParse out value at 0, so 0 means no usable
        // user id.
        int.TryParse(principal.GetClaim(AssembleClaimTypes.User.Id), out var userId);
        return userId;
    }

    public static AuditUserDto GetAuditUserDto(this IPrincipal principal)
    {
        // The same TryParse fallback applies: an absent or unparsable account claim gives 0, which
        // is stored as a null AccountId.
        int.TryParse(principal.GetClaim(AssembleClaimTypes.Account.Id), out var accountId);
        return new AuditUserDto
        {
            Id = principal.GetProfileId(),
            AccountId = accountId == 0 ? null : accountId,
            Email = principal.GetClaim(ClaimTypes.Email),
            Name = principal.GetClaim(ClaimTypes.Name)
        };
    }
}
