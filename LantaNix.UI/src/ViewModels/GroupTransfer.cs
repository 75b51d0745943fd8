using System.Text.Json;
using LantaNix.Core.Abstractions.Services;
using LantaNix.Modules.Sdk;

namespace LantaNix.UI.ViewModels;

/// <summary>
/// Group JSON as it crosses the machine boundary: the group module with its modules nested,
/// so one export is one file. Reading it back also understands a bare module's JSON, because
/// that is what the UI exported before, and a file made like that is still a file people have.
/// </summary>
public static class GroupTransfer
{
  /// <summary>What an exported group says it is, so a stray module JSON read as a group and a
  /// file someone typed by hand fail for different reasons.</summary>
  public const string FileKind = "lantanix-group";

  /// <summary>The format version.</summary>
  public const int FileVersion = 1;

  /// <summary>
  /// Indentation is only for people reading the exported file; reading is case-insensitive, so
  /// files edited by hand with other casing still load.
  /// </summary>
  private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };
  private static readonly JsonSerializerOptions ReadOptions = new() { PropertyNameCaseInsensitive = true };

  /// <summary>JSON for a group with its modules nested.</summary>
  /// <param name="group">The group container.</param>
  /// <param name="modules">The modules to nest; groups among them are skipped.</param>
  /// <returns>Pretty-printed group JSON.</returns>
  public static string Export(ModuleModel group, IEnumerable<ModuleModel> modules)
  {
    // Groups among the modules are left out, so an export is always one level deep and a group
    // never nests another group.
    var document = new GroupFile
    {
      Group = ItemsViewModel.SerializeModule(group),
      Modules = [.. modules.Where(m => !m.IsGroup).Select(ItemsViewModel.SerializeModule)]
    };
    return JsonSerializer.Serialize(document, WriteOptions);
  }

  /// <summary>Reads a group file, or one bare module called a file of one.</summary>
  /// <param name="json">The file's text.</param>
  /// <param name="importedSuffix">Appended to the group's name, or to a bare module's.</param>
  /// <returns>The group and its modules, or null when the JSON is not a group that can be read.</returns>
  public static Batch? Parse(string json, string importedSuffix)
  {
    var document = JsonSerializer.Deserialize<GroupFile>(json, ReadOptions);
    // A file counts as a group file only when it has the exact kind string and a group; Version is
    // not checked here.
    if (document is { Kind: FileKind, Group: not null })
    {
      // On a group import only the group's name gets the suffix, and the module names stay as they
      // were exported.
      return Fresh(document.Group, document.Modules, importedSuffix, "");
    }

    // Falling back to the bare module form parses the same text a second time. A snapshot with no
    // type, or one that is itself a group, gives null.
    var snapshot = JsonSerializer.Deserialize<ModuleSnapshot>(json, ReadOptions);
    return snapshot is null || string.IsNullOrEmpty(snapshot.Type) || snapshot.Type == "group"
      ? null
      : Fresh(null, [snapshot], "", importedSuffix);
  }

  /// <summary>A live group copied to be edited on its own, every identifier new so the copy cannot be mistaken for the original.</summary>
  /// <param name="group">The group container.</param>
  /// <param name="modules">The modules to copy; groups among them are skipped.</param>
  /// <param name="groupSuffix">Appended to the group's name.</param>
  /// <returns>The copy.</returns>
  public static Batch Clone(ModuleModel group, IEnumerable<ModuleModel> modules, string groupSuffix) =>
    Fresh(ItemsViewModel.SerializeModule(group), modules.Where(m => !m.IsGroup).Select(ItemsViewModel.SerializeModule), groupSuffix, "");

  private static Batch Fresh(ModuleSnapshot? group, IEnumerable<ModuleSnapshot> modules, string groupSuffix, string moduleSuffix)
  {
    // Restore gives every module a new id, so child links are rebuilt from scratch below and never
    // copied from the snapshot.
    var root = group is null ? null : Restore(group);
    if (root is not null)
    {
      root.Type = "group";
      root.Name += groupSuffix;
      // The root is forced to be a group at the top level, whatever the snapshot said.
      root.GroupId = "";
      root.ChildModuleIds.Clear();
      root.Children.Clear();
    }

    var restored = new List<ModuleModel>();
    foreach (var snapshot in modules)
    {
      // Snapshots with no type, or that are nested groups, are dropped silently, so the batch can
      // hold fewer modules than the file listed.
      if (string.IsNullOrEmpty(snapshot.Type) || snapshot.Type == "group")
      {
        continue;
      }

      var module = Restore(snapshot);
      module.Name += moduleSuffix;
      // With no root, which is the bare module case, the module is left ungrouped.
      module.GroupId = root?.Id ?? "";
      module.ChildModuleIds.Clear();
      restored.Add(module);
      root?.ChildModuleIds.Add(module.Id);
    }

    return new Batch(root, restored);
  }

  private static ModuleModel Restore(ModuleSnapshot snapshot)
  {
    var module = ItemsViewModel.DeserializeModule(snapshot);
    // A new id is taken before anything else can refer to the module, so an import never clashes
    // with the module it was copied from.
    module.Id = Guid.NewGuid().ToString("N");
    // Run state is reset so a copy or an import never starts by itself or carries over another
    // instance's restarts, licence block or output.
    module.Status = "stopped";
    module.IsAutostart = false;
    module.RestartCounter = 0;
    module.IsLicenseBlocked = false;
    module.ClearProcessOutput();
    return module;
  }

  /// <summary>What the file says it is, in the shape the document format writes it.</summary>
  public sealed class GroupFile
  {
    /// <summary>The group's own module.</summary>
    public ModuleSnapshot? Group { get; set; }

    /// <summary>The format identifier; Export always writes <see cref="FileKind"/>.</summary>
    public string Kind { get; set; } = FileKind;

    /// <summary>The format version; Export always writes <see cref="FileVersion"/>.</summary>
    public int Version { get; set; } = FileVersion;

    /// <summary>The group's children.</summary>
    public List<ModuleSnapshot> Modules { get; set; } = [];
  }

  /// <summary>A group and its modules as read or copied.</summary>
  /// <param name="Group">The group container, or null for a bare module.</param>
  /// <param name="Modules">The group's modules.</param>
  public sealed record Batch(ModuleModel? Group, IReadOnlyList<ModuleModel> Modules)
  {
    /// <summary>How many modules the batch holds, the group counted.</summary>
    public int EntryCount => Modules.Count + (Group is null ? 0 : 1);
  }
}
