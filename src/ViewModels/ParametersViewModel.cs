/*
 * Holds the simulator settings the user edits (protocol, serial or TCP link, analyzer, simulation
 * source, scenarios, catalog versions and active test lines) and turns them into options and
 * requests for the simulation service. Changing a selection raises property-change notifications
 * for the flags computed from it, and changing the protocol also narrows the catalog version lists
 * to the versions that protocol supports. Commands open dialogs on the main window for scenario
 * banks, result-generation rules, realistic-simulation requests and the flag and encoded-result
 * stores, and write confirmed results back to the service or to storage. Settings round-trip
 * through an indented JSON profile; while a profile loads, IsLoadingProfile holds back the
 * protocol hook until every field is set. The test collection is shared by reference with the
 * service.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalriRel.Services;

namespace JalriRel.ViewModels;

public partial class ParametersViewModel : ObservableObject
{
    /// <summary>
    /// Same collection instance as Tests, set in the constructor, so both names see the same lines.
    /// </summary>
    public ObservableCollection<TestLineViewModel> ActiveTests { get; }
    public ObservableCollection<string> AvailableCatalogVersions { get; }
    public ObservableCollection<string> AvailableStatCatalogVersions { get; }
    /// <summary>
    /// Never null after construction: when no service is supplied, the constructor creates one over
    /// a new ResultCatalogManager.
    /// </summary>
    private readonly LisSimulationService _simulationService;

    /// <summary>
    /// Read straight from LisProtocolSpecs.Supported; ApplyProfilePayload checks an imported
    /// protocol against this same list.
    /// </summary>
    public IReadOnlyList<string> AvailableProtocols => LisProtocolSpecs.Supported;
    /// <summary>
    /// IsSerial becomes true only when the selected transport equals the first entry exactly, so
    /// this text, the selectedTransport default and OnSelectedTransportChanged must stay identical.
    /// </summary>
    public IReadOnlyList<string> AvailableTransports { get; } =
    [
        "Série (COM)",
        "TCP Serveur (5401-5408)"
    ];

    public IReadOnlyList<string> AvailableBaudRates { get; } =
    [
        "1200", "2400", "4800", "9600", "19200"
    ];

    public IReadOnlyList<string> AvailableDataBits { get; } =
    [
        "7", "8"
    ];

    public IReadOnlyList<string> AvailableStopBits { get; } =
    [
        "1", "2"
    ];

    public IReadOnlyList<string> AvailableParities { get; } =
    [
        "Aucune", "Paire", "Impaire"
    ];

    /// <summary>
    /// "S" with ASTM shows the confirm-response controls, and "P" with ASTM shows the
    /// stream-initial-request controls.
    /// </summary>
    public IReadOnlyList<string> AvailableInboundCommands { get; } =
    [
        "Q", "ACK", "NAK", "R", "S", "P"
    ];
    public IReadOnlyList<string> AvailableAnalyzers { get; } =
    [
        "GX3 PLUS",
        "AU2700PLUS",
        "VITROS 3600",
        "Compteur 5Diff",
        "Hématimètre",
        "Générique multi-paramètres"
    ];

    /// <summary>
    /// These texts are compared literally by the Is*Source properties and by
    /// ResolveSelectedAnalyzerProfileKey, so an edited entry must be changed there too.
    /// </summary>
    public IReadOnlyList<string> AvailableSimulationSources { get; } =
    [
        "Échantillons",
        "Codes-barres SID",
        "Réponses aléatoires",
        "Question multi-échantillons"
    ];
    public IReadOnlyList<string> AvailableSampleScenarios { get; } =
    [
        "Aucun",
        "Hyperbilirubinémie",
        "Lipémie",
        "Hémolyse",
        "Thrombopénie",
        "Lymphocytose (LGL)",
        "Hémodilution",
        "Interférences",
        "Inhibition (MESS)"
    ];

    /// <summary>
    /// "Aucun" means no scenario: ResolveSelectedPresenceIndicators then falls back to the captured
    /// PresenceIndicators line.
    /// </summary>
    public IReadOnlyList<string> AvailablePresenceIndicatorScenarios { get; } =
    [
        "Aucun",
        "Absence",
        "Insuffisance",
        "Volume insuffisant",
        "Bouchon cassé",
        "Parasites",
        "Contamination bactérienne",
        "Hémolyse",
        "Lipémie",
        "Ictère",
        "Farineux",
        "Volume excessif",
        "Coagulation",
        "RAS"
    ];

    public IReadOnlyList<string> AvailableDilutionScenarios { get; } =
    [
        "Aucun",
        "DI - Intensive",
        "DW - Faible"
    ];

    public IReadOnlyList<string> AvailableInstrumentErrorScenarios { get; } =
    [
        "Aucun",
        "Abiotique aléatoire",
        "Aléatoire"
    ];
    /// <summary>
    /// When true, an analyzer that has no profile key in the catalog still resolves to the
    /// "generic" overlay key in TryResolveOverlayProfileKey.
    /// </summary>
    public bool UseGenericSampleOverlay { get; set; } = true;

    // Ligne courante des IC : capturée à INITIALISATION_SESSION et réinjectée dans chaque
    // payload de résultat (un seul résultat aléatoire par session). Vide tant qu'aucune IC n'a été envoyée.
    public string PresenceIndicators { get; set; } = string.Empty;

    /// <summary>
    /// ASTM is the default, and ApplyProfilePayload also falls back to it when an imported protocol
    /// is not supported.
    /// </summary>
    [ObservableProperty]
    private string selectedProtocol = LisProtocolSpecs.AstmE1381;

    [ObservableProperty]
    private string selectedTransport = "Série (COM)";

    /// <summary>
    /// Not meant to be set on its own: OnSelectedTransportChanged keeps it in step with
    /// SelectedTransport.
    /// </summary>
    [ObservableProperty]
    private bool isSerial = true;

    [ObservableProperty]
    private string comPort = "COM8";

    [ObservableProperty]
    private string selectedBaudRate = "9600";

    [ObservableProperty]
    private string selectedDataBits = "8";

    [ObservableProperty]
    private string selectedStopBits = "1";

    [ObservableProperty]
    private string selectedParity = "Aucune";

    [ObservableProperty]
    private int tcpPort = 5404;

    [ObservableProperty]
    private string selectedInboundCommand = "Q";
    [ObservableProperty]
    private bool streamInitialRequestState;

    [ObservableProperty]
    private bool startSimulationTest = true;
    [ObservableProperty]
    private string selectedAnalyzer = "GX3 PLUS";

    [ObservableProperty]
    private string selectedSimulationSource = "Échantillons";
    [ObservableProperty]
    private string selectedSampleScenario = "Aucun";
    [ObservableProperty]
    private string selectedPresenceIndicatorScenario = "Aucun";
    [ObservableProperty]
    private string selectedDilutionScenario = "Aucun";
    [ObservableProperty]
    private string selectedInstrumentErrorScenario = "Aucun";

    [ObservableProperty]
    private string selectedServiceLabel = string.Empty;

    [ObservableProperty]
    private string scenarioClinical1 = string.Empty;
    [ObservableProperty]
    private string scenarioClinical2 = string.Empty;
    [ObservableProperty]
    private string scenarioClinical3 = string.Empty;

    [ObservableProperty]
    private string scenarioPrescriber1 = string.Empty;
    [ObservableProperty]
    private string scenarioPrescriber2 = string.Empty;
    [ObservableProperty]
    private string scenarioPrescriber3 = string.Empty;

    [ObservableProperty]
    private string scenarioService1 = string.Empty;
    [ObservableProperty]
    private string scenarioService2 = string.Empty;
    [ObservableProperty]
    private string scenarioService3 = string.Empty;

    [ObservableProperty]
    private string scenarioBirthDate1 = string.Empty;
    [ObservableProperty]
    private string scenarioBirthDate2 = string.Empty;
    [ObservableProperty]
    private string scenarioBirthDate3 = string.Empty;

    [ObservableProperty]
    private string confirmResponse = string.Empty;

    [ObservableProperty]
    private string sampleResponse = string.Empty;

    [ObservableProperty]
    private string barcodeSidResponse = string.Empty;

    [ObservableProperty]
    private string selectedCatalogVersion = string.Empty;

    [ObservableProperty]
    private string selectedStatCatalogVersion = string.Empty;
    [ObservableProperty]
    private string manualSampleBarcodeInput = string.Empty;
    [ObservableProperty]
    private bool simulateDisturbance;
    /// <summary>
    /// True only while ApplyProfilePayload assigns fields; during that time
    /// OnSelectedProtocolChanged returns at once.
    /// </summary>
    [ObservableProperty]
    private bool isLoadingProfile;
    /// <summary>
    /// Every set also raises HasApplyStatusMessage, so the view can hide the message area when the
    /// text is blank.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasApplyStatusMessage))]
    private string applyStatusMessage = string.Empty;

    public bool HasApplyStatusMessage => !string.IsNullOrWhiteSpace(ApplyStatusMessage);

    [ObservableProperty]
    private bool multiParamLowEnabled;

    /// <summary>
    /// Normal values are on by default; all four multi-parameter flags go to
    /// BuildResultGenerationScenario.
    /// </summary>
    [ObservableProperty]
    private bool multiParamNormalEnabled = true;

    [ObservableProperty]
    private bool multiParamHighEnabled;

    [ObservableProperty]
    private bool multiParamErrorEnabled;

    /// <summary>
    /// The Is*Source flags, ShowSampleScenarioControls and ShowMultiSampleGenerateAction are computed from
    /// SelectedSimulationSource, so the view has to be told they changed.
    /// </summary>
    partial void OnSelectedSimulationSourceChanged(string value)
    {
        OnPropertyChanged(nameof(IsCatalogSource));
        OnPropertyChanged(nameof(ShowSampleScenarioControls));
        OnPropertyChanged(nameof(IsRandomSource));
        OnPropertyChanged(nameof(IsBarcodeSidSource));
        OnPropertyChanged(nameof(IsMultiSampleSource));
        OnPropertyChanged(nameof(ShowMultiSampleGenerateAction));
    }
    /// <summary>
    /// Rebuilds the version lists before notifying, so the dependent properties are read against
    /// the new protocol's selection.
    /// </summary>
    partial void OnSelectedProtocolChanged(string value)
    {
        if (IsLoadingProfile)
        {
            return;
        }

        RebuildCatalogVersionOptions();
        OnPropertyChanged(nameof(IsAstmProtocolActive));
        OnPropertyChanged(nameof(ShowBatchControls));
        OnPropertyChanged(nameof(ShowConfirmResponseControls));
        OnPropertyChanged(nameof(ShowInboundCommandControls));
        OnPropertyChanged(nameof(ShowStreamInitialRequestControls));
        OnPropertyChanged(nameof(HasProtocolSupportIssue));
        OnPropertyChanged(nameof(ForcedCatalogVersion));
        OnPropertyChanged(nameof(ShowCatalogVersionPicker));
        OnPropertyChanged(nameof(SupportedCatalogVersionsLabel));
    }

    partial void OnStreamInitialRequestStateChanged(bool value) => OnPropertyChanged(nameof(ShowStreamInitialRequestControls));
    partial void OnSelectedAnalyzerChanged(string value) => OnPropertyChanged(nameof(ShowMultiSampleGenerateAction));
    /// <summary>
    /// Any transport text other than the exact serial entry, including null, sets IsSerial to
    /// false.
    /// </summary>
    partial void OnSelectedTransportChanged(string value) => IsSerial = value == "Série (COM)";

    public bool IsAstmProtocolActive => string.Equals(SelectedProtocol, LisProtocolSpecs.AstmE1381, StringComparison.Ordinal);
    public bool IsCatalogSource => string.Equals(SelectedSimulationSource, "Échantillons", StringComparison.Ordinal);
    public bool IsRandomSource => string.Equals(SelectedSimulationSource, "Réponses aléatoires", StringComparison.Ordinal);
    public bool IsBarcodeSidSource => string.Equals(SelectedSimulationSource, "Codes-barres SID", StringComparison.Ordinal);
    public bool IsMultiSampleSource => string.Equals(SelectedSimulationSource, "Question multi-échantillons", StringComparison.Ordinal);
    public bool ShowMultiSampleGenerateAction => IsSixInOneCompatibleProfile();
    public bool ShowBatchControls => IsAstmProtocolActive;
    /// <summary>
    /// Shown only for ASTM with inbound command "S"; any other protocol or command hides it.
    /// </summary>
    public bool ShowConfirmResponseControls => IsAstmProtocolActive
                                            && string.Equals(SelectedInboundCommand, "S", StringComparison.Ordinal);
    public bool ShowInboundCommandControls => true;
    /// <summary>
    /// Shown only for ASTM with inbound command "P".
    /// </summary>
    public bool ShowStreamInitialRequestControls => IsAstmProtocolActive
                                                 && string.Equals(SelectedInboundCommand, "P", StringComparison.Ordinal);
    public bool ShowSampleScenarioControls => IsCatalogSource;
    public bool UsesAstmOutputSpecification => IsAstmProtocolActive
                                            || IsHl7Or2LisProtocolActive;
    /// <summary>
    /// Resolved with a null specification argument, so it depends only on SelectedProtocol.
    /// </summary>
    public string ForcedCatalogVersion => ResultCatalogManager.ResolveProtocolOutputVersion(SelectedProtocol, null);
    /// <summary>
    /// Joins the protocol's supported versions with commas; for example, versions "a" and "b" give
    /// "a, b".
    /// </summary>
    public string SupportedCatalogVersionsLabel =>
        string.Join(", ", LisProtocolSpecs.GetSupportedAssetVersions(SelectedProtocol));
    /// <summary>
    /// Recomputed on every read from the protocol, its resolved version, the inbound command and
    /// the stream flag; the reason returned through the out parameter is discarded.
    /// </summary>
    public bool HasProtocolSupportIssue
    {
        get
        {
            var resolvedVersion = ResultCatalogManager.ResolveProtocolOutputVersion(SelectedProtocol, null);
            var context = new ResultCatalogManager.ProtocolOutputCapabilityContext(
                SelectedProtocol,
                resolvedVersion,
                SelectedInboundCommand,
                StreamInitialRequestState);
            return !ResultCatalogManager.IsProtocolOutputSupported(context, out _);
        }
    }
    public bool ShowCatalogVersionPicker => !UsesAstmOutputSpecification;
    private bool IsHl7Or2LisProtocolActive => !IsAstmProtocolActive;

    // La sixInOne est sélectionnée par au moins une IC type S (appel initial d'un analyseur
    // multi-paramètres). Le fake peut alors répondre sixInOne aux Q/R suivants.
    internal bool StreamHasBeenUsedForSixInOne { get; set; }

    /// <summary>
    /// Chains with a null service, so the next constructor builds its own LisSimulationService.
    /// </summary>
    public ParametersViewModel()
        : this(null)
    {
    }

    public ParametersViewModel(LisSimulationService? simulationService)
    {
        // The cache is read twice: once plain and once including stat catalogues, whose names
        // (case-sensitive "stat" substring) fill the second list.
        var cachedCatalogVersions = ResultCatalogManager.GetCachedCatalogVersions();
        var cachedFullCatalogVersions = ResultCatalogManager.GetCachedCatalogVersions(includeStatCatalogues: true);
        _simulationService = simulationService ?? new LisSimulationService(new ResultCatalogManager());
        AvailableCatalogVersions = new ObservableCollection<string>(cachedCatalogVersions);
        AvailableStatCatalogVersions = new ObservableCollection<string>(
            cachedFullCatalogVersions.Where(x => x.Contains("stat"))
        );
        // Tests must exist before ActiveTests and the service are pointed at it.
        Tests = new ObservableCollection<TestLineViewModel>();
        ActiveTests = Tests;
        // Takes the first cached version, or empty when the cache is empty.
        SelectedCatalogVersion = AvailableCatalogVersions.FirstOrDefault() ?? string.Empty;
        SelectedStatCatalogVersion = AvailableStatCatalogVersions.FirstOrDefault() ?? string.Empty;
        // The service receives the same collection, so lines added or removed here are visible to
        // it without copying.
        _simulationService.ActiveTests = Tests;
        // The lists filled above are not yet filtered by protocol; this narrows them and keeps the
        // current selections when they are still present.
        RebuildCatalogVersionOptions();
    }

    /// <summary>
    /// Defaults for the first two constructors; the five-argument constructor replaces both after
    /// chaining.
    /// </summary>
    private readonly Hl70078FlagsStore _flagsStore = new();
    private readonly EncodedResultCatalogStore _encodedStore = new();

    /// <summary>
    /// Runs the service constructor first, then swaps in the supplied stores, so the flag and
    /// encoded-result dialogs edit these shared instances.
    /// </summary>
    public ParametersViewModel(
        Hl70078FlagsStore flagsStore,
        EncodedResultCatalogStore encodedStore,
        ConnectionManager connectionManager,
        LogsViewModel logs,
        LisSimulationService? simulationService)
        : this(simulationService)
    {
        _flagsStore = flagsStore;
        _encodedStore = encodedStore;
    }

    public ObservableCollection<TestLineViewModel> Tests { get; }

    [RelayCommand]
    private void AddTest()
    {
        // Appends an empty line for the user to fill in.
        Tests.Add(new TestLineViewModel());
    }

    /// <summary>
    /// Without a storage provider it returns silently; a cancelled picker gives an empty list, so
    /// FirstOrDefault yields null and no toast is shown.
    /// </summary>
    [RelayCommand]
    private async Task SelectInitialResultsFileAsync()
    {
        var storageProvider = App.MainStorageProvider;
        if (storageProvider is null)
        {
            return;
        }

        var fileType = new FilePickerFileType("Fichiers résultats JSON")
        {
            Patterns = ["*.json"],
            MimeTypes = ["application/json"]
        };

        var files = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Sélectionner le fichier des résultats initiaux",
            AllowMultiple = false,
            FileTypeFilter = [fileType]
        });

        var filePath = files.FirstOrDefault()?.Path.LocalPath;
        if (!string.IsNullOrWhiteSpace(filePath))
        {
            // The chosen path is reported to the user in an info toast.
            ToastNotificationManager.Info($"Fichier résultats initial sélectionné : {filePath}");
        }
    }

    [RelayCommand]
    private async Task SelectBarcodeListFileAsync()
    {
        // Same flow as the results-file picker, filtered to plain-text lists.
        var storageProvider = App.MainStorageProvider;
        if (storageProvider is null)
        {
            return;
        }

        var fileType = new FilePickerFileType("Listes de codes-barres")
        {
            Patterns = ["*.txt"],
            MimeTypes = ["text/plain"]
        };

        var files = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Sélectionner la liste des codes-barres",
            AllowMultiple = false,
            FileTypeFilter = [fileType]
        });

        var filePath = files.FirstOrDefault()?.Path.LocalPath;
        if (!string.IsNullOrWhiteSpace(filePath))
        {
            ToastNotificationManager.Info($"Fichier codes-barres sélectionné : {filePath}");
        }
    }

    [RelayCommand]
    private async Task ExportParametersAsync()
    {
        // Unlike the file pickers above, a missing storage provider is reported with an error
        // toast.
        var storageProvider = App.MainStorageProvider;
        if (storageProvider is null)
        {
            ToastNotificationManager.Error("Fonction indisponible", "Le gestionnaire de fichiers n'est pas disponible.");
            return;
        }

        // The suggested name is stamped with local time to the second, so repeated exports do not
        // suggest the same name.
        var suggestedFile = $"norverel-parametres-{DateTime.Now:yyyyMMdd-HHmmss}.json";
        var file = await storageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Exporter les paramètres NorveRel",
            SuggestedFileName = suggestedFile,
            FileTypeChoices =
            [
                new FilePickerFileType("Fichier JSON NorveRel")
                {
                    Patterns = ["*.json"],
                    MimeTypes = ["application/json"]
                }
            ]
        });

        // A null file means the user cancelled the save dialog.
        if (file is null)
        {
            return;
        }

        var path = file.Path.LocalPath;
        // The ".json" extension is appended only when the chosen file name has no extension.
        if (!Path.HasExtension(path))
        {
            path += ".json";
        }

        // The payload is a snapshot of the current properties, taken only after a target path is
        // chosen.
        var payload = BuildProfilePayload();
        var json = System.Text.Json.JsonSerializer.Serialize(payload, ProfileJsonOptions);
        // Only I/O and access errors are caught and shown; any other exception leaves the command.
        try
        {
            await File.WriteAllTextAsync(path, json);
            ToastNotificationManager.Info($"Paramètres exportés : {path}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ToastNotificationManager.Error("Échec export", $"Impossible d'écrire le fichier : {ex.Message}");
        }
    }

    [RelayCommand]
    private async Task ImportParametersAsync()
    {
        // A missing storage provider is reported the same way as in export.
        var storageProvider = App.MainStorageProvider;
        if (storageProvider is null)
        {
            ToastNotificationManager.Error("Fonction indisponible", "Le gestionnaire de fichiers n'est pas disponible.");
            return;
        }

        var files = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Importer des paramètres NorveRel",
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType("Fichier JSON NorveRel")
                {
                    Patterns = ["*.json"],
                    MimeTypes = ["application/json"]
                }
            ]
        });

        var selectedFile = files.FirstOrDefault();
        if (selectedFile is null)
        {
            return;
        }

        try
        {
            var json = await File.ReadAllTextAsync(selectedFile.Path.LocalPath);
            // A JSON document that is just null deserializes to null; it is turned into an
            // exception so it reaches the same error toast.
            var payload = System.Text.Json.JsonSerializer.Deserialize<SimulatorProfilePayload>(json, ProfileJsonOptions)
                          ?? throw new InvalidOperationException("Fichier vide.");
            // Parsing finishes before any property changes, so a malformed file leaves the
            // settings as they were.
            ApplyProfilePayload(payload);
            ToastNotificationManager.Info($"Paramètres importés : {selectedFile.Name}");
        }
        catch (Exception ex)
        {
            // Every exception is caught here, including JSON syntax and type errors.
            ToastNotificationManager.Error("Échec import", $"Impossible d'importer le fichier : {ex.Message}");
        }
    }

    /// <summary>
    /// Returns a key only for the "Échantillons" source (compared ignoring case) and only when an
    /// overlay key resolves; otherwise null.
    /// </summary>
    private string? ResolveSelectedAnalyzerProfileKey()
    {
        return string.Equals(SelectedSimulationSource, "Échantillons", StringComparison.OrdinalIgnoreCase)
               && TryResolveOverlayProfileKey(SelectedAnalyzer, out var overlayProfileKey)
            ? overlayProfileKey
            : null;
    }

    /// <summary>
    /// Gathers the sample options: a trimmed barcode or null, the analyzer key, presence
    /// indicators, the generation scenario and the clinical overlay.
    /// </summary>
    public ResultCatalogManager.SampleSeriesOptions BuildSampleSeriesOptions()
    {
        return new ResultCatalogManager.SampleSeriesOptions
        {
            SampleBarcode = ResolveSelectedBarcodeOrNull(),
            AnalyzerProfileKey = ResolveSelectedAnalyzerProfileKey(),
            PresenceIndicators = ResolveSelectedPresenceIndicators(),
            ResultGenerationScenario = BuildResultGenerationScenario(),
            Surcharge = BuildClinicalSurcharge()
        };
    }

    /// <summary>
    /// Shared by export and import so that both use the same serializer settings; WriteIndented
    /// makes exported files readable by hand.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions ProfileJsonOptions = new()
    {
        WriteIndented = true
    };

    [RelayCommand]
    private async Task ApplyAsync()
    {
        // Runs before any other step; if it throws, nothing below runs and the status message
        // keeps its previous text.
        LisProtocolSpecs.EnsureCatalogSupportOrThrow(SelectedProtocol, SelectedCatalogVersion);

        if (ShowCatalogVersionPicker &&
            !IsSystemCatalogVersion(SelectedCatalogVersion) &&
            AvailableCatalogVersions.Count > 1)
        {
            var resolvedPath = ResultCatalogManager.ResolveSampleFilePath(null, SelectedCatalogVersion);
            var sample = ResultCatalogManager.LoadSample(resolvedPath, SelectedCatalogVersion);

            if (sample.Analyzers.Count == 1 && sample.Analyzers[0].Tests.Count > 30)
            {
                ToastNotificationManager.Warning(
                    "Catalogue non ASTM",
                    $"Le catalogue sélectionné ({SelectedCatalogVersion}) est un catalogue non ASTM.");
            }
        }

        // Collects the status parts, then joins them with spaces.
        var msgs = new List<string>();

        // With the catalog source the status becomes, for example, "Scénario Lipémie appliqué.";
        // with any other source it is cleared.
        if (IsCatalogSource && AvailableSampleScenarios.Count > 0)
        {
            msgs.Add($"Scénario {SelectedSampleScenario} appliqué.");
        }

        if (msgs.Count > 0)
        {
            ApplyStatusMessage = string.Join(" ", msgs);
        }
        else
        {
            ApplyStatusMessage = string.Empty;
        }
    }

    /// <summary>
    /// Opens the realistic-simulation dialog with no earlier request, seeded with the active test
    /// codes.
    /// </summary>
    public async Task<SidRequestGenerationRequest?> SelectRealisticLisSimulationConfigurationAsync()
    {
        var dialog = new Views.RealisticLisSimulationDialog();
        dialog.LoadRequest(null, GetActiveTestCodesForSidRequest());

        // With no main window the dialog is never shown, and the request is built from its initial
        // state.
        if (App.MainWindow is not Window mainWindow)
        {
            return dialog.BuildRequestFromSelection();
        }

        // Only Close(true) counts as acceptance; false or null (window closed without a choice)
        // returns null.
        var result = await dialog.ShowDialog<bool?>(mainWindow);
        if (result != true)
        {
            return null;
        }

        return dialog.BuildRequestFromSelection();
    }

    /// <summary>
    /// Same as the overload above, but seeds the dialog from an earlier request so the user edits
    /// the previous choices.
    /// </summary>
    public async Task<SidRequestGenerationRequest?> SelectRealisticLisSimulationConfigurationAsync(
        SidRequestGenerationRequest? existingRequest)
    {
        var dialog = new Views.RealisticLisSimulationDialog();
        dialog.LoadRequest(existingRequest, GetActiveTestCodesForSidRequest());

        if (App.MainWindow is not Window mainWindow)
        {
            return dialog.BuildRequestFromSelection();
        }

        var result = await dialog.ShowDialog<bool?>(mainWindow);
        if (result != true)
        {
            return null;
        }

        return dialog.BuildRequestFromSelection();
    }

    [RelayCommand]
    private async Task GenerateMultiSampleProbabilityReportAsync()
    {
        // Resolved with the service's current HL7 specification, not null as in
        // ForcedCatalogVersion.
        var resolvedVersion = ResultCatalogManager.ResolveProtocolOutputVersion(SelectedProtocol, _simulationService.CurrentHl7Specification);
        var dialog = new Views.ScenarioBanksDialog();
        // The dialog is loaded before the scenario is built, so it shows the banks as they were
        // before this run.
        dialog.LoadData(_simulationService.CurrentScenarioBanksData);

        // A system catalogue for the resolved version selects normal-distribution draws; optional
        // tests are always included.
        var scenario = _simulationService.BuildMultiSampleProbabilityScenario(
            includeOptionalTests: true,
            useNormalDistribution: IsProtocolBankCatalogue(resolvedVersion),
            analyzerScope: GetMultiSampleAnalyzerScope());

        // The full report replaces the status text.
        ApplyStatusMessage = scenario.Report;
        // One warning per line removed for lacking a probability, showing the raw value or "vide"
        // when it is null.
        foreach (var line in scenario.RemovedActiveLinesWithoutProbability)
        {
            ToastNotificationManager.Warning(
                "QMS sans probabilité",
                $"{line.LisCode} supprimé des tâches actives : probabilité absente '{line.ProbabilityRaw ?? "vide"}'.");
        }

        // Without a main window the report stays in the status text, but the banks are left
        // untouched.
        if (App.MainWindow is not Window mainWindow)
        {
            return;
        }

        var result = await dialog.ShowDialog<bool?>(mainWindow);
        // Only a confirmed dialog replaces the service's scenario banks.
        if (result == true)
        {
            _simulationService.CurrentScenarioBanksData = dialog.BuildResultFromSelection();
        }

    }

    [RelayCommand]
    private async Task SelectScenarioBanksAsync()
    {
        var dialog = new Views.ScenarioBanksDialog();
        dialog.LoadData(_simulationService.CurrentScenarioBanksData);

        if (App.MainWindow is not Window mainWindow)
        {
            ApplyStatusMessage = "Banques de données scénarios enregistrées.";
            return;
        }

        // Cancelling keeps the current banks and status.
        var result = await dialog.ShowDialog<bool?>(mainWindow);
        if (result != true)
        {
            return;
        }

        _simulationService.CurrentScenarioBanksData = dialog.BuildResultFromSelection();
        ApplyStatusMessage = "Banques de données scénarios enregistrées.";
        ToastNotificationManager.Success("Scénarios", "Banques de données scénarios enregistrées.");
    }

    [RelayCommand]
    private async Task SelectResultGenerationBanksAsync()
    {
        var dialog = new Views.ResultsGenerationBankDialog();
        var storage = new ResultGenerationBankStorage();
        // Rules are reloaded from storage on every open and shown with full test names from the
        // selected catalog.
        dialog.LoadRules(storage.LoadRules(), ResolveTestNameMap());

        if (App.MainWindow is not Window mainWindow)
        {
            return;
        }

        var result = await dialog.ShowDialog<bool?>(mainWindow);
        if (result != true)
        {
            return;
        }

        var rules = dialog.BuildRulesFromSelection();
        // The rules are written to storage before being pushed to the service, so both hold the
        // same list.
        storage.Save(rules);
        _simulationService.SetResultGenerationBankRules(rules);
        ApplyStatusMessage = "Banques des résultats enregistrées.";
    }

    /// <summary>
    /// Maps each LIS code to a full name across all analyzers, ignoring case; for duplicates the
    /// first test wins, so "GLU"→"Glucose" followed by "glu"→"Glycémie" keeps "Glucose" under key
    /// "GLU".
    /// </summary>
    private IReadOnlyDictionary<string, string> ResolveTestNameMap()
    {
        var resolvedPath = ResultCatalogManager.ResolveSampleFilePath(null, SelectedCatalogVersion);
        var sample = ResultCatalogManager.LoadSample(resolvedPath, SelectedCatalogVersion);
        return sample.Analyzers
            .SelectMany(analyzer => analyzer.Tests)
            .Where(test => !string.IsNullOrWhiteSpace(test.LisCode))
            .GroupBy(test => test.LisCode, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First().FullName, StringComparer.OrdinalIgnoreCase);
    }

    [RelayCommand]
    private void RemoveTest(TestLineViewModel? item)
    {
        // A null item is ignored.
        if (item is null)
        {
            return;
        }

        Tests.Remove(item);
    }

    /// <summary>
    /// Null until a configuration is confirmed; only ConfigureRealisticSimulationAsync replaces it.
    /// </summary>
    public SidRequestGenerationRequest? RealisticSimulationRequest { get; private set; }

    [RelayCommand]
    private async Task ConfigureRealisticSimulationAsync()
    {
        // Passing the stored request reopens the dialog with the previous choices; a cancel leaves
        // the stored request as it was.
        var request = await SelectRealisticLisSimulationConfigurationAsync(RealisticSimulationRequest);
        if (request is null)
        {
            return;
        }

        RealisticSimulationRequest = request;
        // With four test codes, for example, the status reads "... : 4 test(s) actif(s).".
        ApplyStatusMessage = $"Simulation réaliste configurée : {request.TestCodes.Count} test(s) actif(s).";
    }

    [RelayCommand]
    private async Task OpenHl70078FlagsAsync()
    {
        if (App.MainWindow is Window owner)
        {
            // Each open builds a new dialog view model over the shared flags store; with no main
            // window nothing happens.
            await new Views.Hl70078FlagsDialog { DataContext = new Hl70078FlagsDialogViewModel(_flagsStore) }.ShowDialog<bool?>(owner);
        }
    }

    [RelayCommand]
    private async Task OpenEncodedResultsAsync()
    {
        if (App.MainWindow is Window owner)
        {
            // Same pattern as the flags dialog, over the shared encoded-results store.
            await new Views.EncodedResultsDialog { DataContext = new EncodedResultsDialogViewModel(_encodedStore) }.ShowDialog<bool?>(owner);
        }
    }

    /// <summary>
    /// Resolves the path and loads the catalog on every call; the six-in-one check and overlay-key
    /// lookup both go through it.
    /// </summary>
    private static ResultCatalogManager.SampleCatalog LoadCatalog(string version) =>
        ResultCatalogManager.LoadSample(ResultCatalogManager.ResolveSampleFilePath(null, version), version);

    /// <summary>
    /// With supported versions {"a","b"} and previous selection "b", "b" stays selected; with
    /// previous "c" the selection moves to "a"; with no supported versions it becomes empty.
    /// </summary>
    private void RebuildCatalogVersionOptions()
    {
        var supported = LisProtocolSpecs.GetSupportedAssetVersions(SelectedProtocol).ToHashSet();
        // Captured before the lists are refilled so that they can be restored afterwards.
        var previous = SelectedCatalogVersion;
        var previousStat = SelectedStatCatalogVersion;
        Refill(AvailableCatalogVersions, ResultCatalogManager.GetCachedCatalogVersions().Where(supported.Contains));
        Refill(AvailableStatCatalogVersions,
            ResultCatalogManager.GetCachedCatalogVersions(includeStatCatalogues: true).Where(v => v.Contains("stat") && supported.Contains(v)));
        SelectedCatalogVersion = AvailableCatalogVersions.Contains(previous) ? previous : AvailableCatalogVersions.FirstOrDefault() ?? string.Empty;
        SelectedStatCatalogVersion = AvailableStatCatalogVersions.Contains(previousStat) ? previousStat : AvailableStatCatalogVersions.FirstOrDefault() ?? string.Empty;
    }

    /// <summary>
    /// Builds the full list before clearing, so an exception while enumerating the source leaves
    /// the target unchanged.
    /// </summary>
    private static void Refill(ObservableCollection<string> target, IEnumerable<string> items)
    {
        var list = items.ToList();
        target.Clear();
        foreach (var item in list)
        {
            target.Add(item);
        }
    }

    // Analyseur multi-paramètres (« six en un ») interrogé en question multi-échantillons.
    private bool IsSixInOneCompatibleProfile() =>
        IsMultiSampleSource && LoadCatalog(SelectedCatalogVersion).Analyzers.Any(a => a.Name == SelectedAnalyzer && a.MultiParameter);

    /// <summary>
    /// Looks up the analyzer by name, ignoring case; no match or a null ProfileKey falls back to
    /// "generic" when UseGenericSampleOverlay is set, and the method returns false only if no key
    /// is left.
    /// </summary>
    private bool TryResolveOverlayProfileKey(string analyzer, out string? key)
    {
        key = LoadCatalog(SelectedCatalogVersion).Analyzers
            .FirstOrDefault(a => string.Equals(a.Name, analyzer, StringComparison.OrdinalIgnoreCase))?.ProfileKey;
        if (key is null && UseGenericSampleOverlay)
        {
            key = "generic";
        }

        return key is not null;
    }

    /// <summary>
    /// Blank or whitespace input gives null; any other input is trimmed, so " 123 " becomes "123".
    /// </summary>
    private string? ResolveSelectedBarcodeOrNull() =>
        string.IsNullOrWhiteSpace(ManualSampleBarcodeInput) ? null : ManualSampleBarcodeInput.Trim();

    /// <summary>
    /// A chosen scenario takes precedence; with "Aucun", the line captured in PresenceIndicators is
    /// used, which may be empty.
    /// </summary>
    private string ResolveSelectedPresenceIndicators() =>
        SelectedPresenceIndicatorScenario != "Aucun" ? SelectedPresenceIndicatorScenario : PresenceIndicators;

    /// <summary>
    /// Passes the three scenario choices and the four multi-parameter flags in constructor order.
    /// </summary>
    private ResultCatalogManager.ResultGenerationScenario BuildResultGenerationScenario() =>
        new(SelectedSampleScenario, SelectedDilutionScenario, SelectedInstrumentErrorScenario,
            MultiParamLowEnabled, MultiParamNormalEnabled, MultiParamHighEnabled, MultiParamErrorEnabled);

    // Surcharge clinique saisie ligne par ligne ; null quand tout est vide.
    private ScenarioBanksDialogResult? BuildClinicalSurcharge()
    {
        // Drops blank entries and trims the rest, keeping their order.
        static List<string> NonBlank(params string[] values) =>
            values.Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v.Trim()).ToList();
        // LastNames is always empty here, and it does not count toward the emptiness test below.
        var surcharge = new ScenarioBanksDialogResult(
            Clinical: NonBlank(ScenarioClinical1, ScenarioClinical2, ScenarioClinical3),
            Prescribers: NonBlank(ScenarioPrescriber1, ScenarioPrescriber2, ScenarioPrescriber3),
            Services: NonBlank(ScenarioService1, ScenarioService2, ScenarioService3),
            BirthDates: NonBlank(ScenarioBirthDate1, ScenarioBirthDate2, ScenarioBirthDate3),
            LastNames: new());
        // For example, only ScenarioClinical1 = " A " gives Clinical ["A"], a total of 1, and a
        // non-null overlay; all twelve fields blank gives null.
        return surcharge.Clinical.Count + surcharge.Prescribers.Count + surcharge.Services.Count + surcharge.BirthDates.Count == 0
            ? null
            : surcharge;
    }

    /// <summary>
    /// True only when a shipped version with the exact same name is marked System.
    /// </summary>
    private static bool IsSystemCatalogVersion(string version) =>
        ResultCatalogManager.ShippedSample.Versions.Any(v => v.System && v.Version == version);

    // Le catalogue système du protocole porte sa propre banque : tirage selon une loi normale.
    private static bool IsProtocolBankCatalogue(string resolvedVersion) => IsSystemCatalogVersion(resolvedVersion);

    /// <summary>
    /// Same key resolution as ResolveSelectedAnalyzerProfileKey, but without the simulation-source
    /// check.
    /// </summary>
    private string? GetMultiSampleAnalyzerScope() =>
        TryResolveOverlayProfileKey(SelectedAnalyzer, out var key) ? key : null;

    /// <summary>
    /// Trims codes, drops empty ones and removes duplicates ignoring case, keeping the first: " NA
    /// ", "na", "" gives ["NA"].
    /// </summary>
    private List<string> GetActiveTestCodesForSidRequest() =>
        Tests.Select(t => t.LisCode.Trim()).Where(c => c.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// Scenario fields are saved as three-element lists that include blanks, so each entry keeps
    /// its position through the round trip.
    /// </summary>
    private SimulatorProfilePayload BuildProfilePayload() => new()
    {
        Protocol = SelectedProtocol,
        Transport = SelectedTransport,
        ComPort = ComPort,
        BaudRate = SelectedBaudRate,
        DataBits = SelectedDataBits,
        StopBits = SelectedStopBits,
        Parity = SelectedParity,
        TcpPort = TcpPort,
        InboundCommand = SelectedInboundCommand,
        StreamInitialRequestState = StreamInitialRequestState,
        StartSimulationTest = StartSimulationTest,
        Analyzer = SelectedAnalyzer,
        SimulationSource = SelectedSimulationSource,
        SampleScenario = SelectedSampleScenario,
        PresenceIndicatorScenario = SelectedPresenceIndicatorScenario,
        DilutionScenario = SelectedDilutionScenario,
        InstrumentErrorScenario = SelectedInstrumentErrorScenario,
        ServiceLabel = SelectedServiceLabel,
        ScenarioClinical = [ScenarioClinical1, ScenarioClinical2, ScenarioClinical3],
        ScenarioPrescribers = [ScenarioPrescriber1, ScenarioPrescriber2, ScenarioPrescriber3],
        ScenarioServices = [ScenarioService1, ScenarioService2, ScenarioService3],
        ScenarioBirthDates = [ScenarioBirthDate1, ScenarioBirthDate2, ScenarioBirthDate3],
        ConfirmResponse = ConfirmResponse,
        SampleResponse = SampleResponse,
        BarcodeSidResponse = BarcodeSidResponse,
        CatalogVersion = SelectedCatalogVersion,
        StatCatalogVersion = SelectedStatCatalogVersion,
        ManualSampleBarcode = ManualSampleBarcodeInput,
        SimulateDisturbance = SimulateDisturbance,
        MultiParamLow = MultiParamLowEnabled,
        MultiParamNormal = MultiParamNormalEnabled,
        MultiParamHigh = MultiParamHighEnabled,
        MultiParamError = MultiParamErrorEnabled,
        Tests = Tests.Select(t => new TestLinePayload { LisCode = t.LisCode, ProbabilityRaw = t.ProbabilityRaw, IsOptional = t.IsOptional }).ToList()
    };

    /// <summary>
    /// Assigns every field with the protocol hook suspended, then runs that hook once and restores
    /// catalog versions against the rebuilt lists.
    /// </summary>
    private void ApplyProfilePayload(SimulatorProfilePayload payload)
    {
        // Missing list positions read as empty, so a shorter list in an older or hand-edited file
        // still fills all three fields.
        static string At(List<string> values, int index) => values.ElementAtOrDefault(index) ?? string.Empty;

        // Set before any assignment so that changing SelectedProtocol does not rebuild the version
        // lists halfway through loading.
        IsLoadingProfile = true;
        try
        {
            // An unsupported protocol falls back to ASTM; the other values are assigned as read,
            // without checking them against the option lists.
            SelectedProtocol = LisProtocolSpecs.Supported.Contains(payload.Protocol) ? payload.Protocol : LisProtocolSpecs.AstmE1381;
            SelectedTransport = payload.Transport;
            ComPort = payload.ComPort;
            SelectedBaudRate = payload.BaudRate;
            SelectedDataBits = payload.DataBits;
            SelectedStopBits = payload.StopBits;
            SelectedParity = payload.Parity;
            TcpPort = payload.TcpPort;
            SelectedInboundCommand = payload.InboundCommand;
            StreamInitialRequestState = payload.StreamInitialRequestState;
            StartSimulationTest = payload.StartSimulationTest;
            SelectedAnalyzer = payload.Analyzer;
            SelectedSimulationSource = payload.SimulationSource;
            SelectedSampleScenario = payload.SampleScenario;
            SelectedPresenceIndicatorScenario = payload.PresenceIndicatorScenario;
            SelectedDilutionScenario = payload.DilutionScenario;
            SelectedInstrumentErrorScenario = payload.InstrumentErrorScenario;
            SelectedServiceLabel = payload.ServiceLabel;
            (ScenarioClinical1, ScenarioClinical2, ScenarioClinical3) = (At(payload.ScenarioClinical, 0), At(payload.ScenarioClinical, 1), At(payload.ScenarioClinical, 2));
            (ScenarioPrescriber1, ScenarioPrescriber2, ScenarioPrescriber3) = (At(payload.ScenarioPrescribers, 0), At(payload.ScenarioPrescribers, 1), At(payload.ScenarioPrescribers, 2));
            (ScenarioService1, ScenarioService2, ScenarioService3) = (At(payload.ScenarioServices, 0), At(payload.ScenarioServices, 1), At(payload.ScenarioServices, 2));
            (ScenarioBirthDate1, ScenarioBirthDate2, ScenarioBirthDate3) = (At(payload.ScenarioBirthDates, 0), At(payload.ScenarioBirthDates, 1), At(payload.ScenarioBirthDates, 2));
            ConfirmResponse = payload.ConfirmResponse;
            SampleResponse = payload.SampleResponse;
            BarcodeSidResponse = payload.BarcodeSidResponse;
            ManualSampleBarcodeInput = payload.ManualSampleBarcode;
            SimulateDisturbance = payload.SimulateDisturbance;
            MultiParamLowEnabled = payload.MultiParamLow;
            MultiParamNormalEnabled = payload.MultiParamNormal;
            MultiParamHighEnabled = payload.MultiParamHigh;
            MultiParamErrorEnabled = payload.MultiParamError;
            // The test lines are replaced wholesale; the same collection instance is kept, so the
            // service still sees it.
            Tests.Clear();
            foreach (var t in payload.Tests)
            {
                Tests.Add(new TestLineViewModel { LisCode = t.LisCode, ProbabilityRaw = t.ProbabilityRaw, IsOptional = t.IsOptional });
            }
        }
        finally
        {
            // The flag is cleared even if an assignment throws, so later protocol changes are not
            // silently ignored.
            IsLoadingProfile = false;
        }

        // Le changement de protocole a été ignoré pendant le chargement : options et notifications rafraîchies ici.
        OnSelectedProtocolChanged(SelectedProtocol);
        // Applied after the rebuild and only if the protocol's list contains it; otherwise the
        // version chosen by the rebuild stays.
        if (AvailableCatalogVersions.Contains(payload.CatalogVersion))
        {
            SelectedCatalogVersion = payload.CatalogVersion;
        }

        if (AvailableStatCatalogVersions.Contains(payload.StatCatalogVersion))
        {
            SelectedStatCatalogVersion = payload.StatCatalogVersion;
        }
    }
}
