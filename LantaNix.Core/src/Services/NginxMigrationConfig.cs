/*
 * Rewrites a set of nginx configuration texts, keyed by relative path, so that a copy of a server
 * folder points at a new prefix instead of the original one. Rewrite first checks the prefixes and
 * inputs. ScanFile then walks the include tree from conf/nginx.conf with the Scan tokenizer,
 * expanding include globs and rejecting constructs that need manual work. Two later passes over
 * the collected directives redirect writable paths and then read paths, queuing token edits keyed
 * by file and text offset. Edits are applied back to front in each file, and the result also lists
 * changed files, private directories, read dependencies and generated paths.
 */
using System.Text;

namespace LantaNix.Core.Services;

internal static class NginxMigrationConfig
{
    /// <summary>
    /// Directives whose first argument is a writable location; each value is resolved, mirrored
    /// under the target and also recorded as a private directory.
    /// </summary>
    private static readonly HashSet<string> DataPaths = new(StringComparer.Ordinal)
    {
        "client_body_temp_path", "proxy_temp_path", "fastcgi_temp_path", "uwsgi_temp_path", "scgi_temp_path",
        "proxy_cache_path", "fastcgi_cache_path", "hls_path", "hls_key_path", "dash_path", "record_path",
        "rtmp_socket_dir"
    };
    /// <summary>
    /// Directives whose first argument is a file or folder nginx reads; these become ReadDependency
    /// entries and are mirrored only when inside the source prefix.
    /// </summary>
    private static readonly HashSet<string> ReadPaths = new(StringComparer.Ordinal)
    {
        "root", "alias", "ssl_certificate", "ssl_certificate_key", "ssl_client_certificate",
        "ssl_trusted_certificate", "ssl_crl", "ssl_dhparam", "ssl_password_file", "ssl_stapling_file",
        "ssl_session_ticket_key", "auth_basic_user_file", "proxy_ssl_certificate", "proxy_ssl_certificate_key",
        "proxy_ssl_trusted_certificate", "proxy_ssl_crl", "proxy_ssl_password_file", "uwsgi_ssl_certificate",
        "uwsgi_ssl_certificate_key", "uwsgi_ssl_trusted_certificate", "uwsgi_ssl_crl", "uwsgi_ssl_password_file"
    };
    /// <summary>
    /// Block names whose bodies hold ordinary directives; a directive nested in any other block is
    /// skipped by the path passes.
    /// </summary>
    private static readonly HashSet<string> ConfigurationBlocks = new(StringComparer.Ordinal)
    {
        "http", "rtmp", "events", "server", "location", "if", "limit_except", "application", "upstream", "recorder"
    };
    /// <summary>
    /// Blocks whose bodies are data rows rather than directives, so ScanFile ignores their contents
    /// except include.
    /// </summary>
    private static readonly HashSet<string> DataBlocks = new(StringComparer.Ordinal) { "map", "types", "split_clients", "charset_map" };

    /// <summary>
    /// Files holds every output text, ChangedFiles only the keys that received edits, and
    /// PrivateDirectories and GeneratedPaths are sorted ordinally.
    /// </summary>
    internal sealed record Result(IReadOnlyDictionary<string, string> Files, IReadOnlyList<string> ChangedFiles,
        IReadOnlyList<string> PrivateDirectories, IReadOnlyList<ReadDependency> Reads, IReadOnlyList<string> GeneratedPaths,
        bool HasVariableReads);
    /// <summary>
    /// IsDirectory is true only for root and alias reads.
    /// </summary>
    internal sealed record ReadDependency(string Path, bool IsDirectory);

