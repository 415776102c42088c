/*
 * Reads object IDs and URL values from a feature class, plans new URLs for them, and writes the
 * planned values back. ReadUrlRows produces the rows that PlanRows, PlanFolderReplacement,
 * PlanTextReplacement and InferCommonFolderPrefix consume, and ApplyUpdates stores the resulting
 * updates. The folder mode keeps each URL's file name and puts it under a target folder or base
 * URL; the text mode does an ordinal substring replacement. Both feature-class methods fail before
 * touching data if the URL field is missing. The class keeps no state between calls.
 */
using System.IO;
using ArcGIS.Core.Data;
using ArcGIS.Core.Data.DDL;

namespace Cyvelio;

public static class SeismicUrlUpdater
{
    public const string UrlFieldName = "URL";
    public const string MissingUrlFieldMessage = "Feature class must contain a URL field.";

    /// <summary>
    /// Returns one row per feature in cursor order, pairing its object ID with its URL text. The
    /// field check runs first, so a class without the URL field throws before any query.
    /// </summary>
    public static IReadOnlyList<SeismicUrlRow> ReadUrlRows(FeatureClass featureClass)
    {
        ArgumentNullException.ThrowIfNull(featureClass);

        EnsureUrlField(featureClass);

        var definition = featureClass.GetDefinition();
        var objectIdField = definition.GetObjectIDField();
        var rows = new List<SeismicUrlRow>();

        // "1=1" selects every row, and SubFields limits the fetched columns to the object ID and
        // the URL.
        var queryFilter = new QueryFilter
        {
            WhereClause = "1=1",
            SubFields = objectIdField + "," + UrlFieldName
        };

        // The second argument false asks for a non-recycling cursor, so each Current is its own
        // row object.
        using var cursor = featureClass.Search(queryFilter, false);

        while (cursor.MoveNext())
        {
            using var feature = (Feature)cursor.Current;

            var urlValue = feature[UrlFieldName];
            // Both null and DBNull become null, so the planners count these rows as blank.
            var url = urlValue == null || urlValue == DBNull.Value
                ? null
                : Convert.ToString(urlValue);

            rows.Add(new SeismicUrlRow(feature.GetObjectID(), url));
        }

        return rows;
    }

    /// <summary>
    /// All checks run before any write: no ObjectID may appear twice and every requested ObjectID
    /// must exist. Only then are all URLs stored inside one ApplyEdits call.
    /// </summary>
    public static void ApplyUpdates(
        Geodatabase geodatabase,
        FeatureClass featureClass,
        IReadOnlyList<SeismicUrlUpdate> updates)
    {
        ArgumentNullException.ThrowIfNull(geodatabase);
        ArgumentNullException.ThrowIfNull(featureClass);
        ArgumentNullException.ThrowIfNull(updates);

        EnsureUrlField(featureClass);

        // An empty list returns without a query or an edit, but only after the field check has
        // passed.
        if (updates.Count == 0)
        {
            return;
        }

        var definition = featureClass.GetDefinition();
        var objectIdField = definition.GetObjectIDField();
        var requestedObjectIds = updates.Select(update => update.ObjectId).ToList();

        // The key is cast to long? so FirstOrDefault gives null when there is no duplicate, rather
        // than 0, which could be a real ID. For example, IDs [5, 7, 5] throw with ObjectID 5.
        var duplicateObjectId = requestedObjectIds
            .GroupBy(objectId => objectId)
            .Where(group => group.Count() > 1)
            .Select(group => (long?)group.Key)
            .FirstOrDefault();

        if (duplicateObjectId.HasValue)
        {
            throw new InvalidOperationException($"Duplicate update ObjectID requested: {duplicateObjectId}.");
        }

        // ToDictionary would throw on duplicate keys, which is why the explicit duplicate check,
        // naming the ID, runs first.
        var updatesByObjectId = updates.ToDictionary(update => update.ObjectId);
        // The same filter limits both the existence pass and the edit pass to the requested IDs.
        var queryFilter = new QueryFilter
        {
            ObjectIDs = requestedObjectIds,
            SubFields = objectIdField + "," + UrlFieldName
        };

        // This read-only pass records which IDs exist, so a missing one aborts before any write.
        // For example, requesting [3, 4] when only 3 exists throws with "4".
        var foundObjectIds = new HashSet<long>();

        using (var cursor = featureClass.Search(queryFilter, false))
        {
            while (cursor.MoveNext())
            {
                using var feature = (Feature)cursor.Current;
                foundObjectIds.Add(feature.GetObjectID());
            }
        }

        var missingObjectIds = requestedObjectIds
            .Where(objectId => !foundObjectIds.Contains(objectId))
            .ToList();

        if (missingObjectIds.Count > 0)
        {
            throw new InvalidOperationException(
                "Update ObjectID rows were not found: " + string.Join(", ", missingObjectIds) + ".");
        }

        // The edit pass searches again inside the ApplyEdits callback and stores each matched
        // feature. The TryGetValue guard skips any row that has no planned update.
        geodatabase.ApplyEdits(() =>
        {
            using var cursor = featureClass.Search(queryFilter, false);

            while (cursor.MoveNext())
            {
                using var feature = (Feature)cursor.Current;

                if (!updatesByObjectId.TryGetValue(feature.GetObjectID(), out var update))
                {
                    continue;
                }

                feature[UrlFieldName] = update.NewUrl;
                feature.Store();
            }
        });
    }

