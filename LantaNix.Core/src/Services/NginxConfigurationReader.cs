/*
 * Collects the text of conf/nginx.conf and, depth-first, of every file its include directives
 * name. Entries are keyed by their path relative to the source directory, using forward slashes.
 * Each path must stay inside source, and each file is read through the snapshot as strict UTF-8
 * with a size cap. Includes are resolved against source/conf. Any include that cannot be resolved
 * statically throws an IOException instead of giving a partial result: variables, outside paths,
 * cycles, nesting deeper than 32, or wildcards other than one "*" in the last segment.
 */
using System.IO.Enumeration;
using System.Text;

namespace LantaNix.Core.Services;

/// Reads nginx.conf and every file it includes below the source directory.
/// Anything that cannot be resolved statically requires manual migration.
internal static class NginxConfigurationReader
{
    private const int MaxConfigBytes = 2 * 1024 * 1024;
    private const int MaxIncludeDepth = 32;

    internal static Dictionary<string, string> Load(
        string source,
        NginxMigrationSnapshot inputs,
        CancellationToken cancellation)
    {
        // Dropping the trailing separator lets "source + separator" serve as the containment
        // prefix below; for example, "D:\src\" becomes "D:\src".
        source = Path.GetFullPath(source).TrimEnd(Path.DirectorySeparatorChar);
        var configs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var visiting = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        Visit("conf/nginx.conf", 0);
        return configs;

        void Visit(string relative, int depth)
        {
            cancellation.ThrowIfCancellationRequested();
            // visiting holds only the current include chain. A file that includes one of its
            // ancestors therefore throws, while the same file reached from separate branches is
            // read once and skipped afterwards.
            if (depth > MaxIncludeDepth || visiting.Contains(relative))
                throw new IOException("Recursive or excessive nginx includes require manual migration.");

            var full = Path.GetFullPath(Path.Combine(source, relative));
            if (!full.StartsWith(source + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new IOException("External configuration input is not supported.");
            if (configs.ContainsKey(relative)) return;

            // UTF8Encoding(false, true) throws on invalid byte sequences instead of substituting
            // replacement characters.
            var text = new UTF8Encoding(false, true).GetString(inputs.Read(full, MaxConfigBytes));
            configs.Add(relative, text);
            visiting.Add(relative);

            foreach (var pattern in NginxMigrationConfig.IncludePatterns(text))
            {
                if (pattern.Contains('$'))
                    throw new IOException("Variable includes require manual migration.");

                // Relative patterns resolve against source/conf. An absolute pattern keeps its own
                // root and then fails the prefix check if it lies outside source.
                var target = Path.GetFullPath(
                    pattern.Replace('/', Path.DirectorySeparatorChar),
                    Path.Combine(source, "conf"));
                if (!target.StartsWith(source + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("External includes require manual migration.");

                var targetRelative = Path.GetRelativePath(source, target).Replace('\\', '/');
                var parts = targetRelative.Split('/');
                if (targetRelative.IndexOfAny(new[] { '?', '[', ']' }) >= 0 ||
                    parts.SkipLast(1).Any(part => part.Contains('*')) ||
                    parts[^1].Count(ch => ch == '*') > 1)
                {
                    throw new IOException("This include pattern requires manual migration.");
                }

                if (!parts[^1].Contains('*'))
                {
                    Visit(targetRelative, depth + 1);
                    continue;
                }

                // Matching files are visited in ordinal name order, so the walk is repeatable.
                // File.Exists filters out subdirectories.
                foreach (var file in inputs.List(Path.GetDirectoryName(target)!)
                             .Where(File.Exists)
                             .Order(StringComparer.Ordinal))
                {
                    // The final argument makes the wildcard match case-insensitive.
                    if (FileSystemName.MatchesSimpleExpression(parts[^1], Path.GetFileName(file), true))
                        Visit(Path.GetRelativePath(source, file).Replace('\\', '/'), depth + 1);
                }
            }

            // Leaving the chain allows a later sibling include of this file, which then returns
            // early because it is already in configs.
            visiting.Remove(relative);
        }
    }
}
