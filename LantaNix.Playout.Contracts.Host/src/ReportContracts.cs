namespace LantaNix.Playout.Contracts.Host;

/// <summary>
/// Agrégation par bloc de programme : nombre d'occurrences prévues,
/// livrées et manquées.
/// </summary>
/// <param name="Name">Nom du bloc</param>
/// <param name="Category">Catégorie de contenu</param>
/// <param name="IsAdvertising">True si le bloc est de la pub</param>
/// <param name="Total">Nombre d’occurrences prévues sur la fenêtre</param>
/// <param name="Delivered">Nombre d’occurrences effectivement passées à l’antenne</param>
/// <param name="Missed">Nombre d’occurrences manquées</param>
/// <param name="FirstStartedAt">Première occurrence livrée — null si encore jamais passé</param>
public sealed record PlayoutBlockSummaryDto(
    string Name,
    string Category,
    bool IsAdvertising,
    int Total,
    int Delivered,
    int Missed,
    string? FirstStartedAt);

/// <summary>
/// Ligne d’export tabulé — une entrée par event.
/// </summary>
/// <param name="BroadcastDate">Date de diffusion</param>
/// <param name="Kind">Type d'event</param>
/// <param name="PlannedAt">Heure planifiée</param>
/// <param name="StartedAt">Heure d’exécution réelle, null si manqué</param>
/// <param name="Duration">Durée planifiée</param>
/// <param name="Title">Titre du contenu</param>
/// <param name="Block">Bloc programme associé</param>
/// <param name="Result">Résultat de la diffusion</param>
/// <param name="Layers">Descriptif des layers</param>
/// <param name="Source">Source du contenu</param>
/// <param name="Note">Note optionnelle</param>
public sealed record PlayoutExportRowDto(
    string BroadcastDate,
    string Kind,
    string PlannedAt,
    string? StartedAt,
    string Duration,
    string Title,
    string Block,
    string Result,
    string Layers,
    string Source,
    string? Note);
