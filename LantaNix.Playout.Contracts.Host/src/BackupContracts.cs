namespace LantaNix.Playout.Contracts.Host;

/// <summary>
/// Réponse à la création d'une sauvegarde playout : chemin, taille et date
/// du fichier produit.
/// </summary>
/// <param name="Path">Chemin absolu vers le fichier backup produit</param>
/// <param name="SizeBytes">Taille du fichier backup en octets</param>
/// <param name="CreatedAt">Date de création du backup</param>
public sealed record CreatePlayoutBackupResponse(
    string Path,
    long SizeBytes,
    string CreatedAt);

/// <summary>
/// Demande de restauration (ou de simple inspection) d'un fichier backup.
/// </summary>
/// <param name="BackupPath">Chemin absolu vers le fichier backup choisi</param>
/// <param name="Inspect">True pour validation seule, sans restaurer</param>
public sealed record RestorePlayoutBackupRequest(
    string BackupPath,
    bool Inspect = false);

/// <summary>
/// Réponse de la commande restore, qu'elle ait restauré ou seulement
/// inspecté le fichier.
/// </summary>
/// <param name="Restored">True si la restauration a réellement eu lieu</param>
/// <param name="CanBeRestored">True si le fichier est valide pour ce produit</param>
/// <param name="SchemaVersion">Version du schéma embarquée dans le backup</param>
/// <param name="ChannelCount">Nombre de canaux dans le backup</param>
/// <param name="SizeBytes">Taille du fichier backup</param>
/// <param name="RejectionCode">Code de rejet si non restaurable</param>
/// <param name="RejectionDetail">Texte lisible affiché à l’utilisateur</param>
public sealed record RestorePlayoutBackupResponse(
    bool Restored,
    bool CanBeRestored,
    int SchemaVersion,
    int ChannelCount,
    long SizeBytes,
    string? RejectionCode,
    string? RejectionDetail);