    /// <summary>
    /// Sends the call to a planner by mode. secondArgument is used only by ReplaceText, and any
    /// other mode value throws ArgumentOutOfRangeException.
    /// </summary>
    public static SeismicUrlUpdatePlan PlanRows(
        IEnumerable<SeismicUrlRow> rows,
        SeismicUrlUpdateMode mode,
        string firstArgument,
        string secondArgument = "")
    {
        return mode switch
        {
            SeismicUrlUpdateMode.TargetFolder => PlanFolderReplacement(rows, firstArgument),
            SeismicUrlUpdateMode.ReplaceText => PlanTextReplacement(rows, firstArgument, secondArgument),
            _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, null)
        };
    }

    /// <summary>
    /// FindField returns -1 when the field is absent, and that case throws with
    /// MissingUrlFieldMessage.
    /// </summary>
    public static void EnsureUrlField(FeatureClass featureClass)
    {
        ArgumentNullException.ThrowIfNull(featureClass);

        var fieldIndex = featureClass.GetDefinition().FindField(UrlFieldName);

        if (fieldIndex == -1)
        {
            throw new InvalidOperationException(MissingUrlFieldMessage);
        }
    }

    /// <summary>
    /// Each row counts as scanned. Blank URLs and URLs with no usable file name are counted as
    /// skipped, so ScannedCount always equals the two skip counts plus Updates.Count. A row is
    /// still updated when its new URL equals the old one.
    /// </summary>
    public static SeismicUrlUpdatePlan PlanFolderReplacement(
        IEnumerable<SeismicUrlRow> rows,
        string targetFolder)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(targetFolder);

        var scannedCount = 0;
        var skippedBlankCount = 0;
        var skippedInvalidFilenameCount = 0;
        var updates = new List<SeismicUrlUpdate>();

        foreach (var row in rows)
        {
            scannedCount++;

            if (string.IsNullOrWhiteSpace(row.Url))
            {
                skippedBlankCount++;
                continue;
            }

            // Filtering here ensures BuildFolderReplacementUrl, which throws when it finds no file
            // name, never sees such a URL.
            if (!TryGetFileNameFromUrl(row.Url, out _))
            {
                skippedInvalidFilenameCount++;
                continue;
            }

            updates.Add(new SeismicUrlUpdate(
                row.ObjectId,
                row.Url,
                BuildFolderReplacementUrl(row.Url, targetFolder)));
        }

        return new SeismicUrlUpdatePlan
        {
            ScannedCount = scannedCount,
            SkippedBlankCount = skippedBlankCount,
            SkippedInvalidFilenameCount = skippedInvalidFilenameCount,
            Updates = updates
        };
    }

    /// <summary>
    /// All or nothing. The rows are copied to a list because they are enumerated several times. If
    /// any non-blank URL lacks oldText, the whole plan is cancelled with the first such ObjectID
    /// and no updates. Otherwise each non-blank URL has every occurrence replaced, e.g.
    /// "a/old/x.zgy" with old "old" and new "new" gives "a/new/x.zgy".
    /// </summary>
    public static SeismicUrlUpdatePlan PlanTextReplacement(
        IEnumerable<SeismicUrlRow> rows,
        string oldText,
        string newText)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(oldText);
        ArgumentNullException.ThrowIfNull(newText);

        var rowList = rows.ToList();
        var skippedBlankCount = rowList.Count(row => string.IsNullOrWhiteSpace(row.Url));

        // Returning early also keeps string.Replace from being called with an empty old value,
        // which it rejects with an exception.
        if (oldText.Length == 0)
        {
            return new SeismicUrlUpdatePlan
            {
                ScannedCount = rowList.Count,
                SkippedBlankCount = skippedBlankCount,
                Cancelled = true,
                CancellationReason = "Old text cannot be empty."
            };
        }

        foreach (var row in rowList)
        {
            // The match is ordinal and case-sensitive, the same as the Replace below.
            if (!string.IsNullOrWhiteSpace(row.Url) &&
                !row.Url.Contains(oldText, StringComparison.Ordinal))
            {
                return new SeismicUrlUpdatePlan
                {
                    ScannedCount = rowList.Count,
                    SkippedBlankCount = skippedBlankCount,
                    Cancelled = true,
                    CancellationReason = $"ObjectID {row.ObjectId} does not contain the text to replace."
                };
            }
        }

        return new SeismicUrlUpdatePlan
        {
            ScannedCount = rowList.Count,
            SkippedBlankCount = skippedBlankCount,
            Updates = rowList
                .Where(row => !string.IsNullOrWhiteSpace(row.Url))
                .Select(row => new SeismicUrlUpdate(
                    row.ObjectId,
                    row.Url!,
                    row.Url!.Replace(oldText, newText, StringComparison.Ordinal)))
                .ToList()
        };
    }

    /// <summary>
    /// Takes the folder part of each non-blank URL, finds the characters they share, then cuts back
    /// to the last separator so no partial folder name is returned. For example, "C:\data\s1\a.vds"
    /// and "C:\data\s2\b.vds" share "C:\data\s", which gives "C:\data\". Returns "" when there are
    /// no folders or nothing shared.
    /// </summary>
    public static string InferCommonFolderPrefix(IEnumerable<SeismicUrlRow> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);

        var folderPrefixes = rows
            .Where(row => !string.IsNullOrWhiteSpace(row.Url))
            .Select(row => GetFolderPrefix(row.Url!))
            .Where(folder => folder.Length > 0)
            .ToList();

        if (folderPrefixes.Count == 0)
        {
            return "";
        }

        var common = folderPrefixes[0];

        foreach (var prefix in folderPrefixes.Skip(1))
        {
            common = CommonPrefix(common, prefix);

            if (common.Length == 0)
            {
                return "";
            }
        }

        var lastSlash = common.LastIndexOfAny(new[] { '/', '\\' });

        return lastSlash < 0
            ? ""
            : common[..(lastSlash + 1)];
    }

    public static string BuildFolderReplacementUrl(string originalUrl, string targetFolder)
    {
        ArgumentNullException.ThrowIfNull(originalUrl);
        ArgumentNullException.ThrowIfNull(targetFolder);

        var normalizedFolder = targetFolder.Trim();

        if (!TryGetFileNameFromUrl(originalUrl, out var fileName))
        {
            throw new ArgumentException("Could not derive a filename from the original URL.", nameof(originalUrl));
        }

        if (IsUrlTarget(normalizedFolder))
        {
            return normalizedFolder.TrimEnd('/', '\\') + "/" + Uri.EscapeDataString(fileName);
        }

        var fullPath = Path.GetFullPath(Path.Combine(normalizedFolder, fileName));
        return new Uri(fullPath).AbsoluteUri;
    }

    public static bool TryGetFileNameFromUrl(string? url, out string fileName)
    {
        fileName = "";

        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }

        var trimmed = url.Trim();

        if (trimmed.EndsWith("/", StringComparison.Ordinal) ||
            trimmed.EndsWith("\\", StringComparison.Ordinal))
        {
            return false;
        }

        string pathPart;

        // Uri.TryCreate accepts "C:\..." as an absolute file URI, so drive paths are excluded here
        // and split as plain text instead.
        if (Uri.TryCreate(trimmed, UriKind.Absolute, out var absoluteUri) &&
            !IsWindowsDrivePath(trimmed))
        {
            pathPart = absoluteUri.IsFile ? absoluteUri.LocalPath : absoluteUri.AbsolutePath;
        }
        else
        {
            pathPart = trimmed;
        }

        var lastSlash = pathPart.LastIndexOfAny(new[] { '/', '\\' });
        var candidate = lastSlash < 0 ? pathPart : pathPart[(lastSlash + 1)..];
        candidate = Uri.UnescapeDataString(candidate);

        if (string.IsNullOrWhiteSpace(candidate) ||
            candidate.Contains('/', StringComparison.Ordinal) ||
            candidate.Contains('\\', StringComparison.Ordinal))
        {
            return false;
        }

        fileName = candidate;
        return true;
    }

    /// <summary>
    /// Drive paths are never URL targets. A file-scheme URI counts only when the text starts with
    /// "file:", so UNC paths, which Uri also reads as file URIs, take the local-path route.
    /// </summary>
    private static bool IsUrlTarget(string targetFolder)
    {
        if (IsWindowsDrivePath(targetFolder))
        {
            return false;
        }

        return Uri.TryCreate(targetFolder, UriKind.Absolute, out var uri) &&
               !string.IsNullOrEmpty(uri.Scheme) &&
               (!uri.IsFile || targetFolder.StartsWith("file:", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Matches a letter, a colon and a separator, e.g. "C:\x" or "d:/x". "C:" and "C:data" do not
    /// match.
    /// </summary>
    private static bool IsWindowsDrivePath(string value)
    {
        return value.Length >= 3 &&
               char.IsLetter(value[0]) &&
               value[1] == ':' &&
               (value[2] == '\\' || value[2] == '/');
    }

    /// <summary>
    /// Text ending in a separator is treated as all folder. Otherwise the prefix runs through the
    /// last separator. Text with no separator gives "", which the caller filters out.
    /// </summary>
    private static string GetFolderPrefix(string url)
    {
        var trimmed = url.Trim();

        if (trimmed.EndsWith("/", StringComparison.Ordinal) ||
            trimmed.EndsWith("\\", StringComparison.Ordinal))
        {
            return trimmed;
        }

        var lastSlash = trimmed.LastIndexOfAny(new[] { '/', '\\' });

        return lastSlash < 0
            ? ""
            : trimmed[..(lastSlash + 1)];
    }

    /// <summary>
    /// Compares ordinally and case-sensitively, one character at a time, and returns the matching
    /// start of the first string.
    /// </summary>
    private static string CommonPrefix(string first, string second)
    {
        var max = Math.Min(first.Length, second.Length);
        var i = 0;

        while (i < max && first[i] == second[i])
        {
            i++;
        }

        return first[..i];
    }
}
