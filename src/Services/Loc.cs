/*
 * Serves the interface text in two languages through one shared instance. The indexer reads the
 * French table when Language is French and the English table otherwise; an unknown key comes back
 * unchanged. Format runs string.Format over the looked-up template. Changing Language raises
 * PropertyChanged with an empty property name, which WPF reads as "every property changed", so
 * each indexer binding reads its text again.
 */
using System.ComponentModel;

namespace CopyMoveTool.Services;

/// <summary>
/// Source de liaison des textes de l'UI. Chaque vue colle <c>{Binding [Cle], Source={x:Static serv:Loc.Current}}</c>.
/// Le code-behind pousse les messages d'état (début/fin de copie, erreurs…) déjà résolus dans la langue courante.
/// </summary>
public class Loc : INotifyPropertyChanged
{
    /// <summary>
    /// Lookup uses the default case-sensitive comparer: "checkall" is not found and is shown as
    /// "checkall". Keys ending in Format hold {0}/{1} placeholders that the caller fills through
    /// Format. For example, Format("ScanCountFormat", 3, 12) gives "3 dossier(s), 12 fichier(s)".
    /// Passing fewer arguments than placeholders makes string.Format throw FormatException.
    /// </summary>
    private static readonly Dictionary<string, string> Fr = new()
    {
        ["EngineReady"] = "MOTEUR ROBOCOPY • PRÊT",
        ["ThroughputChartTitle"] = "DÉBIT EN TEMPS RÉEL",
        ["About"] = "À propos",
        ["Subtitle"] = "Choisis un dossier source, coche ce que tu veux transférer, puis copie ou déplace via robocopy.",
        ["SourceLabel"] = "DOSSIER SOURCE",
        ["DestinationLabel"] = "DOSSIER DESTINATION",
        ["Browse"] = "Parcourir...",
        ["Load"] = "Charger",
        ["SelectionLabel"] = "SÉLECTION",
        ["CheckAll"] = "Tout cocher",
        ["UncheckAll"] = "Tout décocher",
        ["EmptyTreeText"] = "Choisis un dossier source puis clique sur « Charger ».",
        ["ScanningTitle"] = "Analyse en cours...",
        ["ScanCountFormat"] = "{0} dossier(s), {1} fichier(s)",
        ["ActiveTransfersLabel"] = "FICHIERS EN COURS",
        ["NoActiveTransfers"] = "Rien en cours.",
        ["DetailedLogLabel"] = "JOURNAL DÉTAILLÉ",
        ["StatusReady"] = "Prêt.",
        ["Pause"] = "Pause",
        ["Resume"] = "Reprendre",
        ["Stop"] = "Arrêter",
        ["Copy"] = "Copier",
        ["Move"] = "Déplacer",
        ["ChooseSourceDialogTitle"] = "Choisir le dossier source",
        ["ChooseDestinationDialogTitle"] = "Choisir le dossier destination",
        ["MsgInvalidSource"] = "Choisis d'abord un dossier source valide.",
        ["MissingFolderTitle"] = "Dossier manquant",
        ["MsgInvalidDestination"] = "Choisis d'abord un dossier destination.",
        ["MsgLoadTreeFirst"] = "Charge d'abord l'arborescence source (bouton « Charger »).",
        ["NothingToCopyTitle"] = "Rien à copier",
        ["MsgSamePaths"] = "La source et la destination sont identiques.",
        ["SamePathsTitle"] = "Chemins identiques",
        ["MsgNothingChecked"] = "Aucun élément coché : rien à faire.",
        ["NothingToDoTitle"] = "Rien à faire",
        ["MsgConfirmMove"] = "Déplacer va COPIER les éléments cochés vers la destination PUIS les SUPPRIMER de la source. Cette action est irréversible.\n\nContinuer ?",
        ["ConfirmMoveTitle"] = "Confirmer le déplacement",
        ["StatusLoadingTree"] = "Chargement de l'arborescence...",
        ["StatusFoundItemsFormat"] = "{0} élément(s) trouvé(s), tous cochés par défaut.",
        ["MsgLoadTreeErrorFormat"] = "Impossible de charger le dossier : {0}",
        ["ErrorTitle"] = "Erreur",
        ["StatusMoving"] = "Déplacement en cours...",
        ["StatusCopying"] = "Copie en cours...",
        ["StatusPaused"] = "En pause.",
        ["SpeedPaused"] = "En pause",
        ["StatusFinishedFormat"] = "Terminé : {0} fichier(s) traité(s) sur {1} opération(s).",
        ["StatusFinishedWithErrors"] = "Terminé avec des erreurs — voir le journal.",
        ["StatusCancelled"] = "Annulé.",
        ["StatusFailed"] = "Échec — voir le journal.",
        ["LogFailurePrefixFormat"] = "--- ÉCHEC : {0} ---",
        ["EtaRemainingFormat"] = "Temps restant : {0}",
        ["ProgressCountFormat"] = "{0} / {1} fichier(s)",
        ["AboutVersionFormat"] = "Version {0}",
        ["AboutChangelogTitleFormat"] = "NOUVEAUTÉS — VERSION {0}",
        ["Close"] = "Fermer",
        ["ChangelogAutoUpdate"] = "Mise à jour automatique : RaldavioCopy vérifie s'il existe une nouvelle version et propose de l'installer en un clic.",
        ["UpdateNow"] = "Mettre à jour",
        ["CheckForUpdate"] = "Vérifier les mises à jour",
        ["UpdatesTitle"] = "RaldavioCopy",
        ["UpdateAvailableFormat"] = "Une mise à jour est disponible (v{0}).",
        ["UpdateCheckingText"] = "Vérification en cours...",
        ["UpdateDownloadingText"] = "Téléchargement de la mise à jour...",
        ["UpdateUpToDateFormat"] = "Tu utilises déjà la dernière version (v{0}).",
        ["UpdateFailedFormat"] = "Échec de la mise à jour : {0}",
    };

