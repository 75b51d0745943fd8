/*
 * The short names in each enum share their long names' values, so either name parses to the same
 * member.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using LantaNix.Core.Abstractions.Models;

namespace LantaNix.Modules.BuiltIn.Transcoder.Templates;

public enum TranscoderTemplateCaptureMode
{
    FormSettings,
    RawCommand,
    Form = FormSettings,
    Raw = RawCommand
}

public enum TranscoderTemplateImportMode
{
    CreateCopies,
    UpdateMatchingIds,
    Copies = CreateCopies,
    UpdateById = UpdateMatchingIds
}
