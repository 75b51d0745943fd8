/*
 * Pairs a template file with its ETag, which may be null.
 */
namespace LantaNix.Modules.BuiltIn.Transcoder.Templates;

public sealed record TranscoderTemplateLibrary(
    TranscoderTemplateFile File,
    string? ETag);