    /// <summary>
    /// Read for every Language value other than French. It should carry the same keys as the French
    /// table; a key missing from either table shows the raw key only while that language is active.
    /// </summary>
    private static readonly Dictionary<string, string> En = new()
    {
        ["EngineReady"] = "ROBOCOPY ENGINE • READY",
        ["ThroughputChartTitle"] = "LIVE THROUGHPUT",
        ["About"] = "About",
        ["Subtitle"] = "Choose a source folder, check what you want to transfer, then copy or move it via robocopy.",
        ["SourceLabel"] = "SOURCE FOLDER",
        ["DestinationLabel"] = "DESTINATION FOLDER",
        ["Browse"] = "Browse...",
        ["Load"] = "Load",
        ["SelectionLabel"] = "SELECTION",
        ["CheckAll"] = "Check all",
        ["UncheckAll"] = "Uncheck all",
        ["EmptyTreeText"] = "Choose a source folder, then click \"Load\".",
        ["ScanningTitle"] = "Scanning...",
        ["ScanCountFormat"] = "{0} folder(s), {1} file(s)",
        ["ActiveTransfersLabel"] = "FILES IN PROGRESS",
        ["NoActiveTransfers"] = "Nothing in progress.",
        ["DetailedLogLabel"] = "DETAILED LOG",
        ["StatusReady"] = "Ready.",
        ["Pause"] = "Pause",
        ["Resume"] = "Resume",
        ["Stop"] = "Stop",
        ["Copy"] = "Copy",
        ["Move"] = "Move",
        ["ChooseSourceDialogTitle"] = "Choose the source folder",
        ["ChooseDestinationDialogTitle"] = "Choose the destination folder",
        ["MsgInvalidSource"] = "Choose a valid source folder first.",
        ["MissingFolderTitle"] = "Missing folder",
        ["MsgInvalidDestination"] = "Choose a destination folder first.",
        ["MsgLoadTreeFirst"] = "Load the source tree first (\"Load\" button).",
        ["NothingToCopyTitle"] = "Nothing to copy",
        ["MsgSamePaths"] = "The source and destination are the same.",
        ["SamePathsTitle"] = "Identical paths",
        ["MsgNothingChecked"] = "Nothing checked: nothing to do.",
        ["NothingToDoTitle"] = "Nothing to do",
        ["MsgConfirmMove"] = "Move will COPY the checked items to the destination, THEN DELETE them from the source. This action is irreversible.\n\nContinue?",
        ["ConfirmMoveTitle"] = "Confirm the move",
        ["StatusLoadingTree"] = "Loading the tree...",
        ["StatusFoundItemsFormat"] = "{0} item(s) found, all checked by default.",
        ["MsgLoadTreeErrorFormat"] = "Could not load the folder: {0}",
        ["ErrorTitle"] = "Error",
        ["StatusMoving"] = "Moving in progress...",
        ["StatusCopying"] = "Copying in progress...",
        ["StatusPaused"] = "Paused.",
        ["SpeedPaused"] = "Paused",
        ["StatusFinishedFormat"] = "Done: {0} file(s) processed across {1} operation(s).",
        ["StatusFinishedWithErrors"] = "Finished with errors — see the log.",
        ["StatusCancelled"] = "Cancelled.",
        ["StatusFailed"] = "Failed — see the log.",
        ["LogFailurePrefixFormat"] = "--- FAILED: {0} ---",
        ["EtaRemainingFormat"] = "Time remaining: {0}",
        ["ProgressCountFormat"] = "{0} / {1} file(s)",
        ["AboutVersionFormat"] = "Version {0}",
        ["AboutChangelogTitleFormat"] = "WHAT'S NEW — VERSION {0}",
        ["Close"] = "Close",
        ["ChangelogAutoUpdate"] = "Automatic updates: RaldavioCopy checks for a new version and offers to install it in one click.",
        ["UpdateNow"] = "Update now",
        ["CheckForUpdate"] = "Check for updates",
        ["UpdatesTitle"] = "RaldavioCopy",
        ["UpdateAvailableFormat"] = "An update is available (v{0}).",
        ["UpdateCheckingText"] = "Checking...",
        ["UpdateDownloadingText"] = "Downloading the update...",
        ["UpdateUpToDateFormat"] = "You're already on the latest version (v{0}).",
        ["UpdateFailedFormat"] = "Update failed: {0}",
    };

    /// <summary>
    /// The single instance is created once when the type is initialised and cannot be replaced.
    /// Every view that binds to it therefore follows the same Language change.
    /// </summary>
    public static Loc Current { get; } = new();

    /// <summary>
    /// French is the default, so the French table is used until Language is first set.
    /// </summary>
    private AppLanguage _language = AppLanguage.French;
    public AppLanguage Language
    {
        get => _language;
        set
        {
            // Assigning the language that is already active returns early, so bound views are not
            // refreshed for nothing.
            if (_language == value) return;
            // The field is stored before the event is raised, so bindings that read the indexer
            // again during the notification get the new table.
            _language = value;
            // Déclenche le re-binding de tous les {Binding [Cle]}.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        }
    }

    /// <summary>Indexeur principal : une clé sans traduction associée est renvoyée telle quelle.</summary>
    public string this[string key] =>
        (_language == AppLanguage.French ? Fr : En).TryGetValue(key, out string? value) ? value : key;

    /// <summary>Raccourci pour les messages formatés.</summary>
    public string Format(string key, params object[] args) => string.Format(this[key], args);

    /// <summary>
    /// Raised only by the Language setter, and always with an empty name. Format and the indexer
    /// raise nothing.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;
}