    internal static Result Rewrite(IReadOnlyDictionary<string, string> sourceFiles, string sourcePrefix, string targetPrefix)
    {
        // Normalising and trimming trailing separators makes "S" and "S/" compare equal in the
        // root and overlap checks.
        sourcePrefix = Path.GetFullPath(sourcePrefix).TrimEnd(Path.DirectorySeparatorChar);
        targetPrefix = Path.GetFullPath(targetPrefix).TrimEnd(Path.DirectorySeparatorChar);
        // A prefix equal to its own trimmed root, such as a bare drive, is refused.
        if (sourcePrefix == Path.GetPathRoot(sourcePrefix)?.TrimEnd(Path.DirectorySeparatorChar)
            || targetPrefix == Path.GetPathRoot(targetPrefix)?.TrimEnd(Path.DirectorySeparatorChar))
            throw new IOException("Migration cannot use a volume root.");
        // The target is written into config tokens, so characters the tokenizer or ResolvePath
        // treat specially are refused up front.
        if (targetPrefix.Contains('$') || targetPrefix.Contains('"') || targetPrefix.Contains('\r') || targetPrefix.Contains('\n'))
            throw new IOException("Migration destination contains unsupported nginx path characters.");
        // Overlap is checked both ways, so neither folder may contain the other.
        if (Within(targetPrefix, sourcePrefix) || Within(sourcePrefix, targetPrefix))
            throw new IOException("Migration copy must not overlap the original server folder.");
        // Limits are counted in characters: at most 10000 files and 32 MiB in total, summed as
        // long so that large inputs cannot overflow.
        if (sourceFiles.Count > 10000 || sourceFiles.Sum(row => (long)row.Value.Length) > 32L * 1024 * 1024)
            throw new IOException("Migration configuration inventory exceeds its limits.");
        // Keys are compared ignoring case, so two names differing only in case fail TryAdd and
        // count as duplicates.
        var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in sourceFiles)
            if (!SafeRelative(row.Key) || row.Value.Length > 2 * 1024 * 1024 || row.Value.Contains('\0') || !files.TryAdd(row.Key, row.Value))
                throw new IOException("Unsafe, duplicate or oversized migration config input.");
        if (!files.ContainsKey("conf/nginx.conf")) throw new IOException("Original conf/nginx.conf is missing.");
        // Relative include, ssl_ and auth_basic_user_file paths resolve against this folder; other
        // relative paths resolve against the source prefix.
        var confPrefix = Path.Combine(sourcePrefix, "conf");
        // Holds file plus context pairs already scanned, joined with NUL separators.
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Files on the current include stack, used to detect include cycles.
        var visiting = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Remembers the enclosing block context each file was first included under.
        var contexts = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        // Pending replacements per file as raw text spans with their new text.
        var edits = new Dictionary<string, List<(int Start, int End, string Value)>>(StringComparer.OrdinalIgnoreCase);
        // Matches the root itself or anything under root plus a separator, so "S2" is not treated
        // as within "S".
        static bool Within(string path, string root) => path.Equals(root, StringComparison.OrdinalIgnoreCase)
            || path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        // Maps a path under the source prefix to the same relative path under the target, with '/'
        // separators; for example S/temp/hls becomes T/temp/hls, while outside paths only get
        // their slashes flipped.
        string Mirror(string original)
        {
            if (!Within(original, sourcePrefix)) return original.Replace('\\', '/');
            var mapped = Path.Combine(targetPrefix, Path.GetRelativePath(sourcePrefix, original)).Replace('\\', '/');
            if (Path.EndsInDirectorySeparator(original) && !mapped.EndsWith('/')) mapped += "/";
            return mapped;
        }
        // Writes the replacement as a double-quoted token, with backslashes turned into '/' and
        // quotes escaped.
        void Edit(string file, Token token, string replacement) => EditRaw(file, token, '"' + replacement.Replace("\\", "/").Replace("\"", "\\\"") + '"');
        // Records a span edit once; a second edit at the same start must be identical, otherwise
        // the same text would need two different values.
        void EditRaw(string file, Token token, string value)
        {
            if (!edits.TryGetValue(file, out var editsForFile)) edits[file] = editsForFile = [];
            var existing = editsForFile.FindIndex(edit => edit.Start == token.Start);
            if (existing >= 0)
            {
                if (editsForFile[existing] != (token.Start, token.End, value))
                    throw new IOException("One include has incompatible configuration contexts.");
                return;
            }
            editsForFile.Add((token.Start, token.End, value));
        }
        // Folders private to the copy, relative to the prefix; the log and html/live and html/keys
        // folders are always included.
        var privateDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "logs", "html/live", "html/keys" };
        var generated = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var reads = new List<ReadDependency>();
        var generatedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var hasVariableReads = false;
        // Set when an include glob matched nothing, so an empty placeholder file is added to the
        // output.
        var needsEmptyInclude = false;
        // Caches tokenized directives per file, so a file is tokenized once however often it is
        // visited.
        var scanned = new Dictionary<string, List<Directive>>(StringComparer.OrdinalIgnoreCase);
        // Files with their directives in visit order, carrying absolute contexts; the later path
        // passes iterate this list.
        var parsed = new List<KeyValuePair<string, List<Directive>>>();
        // Depth-first include walk: checks each directive of a file against the manual-migration
        // rules, then rewrites each include token to explicit quoted paths and recurses into every
        // match.
        void ScanFile(string file, string[] parentContext, int depth)
        {
            static bool Glob(string pattern, string value)
            {
                var patternParts = pattern.Split('/');
                var valueParts = value.Split('/');
                return patternParts.Length == valueParts.Length && patternParts.Zip(valueParts).All(pair =>
                    System.IO.Enumeration.FileSystemName.MatchesSimpleExpression(pair.First, pair.Second, ignoreCase: true));
            }
            if (depth > 32) throw new IOException("Migration include depth exceeds its limit.");
            if (visiting.Contains(file)) throw new IOException("Recursive migration includes require manual migration.");
            // The same file reached under two different block contexts is refused, because its
            // edits could not suit both.
            if (contexts.TryGetValue(file, out var previousContext) && !previousContext.SequenceEqual(parentContext))
                throw new IOException("An include reused in different contexts requires manual migration.");
            contexts[file] = parentContext;
            // A repeat visit in the same context returns early, before the file is pushed onto the
            // include stack.
            if (!visited.Add(file + '\0' + string.Join('\0', parentContext))) return;
            if (visited.Count > 10000) throw new IOException("Too many migration include contexts.");
            visiting.Add(file);
            if (!scanned.TryGetValue(file, out var directives)) scanned[file] = directives = Scan(files[file]);
            // Prefixes each directive's context with the including directive's context, so a
            // server block inside a file included from http gets ["http", "server"].
            var absoluteDirectives = directives.Select(row => row with { Context = [.. parentContext, .. row.Context] }).ToList();
            parsed.Add(new(file, absoluteDirectives));
            foreach (var row in absoluteDirectives)
            {
                // Rows inside map, types and similar blocks are data, so only include is checked
                // there.
                if (row.Name != "include" && row.Context.Any(block => DataBlocks.Contains(block))) continue;
                if (row.IsBlock && !ConfigurationBlocks.Contains(row.Name) && !DataBlocks.Contains(row.Name))
                    throw new IOException("Unsupported configuration blocks require manual migration.");
                if (row.Name == "load_module" || row.Name.StartsWith("exec", StringComparison.Ordinal)
                    || row.Name.Contains("lua", StringComparison.Ordinal) || row.Name.StartsWith("perl", StringComparison.Ordinal)
                    || row.Name == "ssl_engine" || row.Name.EndsWith("ssl_conf_command", StringComparison.Ordinal))
                    throw new IOException("Custom modules or executable hooks require manual migration.");
                // Store directives are allowed only in the exact form "off".
                if (row.Name is "proxy_store" or "fastcgi_store" or "uwsgi_store" or "scgi_store")
                    if (row.Arguments.Count != 1 || row.Arguments[0].Value != "off")
                        throw new IOException("Custom upstream storage requires manual migration.");
                if (row.Name == "env" && row.Arguments.Count > 0)
                {
                    // Only the variable name before '=' is checked, so "NAME=value" is tested as
                    // "NAME".
                    var variable = row.Arguments[0].Value.Split('=')[0];
                    // The directive is refused when the name is among those returned by
                    // RtmpService.ManagedCryptoVariables.
                    if (RtmpService.ManagedCryptoVariables([variable]).Contains(variable, StringComparer.OrdinalIgnoreCase))
                        throw new IOException("Explicit OpenSSL environment directives require manual migration.");
                }
                if (row.Name != "include") continue;
                if (row.Arguments.Count != 1) throw new IOException("Invalid migration include directive.");
                var token = row.Arguments[0];
                var resolved = ResolvePath(token.Value, confPrefix);
                if (!Within(resolved, sourcePrefix))
                    throw new IOException("Includes outside the original server folder require manual migration.");
                // The path relative to the source prefix is what Glob matches against the file
                // keys.
                var relative = Path.GetRelativePath(sourcePrefix, resolved).Replace('\\', '/');
                var parts = relative.Split('/');
                // Only a single '*' in the last segment is supported, which keeps matching within
                // Glob's per-segment rules.
                if (relative.IndexOfAny(['?', '[', ']']) >= 0
                    || parts.SkipLast(1).Any(part => part.Contains('*'))
                    || parts[^1].Count(ch => ch == '*') > 1)
                    throw new IOException("This include pattern requires manual migration.");
                var matches = files.Keys.Where(name => Glob(relative, name)).Order(StringComparer.Ordinal).ToArray();
                // Without wildcards the include names one exact file, which must be present among
                // the inputs.
                if (matches.Length == 0 && relative.IndexOfAny(['*', '?', '[']) < 0)
                    throw new IOException("A required included config is absent from the migration copy.");
                if (matches.Length == 0)
                {
                    // The placeholder name must not clash with a real input, because the output
                    // adds it.
                    if (files.ContainsKey("conf/.lantanix-migration-empty.conf")) throw new IOException("Reserved migration include already exists.");
                    needsEmptyInclude = true;
                    // A glob with no matches is pointed at the empty placeholder, keeping the
                    // include valid with no content.
                    Edit(file, token, Path.Combine(targetPrefix, "conf/.lantanix-migration-empty.conf").Replace('\\', '/'));
                }
                else EditRaw(file, token, string.Join("; include ", matches.Select(match => '"' + Mirror(Path.Combine(sourcePrefix, match)) + '"')));
                // Recursion passes the include directive's own absolute context.
                foreach (var included in matches) ScanFile(included, row.Context, depth + 1);
            }
            visiting.Remove(file);
        }
        // The path passes below rely on parsed, so the scan must run first.
        ScanFile("conf/nginx.conf", [], 0);
        // A conservative validator-pass catalog of documented writable nginx/RTMP paths.
        foreach (var (file, directives) in parsed)
            foreach (var row in directives)
            {
                // Skips rows nested in data or unlisted blocks, and rows with no argument.
                if (row.Context.Any(block => !ConfigurationBlocks.Contains(block)) || row.Arguments.Count == 0) continue;
                var token = row.Arguments[0];
                if (row.Name is "pid" or "lock_file" or "working_directory")
                {
                    if (row.Context.Length != 0) throw new IOException("Invalid core write-path context.");
                    // pid and lock_file become relative values under the copy's logs folder;
                    // working_directory becomes the target prefix, which is never within the
                    // source.
                    var replacement = row.Name switch { "pid" => "logs/nginx.pid", "lock_file" => "logs/nginx.lock", _ => Mirror(targetPrefix) };
                    Edit(file, token, replacement);
                }
                else if (row.Name is "error_log" or "access_log")
                {
                    // off and stderr name no file.
                    if (token.Value is "off" or "stderr") continue;
                    if (token.Value.StartsWith("syslog:", StringComparison.Ordinal))
                        throw new IOException("External syslog destinations require manual migration before validation.");
                    var resolved = ResolvePath(token.Value, sourcePrefix);
                    if (!Within(resolved, sourcePrefix))
                        throw new IOException("External log paths require manual migration.");
                    generatedPaths.Add(resolved);
                    // A log such as "logs/access.log" adds the folder "logs"; a log directly under
                    // the prefix yields an empty name and adds nothing.
                    var logDirectory = Path.GetDirectoryName(Path.GetRelativePath(sourcePrefix, resolved).Replace('\\', '/'));
                    if (!string.IsNullOrEmpty(logDirectory)) privateDirectories.Add(logDirectory.Replace('\\', '/'));
                    Edit(file, token, Mirror(resolved));
                }
                else if (DataPaths.Contains(row.Name))
                {
                    // These keywords are refused here rather than resolved as paths.
                    if (token.Value is "off" or "all") throw new IOException("Invalid writable filesystem path.");
                    var resolved = ResolvePath(token.Value, sourcePrefix);
                    if (!Within(resolved, sourcePrefix))
                        throw new IOException("Writable paths outside the original server folder require manual migration.");
                    var mapped = Mirror(resolved);
                    // Recorded so that a read path naming the same location reuses this mapping in
                    // the next pass.
                    generated[resolved] = mapped;
                    generatedPaths.Add(resolved);
                    privateDirectories.Add(Path.GetRelativePath(sourcePrefix, resolved).Replace('\\', '/'));
                    Edit(file, token, mapped);
                }
            }
        foreach (var (file, directives) in parsed)
            foreach (var row in directives)
                if (!row.Context.Any(block => !ConfigurationBlocks.Contains(block))
                    && row.Arguments.Count > 0 && ReadPaths.Contains(row.Name))
                {
                    var token = row.Arguments[0];
                    // A variable path cannot be resolved, so it is only flagged in the result.
                    if (token.Value.Contains('$')) { hasVariableReads = true; continue; }
                    if (token.Value.StartsWith("engine:", StringComparison.Ordinal) || token.Value.StartsWith("store:", StringComparison.Ordinal))
                        throw new IOException("External certificate engines/stores require manual migration.");
                    // Names containing "ssl_", which also covers the proxy_ssl_ and uwsgi_ssl_
                    // forms, and auth_basic_user_file resolve against the conf folder; root and
                    // alias resolve against the prefix.
                    var read = ResolvePath(token.Value, row.Name.Contains("ssl_", StringComparison.Ordinal) || row.Name == "auth_basic_user_file" ? confPrefix : sourcePrefix);
                    // Every read is reported, including paths outside the source prefix that are
                    // left unedited.
                    reads.Add(new(read, row.Name is "root" or "alias"));
                    if (generated.TryGetValue(read, out var generatedMapping))
                        Edit(file, token, generatedMapping);
                    else if (Within(read, sourcePrefix)) Edit(file, token, Mirror(read));
                }
        // Starts from the inputs, so files without edits pass through unchanged.
        var result = new Dictionary<string, string>(files, StringComparer.OrdinalIgnoreCase);
        if (needsEmptyInclude) result.Add("conf/.lantanix-migration-empty.conf", "");
        foreach (var (file, fileEdits) in edits)
        {
            var updated = result[file];
            var end = updated.Length;
            // Applying edits from the highest offset down keeps the lower offsets valid; end holds
            // the previous start, so spans (15,25) then (10,20) fail because 20 > 15.
            foreach (var replacement in fileEdits.OrderByDescending(edit => edit.Start))
            {
                if (replacement.End > end) throw new IOException("Overlapping migration config edits.");
                updated = updated[..replacement.Start] + replacement.Value + updated[replacement.End..];
                end = replacement.Start;
            }
            result[file] = updated;
        }
        // ChangedFiles lists only files with edits, not the placeholder include.
        return new(result, [.. edits.Keys.Order(StringComparer.Ordinal)], [.. privateDirectories.Order(StringComparer.Ordinal)],
            [.. reads.Distinct()], [.. generatedPaths.Order(StringComparer.Ordinal)], hasVariableReads);
    }

    /// <summary>
    /// Returns the raw argument of each include directive in the text, throwing when an include has
    /// a block or does not have exactly one argument.
    /// </summary>
    internal static IReadOnlyList<string> IncludePatterns(string text)
        => Scan(text).Where(row => row.Name == "include").Select(row =>
            row.IsBlock || row.Arguments.Count != 1
                ? throw new IOException("Invalid migration include directive.")
                : row.Arguments[0].Value).ToArray();

    /// <summary>
    /// Accepts only '/'-separated relative names without a colon and without empty, ".", ".." or
    /// trailing-space or trailing-dot segments or wildcard characters; "conf/nginx.conf" passes and
    /// "conf//a" does not.
    /// </summary>
    private static bool SafeRelative(string path) => !string.IsNullOrEmpty(path) && !path.Contains('\\') && !path.Contains(':')
        && !path.Split('/').Any(part => part is "" or "." or ".."
            || part.EndsWith(' ') || part.EndsWith('.') || part.IndexOfAny(['*', '?', '"', '<', '>', '|']) >= 0);

    /// <summary>
    /// An absolute value ignores relativeBase; a relative one is combined with it and normalised,
    /// so ".." segments collapse before callers apply Within.
    /// </summary>
    internal static string ResolvePath(string value, string relativeBase)
    {
        if (value.Contains('$')) throw new IOException("Variable filesystem paths require manual migration.");
        return Path.GetFullPath(value.Replace('/', Path.DirectorySeparatorChar), relativeBase);
    }

    /// <summary>
    /// Start and End are text offsets of the whole token, including any quotes, so an edit replaces
    /// the full quoted form.
    /// </summary>
    private sealed record Token(string Value, int Start, int End);
    /// <summary>
    /// Context lists the enclosing block names, outermost first.
    /// </summary>
    private sealed record Directive(string Name, List<Token> Arguments, string[] Context, bool IsBlock);
    /// <summary>
    /// Tokenizes nginx config text into directives, tracking the open block stack; a directive ends
    /// at ';' or '{', and '{' pushes its name as context.
    /// </summary>
    private static List<Directive> Scan(string text)
    {
        var result = new List<Directive>();
        var blocks = new List<string>();
        var current = new List<Token>();
        for (var i = 0; i < text.Length;)
        {
            var ch = text[i];
            if (Space(ch)) { i++; continue; }
            // A comment runs to the end of the line; the newline is skipped as whitespace on the
            // next pass.
            if (ch == '#') while (i < text.Length && text[i] != '\n') i++;
            else if (ch is ';' or '{' or '}')
            {
                if (ch == '}')
                {
                    // A closing brace must end a block, with no unterminated directive pending.
                    if (current.Count != 0 || blocks.Count == 0) throw new IOException("Unbalanced migration configuration.");
                    blocks.RemoveAt(blocks.Count - 1);
                }
                else
                {
                    if (current.Count == 0) throw new IOException("Empty migration directive.");
                    result.Add(new(current[0].Value, current.Skip(1).ToList(), blocks.ToArray(), ch == '{'));
                    if (ch == '{') blocks.Add(current[0].Value);
                    current = [];
                }
                i++;
            }
            else
            {
                var start = i;
                var value = new StringBuilder();
                var quote = ch is '"' or '\'' ? text[i++] : '\0';
                var closed = quote == '\0';
                while (i < text.Length)
                {
                    ch = text[i];
                    if (ch == '\\')
                    {
                        if (++i >= text.Length) throw new IOException("Incomplete config escape.");
                        var escaped = text[i++];
                        // Escapes other than quotes, backslash, n, r and t keep their backslash,
                        // so "\d" stays as two characters.
                        if (escaped is not ('"' or '\'' or '\\' or 'n' or 'r' or 't')) value.Append('\\');
                        value.Append(escaped switch { 'n' => '\n', 'r' => '\r', 't' => '\t', _ => escaped });
                    }
                    else if (quote != '\0') { i++; if (ch == quote) { closed = true; break; } value.Append(ch); }
                    else if (ch == '$' && i + 1 < text.Length && text[i + 1] == '{') { value.Append("${"); i += 2; }
                    else if (Space(ch) || ch is ';' or '{') break;
                    else { value.Append(ch); i++; }
                }
                if (!closed) throw new IOException("Unclosed config quote.");
                // After a closing quote only whitespace, ')', ';', '{' or end of text may follow.
                if (quote != '\0' && i < text.Length && !Space(text[i]) && text[i] is not (')' or ';' or '{'))
                    throw new IOException("Unexpected text after a quoted config token.");
                // End is the index just past the token, after the closing quote when there is one.
                current.Add(new(value.ToString(), start, i));
            }
        }
        // Text ending inside a directive or an open block is refused.
        if (current.Count != 0 || blocks.Count != 0) throw new IOException("Incomplete migration configuration.");
        return result;
    }
    private static bool Space(char ch) => ch is ' ' or '\t' or '\r' or '\n' or '\v' or '\f';
}
