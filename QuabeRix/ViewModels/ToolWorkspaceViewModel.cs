/*
 * Holds the whole state of one tool's workspace page and runs its processing: the input paths,
 * every tool parameter, the option lists and flags the view binds to, the status text and the
 * progress bar. The constructor picks option lists and defaults from the ToolId. Most visible
 * flags are computed on read, so each setter raises change notifications for the computed
 * properties that depend on it. ProcessAsync checks access, deletes the previous results, then
 * sends the work to a routine for the template, text-to-image, link or GIF tool, or loops over
 * Inputs through ProcessOneAsync. Each routine writes its output to a cache staging path and
 * appends a WorkspaceResultViewModel, which the export methods later copy out. ProcessAsync and
 * Cancel share one CancellationTokenSource that exists only while a run is active.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net.Http;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Dispatching;
using ObnoRa.Core.Models;
using ObnoRa.Core.Services;
using QuabeRix.Services;
using Windows.ApplicationModel.DataTransfer;

namespace QuabeRix.ViewModels;

/// <summary>
/// Workspace state, parameters and processing for a single tool.
/// </summary>
public sealed class ToolWorkspaceViewModel : ObservableObject
{
    /// <summary>
    /// Service bundle used for settings, the job queue, the image, video, OCR and cloud services,
    /// and the exporter.
    /// </summary>
    private readonly AppServices _services;
    /// <summary>
    /// Non-null only between the start of ProcessAsync and its finally block; Cancel signals it,
    /// and it is disposed and cleared when the run ends.
    /// </summary>
    private CancellationTokenSource? _activeCancellation;
    private bool _isBusy;
    /// <summary>
    /// Starting status text; the constructor replaces it for the link tool.
    /// </summary>
    private string _statusMessage = "请导入文件并设置参数。";
    private double _progress;
    private bool _isProgressIndeterminate;
    private string _linkText = string.Empty;
    private string _linkResultTitle = "等待解析媒体";
    private string _linkInitialSource = "—";
    private string _linkFinalSource = "—";
    private string _linkMediaType = "—";
    private string _linkMimeType = "—";
    private string _linkFileSize = "—";
    private string _linkVerification = "—";
    private string _prompt = string.Empty;
    private string _templateTitle = "在这里填写主标题";
    private string _templateSubtitle = "补充一条清晰的说明";
    private string _templateBody = string.Empty;
    private string _watermarkText = "水铭印";
    private string _outputFormat = "PNG";
    private double _quality = 90;
    /// <summary>
    /// Zero means no target width has been chosen. RefreshSourcePixelSize fills in a 2×
    /// recommendation only while either target side is still zero or below.
    /// </summary>
    private int _resizeWidth;
    /// <summary>
    /// Zero means no target height has been chosen, with the same meaning as the width field above.
    /// </summary>
    private int _resizeHeight;
    private bool _preserveAspectRatio = true;
    private string _canvasRatio = "1:1";
    private string _style = "自然";
    private string _videoOutputProfile = "MP4 · H.264";
    private bool _videoPreservesAudio = true;
    private bool _videoOptimizesForNetwork = true;
    private string _audioFormat = "FLAC";
    private string _ocrOutputFormat = "TXT";
    private bool _ocrPreservesParagraphs = true;
    /// <summary>
    /// The region fields are percentages of the frame. The defaults fit: X 62 + width 30 = 92 and Y
    /// 72 + height 18 = 90, both within 100.
    /// </summary>
    private double _regionX = 62;
    private double _regionY = 72;
    private double _regionWidth = 30;
    private double _regionHeight = 18;
    private double _feather = 18;
    private double _samplingOffset = 6;
    private double _intensity = 70;
    /// <summary>
    /// Seconds per GIF frame, passed unchanged as FrameDurationSeconds.
    /// </summary>
    private double _frameDuration = 0.12;
    private int _loopCount;
    private bool _repeatedWatermark;
    private double _watermarkOpacity = 72;
    private double _watermarkRotation;
    private double _watermarkSpacing = 2.6;
    private bool _watermarkUsesBackground = true;
    private bool _watermarkUsesDarkText;
    private bool _preservesMetadata;
    private double _edgeEnhancement = 15;
    private string _clarityMode = "通用清晰";
    private double _clarityNoiseReduction = 22;
    private double _clarityDetailEnhancement = 66;
    private double _clarityTextureSuppression = 16;
    private double _claritySpotReduction = 10;
    private double _clarityFadeCorrection = 18;
    /// <summary>
    /// Contrast is a multiplier, unlike the other clarity values: BuildImageOptions passes it as
    /// is, while the five sliders are divided by 100.
    /// </summary>
    private double _clarityContrast = 1.07;
    private bool _clarityMonochromeCleanup;
    private string _ocrText = string.Empty;
    /// <summary>
    /// Set only by SetReferenceImageAsync and cleared by RemoveReferenceImage and ClearWorkspace.
    /// Its JPEG bytes are passed to the image generation service when text-to-image runs.
    /// </summary>
    private WanReferenceImage? _referenceImage;
    /// <summary>
    /// Pixel size of the first input image. It is null when there is no input or that image could
    /// not be read. It drives the aspect lock, the resize summaries and ApplyResizeScale.
    /// </summary>
    private ImagePixelSize? _sourcePixelSize;
    private string _removalMode = "均衡";
    private string _watermarkAnchor = "右下";
    private double _watermarkFontScale = 1;
    private string _gifPlayback = "顺序播放";
    private string _gifContentMode = "完整显示";
    private string _gifBackground = "透明";
    private int _gifMaximumDimension = 1200;
    private double _expansionBlur = 65;
    private double _expansionEdgeDetail = 76;
    private double _expansionBlendExtent = 72;
    private string _idPhotoOutputMode = "透明抠图";
    /// <summary>
    /// First entry of IdPhotoSpec.All, the same one ResetRecommendedSettings restores.
    /// </summary>
    private IdPhotoSpec _selectedIdPhotoSpec = IdPhotoSpec.All[0];
    private string _idPhotoBackground = "蓝色";
    private string _idPhotoRenderStyle = "纯色";
    /// <summary>
    /// Kept as text for the picker and parsed with the invariant culture in ProcessOneAsync, so a
    /// non-numeric value makes that item's job fail.
    /// </summary>
    private string _idPhotoDpi = "300";
    private bool _idPhotoHd;
    private bool _idPhotoBeauty;

    /// <summary>
    /// Input paths in the order they were added. The order sets each item's index and its share of
    /// the progress bar, and it is the frame order handed to ComposeGifAsync.
    /// </summary>
    public ObservableCollection<string> Inputs { get; } = [];
    /// <summary>
    /// HasResults and NoResults are computed from Count and are not raised by the collection
    /// itself, so every place that adds or clears results raises them by hand.
    /// </summary>
    public ObservableCollection<WorkspaceResultViewModel> Results { get; } = [];
    public IReadOnlyList<string> IdPhotoOutputModes { get; } = ["透明抠图", "带背景"];
    public IReadOnlyList<string> IdPhotoBackgrounds { get; } = ["白色", "蓝色", "红色", "浅灰"];
    public IReadOnlyList<string> IdPhotoRenderStyles { get; } = ["纯色", "上下渐变", "中心渐变"];
    public IReadOnlyList<string> VideoOutputProfiles { get; } =
        ["MP4 · H.264", "MP4 · HEVC", "MOV · H.264", "MOV · HEVC", "MOV · ProRes 422"];
    public IReadOnlyList<string> OcrOutputFormats { get; } = ["TXT", "Markdown", "JSON"];
    public IReadOnlyList<string> ClarityModes { get; } = ["通用清晰", "老照片优化", "扫描去网纹", "人像细节"];
    /// <summary>
    /// Choices for the longest GIF side in pixels; the default 1200 is one of them.
    /// </summary>
    public IReadOnlyList<int> GifMaximumDimensions { get; } = [480, 640, 960, 1200, 1920, 2560, 4096];

    public ToolWorkspaceViewModel(ToolId toolId, AppServices services)
    {
        // The tool definition is fixed for the lifetime of the view model, so the tool-based flags
        // below never change after construction.
        Tool = ToolCatalog.Get(toolId);
        _services = services;
        // HEIC is offered only when the image service reports it can write that format on this
        // device.
        var supportsHeic = ImageProcessingService.SupportsOutputFormat(ImageOutputFormat.Heic);
        // These labels are matched again by ParseImageFormat; "保留原格式" is turned into a concrete
        // format per input file when options are built.
        ImageOutputFormats = toolId switch
        {
            ToolId.ImageCompression => supportsHeic
                ? ["保留原格式", "JPEG", "HEIC", "PNG"]
                : ["保留原格式", "JPEG", "PNG"],
            ToolId.ImageConversion => supportsHeic ? ["PNG", "JPEG", "HEIC", "GIF"] : ["PNG", "JPEG", "GIF"],
            _ => supportsHeic ? ["PNG", "JPEG", "HEIC"] : ["PNG", "JPEG"]
        };
        // The ratio labels are parsed later by ParseRatio or ParseGifRatio. The template tool
        // passes its label unparsed to RenderTemplateAsync, which is why it can offer "A4 横版" and
        // "A4 竖版".
        CanvasRatios = toolId switch
        {
            ToolId.GifComposer => ["自动", "1:1", "4:3", "3:4", "16:9", "9:16"],
            ToolId.TemplateDesign => ["1:1", "4:3", "3:4", "16:9", "9:16", "3:2", "2:3", "5:4", "4:5", "A4 横版", "A4 竖版"],
            ToolId.PortraitStyle => ["原图", "1:1", "4:3", "3:4", "16:9", "9:16", "3:2", "2:3", "5:4", "4:5"],
            ToolId.ImageExpansion => ["1:1", "4:3", "3:4", "16:9", "9:16", "5:4", "4:5"],
            ToolId.TextToImage => ["1:1", "4:3", "3:4", "3:2", "2:3", "5:4", "4:5", "16:9", "9:16", "2:1", "1:2", "21:9", "9:21"],
            _ => ["1:1", "4:3", "3:4", "16:9"]
        };
        // The portrait labels are mapped by ParsePortraitStyle; template and text-to-image pass
        // the chosen label as a raw string to their services.
        StyleOptions = toolId == ToolId.TemplateDesign
            ? ["自然", "清新", "简洁", "明快", "沉静", "商务", "科技", "暖调", "极简", "节日"]
            : toolId == ToolId.PortraitStyle
                ? ["自然", "清新", "明快", "沉静", "暖阳", "冷调", "胶片", "黑白", "电影", "柔光"]
            : ["自然", "简洁", "明快", "沉静"];
        // Tool-specific defaults are applied through the property setters so dependent flags such
        // as ShowsQuality are raised; ResetRecommendedSettings repeats the same choices.
        if (toolId is ToolId.VideoRemoval or ToolId.VideoWatermark or ToolId.VideoConversion) OutputFormat = "MP4";
        if (toolId == ToolId.AudioExtraction) OutputFormat = "FLAC";
        if (toolId == ToolId.ImageCompression) OutputFormat = "保留原格式";
        // "自动" maps to the automatic GIF canvas in ParseGifRatio and to 0 in ParseRatio.
        if (toolId == ToolId.GifComposer) CanvasRatio = "自动";
        // "原图" keeps the portrait output at its source ratio, which also hides the expansion
        // controls through ShowsExpansion.
        if (toolId == ToolId.PortraitStyle) CanvasRatio = "原图";
        // The link tool needs pasted text instead of files, so it starts with its own prompt.
        if (toolId == ToolId.LinkMediaExtraction) StatusMessage = "请粘贴视频分享文案或 HTTPS 直链。";
    }

    public ToolDefinition Tool { get; }

    /// <summary>
    /// Read-only for the view; each operation in this class writes its outcome here.
    /// </summary>
    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    /// <summary>
    /// True for the whole of ProcessAsync; the view uses IsNotBusy and CanStart to lock controls
    /// during a run.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // Busy state feeds several derived flags, so each one is raised whenever it changes.
            if (SetProperty(ref _isBusy, value))
            {
                OnPropertyChanged(nameof(IsNotBusy));
                OnPropertyChanged(nameof(CanStart));
                OnPropertyChanged(nameof(CanClearWorkspace));
            }
        }
    }

    public bool IsNotBusy => !IsBusy;

    /// <summary>
    /// Fraction of the overall run from 0 to 1. ProgressSummary shows 0.46 as 46 percent in the
    /// current culture's format.
    /// </summary>
    public double Progress
    {
        get => _progress;
        private set
        {
            // Progress is always held between 0 and 1 before it is stored, and the percentage
            // summary is refreshed only when the value really changes.
            if (SetProperty(ref _progress, Math.Clamp(value, 0, 1))) OnPropertyChanged(nameof(ProgressSummary));
        }
    }

    /// <summary>
    /// Set true at the start of a run and turned off by the first progress report, so a step with
    /// no callback shows "处理中" instead of a percentage.
    /// </summary>
    public bool IsProgressIndeterminate
    {
        get => _isProgressIndeterminate;
        private set
        {
            if (SetProperty(ref _isProgressIndeterminate, value)) OnPropertyChanged(nameof(ProgressSummary));
        }
    }

    public string ProgressSummary => IsProgressIndeterminate ? "处理中" : $"{Progress:P0}";

    /// <summary>
    /// ProcessAsync returns at once while this is false. Every input that feeds it raises CanStart
    /// from its setter or from the notify helpers.
    /// </summary>
    public bool CanStart => !IsBusy
        && HasRequiredInput
        && ResizeConfigurationIssue == null
        && RemovalConfigurationIssue == null
        && LinkConfigurationIssue == null;
    public bool HasResults => Results.Count > 0;
    public bool NoResults => Results.Count == 0;
    public bool HasInputs => Inputs.Count > 0;
    public bool NoInputs => Inputs.Count == 0;
    /// <summary>
    /// The prompt and template tools always show the clear action, because their text fields count
    /// as content even with no files or results.
    /// </summary>
    public bool ShowsClearWorkspaceAction => IsPromptTool || IsTemplateTool || HasInputs || HasResults;
    public bool CanClearWorkspace => IsNotBusy && ShowsClearWorkspaceAction;

    /// <summary>
    /// Each change makes the view read LinkConfigurationIssue and LinkClassificationSummary again,
    /// and both run the classifier on the current text.
    /// </summary>
    public string LinkText
    {
        get => _linkText;
        set
        {
            if (SetProperty(ref _linkText, value))
            {
                OnPropertyChanged(nameof(LinkConfigurationIssue));
                OnPropertyChanged(nameof(HasLinkConfigurationIssue));
                OnPropertyChanged(nameof(LinkClassificationSummary));
                OnPropertyChanged(nameof(CanStart));
            }
        }
    }

    /// <summary>
    /// The link result fields are display-only. ProcessLinkAsync fills them when a download
    /// succeeds, and ClearWorkspace puts them back to "—".
    /// </summary>
    public string LinkResultTitle
    {
        get => _linkResultTitle;
        private set => SetProperty(ref _linkResultTitle, value);
    }

    public string LinkInitialSource
    {
        get => _linkInitialSource;
        private set => SetProperty(ref _linkInitialSource, value);
    }

    public string LinkFinalSource
    {
        get => _linkFinalSource;
        private set => SetProperty(ref _linkFinalSource, value);
    }

    public string LinkMediaType
    {
        get => _linkMediaType;
        private set => SetProperty(ref _linkMediaType, value);
    }

    public string LinkMimeType
    {
        get => _linkMimeType;
        private set => SetProperty(ref _linkMimeType, value);
    }

    public string LinkFileSize
    {
        get => _linkFileSize;
        private set => SetProperty(ref _linkFileSize, value);
    }

    public string LinkVerification
    {
        get => _linkVerification;
        private set => SetProperty(ref _linkVerification, value);
    }

    public string Prompt
    {
        get => _prompt;
        set
        {
            // Text longer than 2000 characters is cut at 2000 instead of rejected, which keeps
            // PromptCharacterCount at most "2000 / 2000"; a surrogate pair at the cut can be
            // split.
            var bounded = value.Length > 2000 ? value[..2000] : value;
            if (SetProperty(ref _prompt, bounded))
            {
                OnPropertyChanged(nameof(PromptCharacterCount));
                OnPropertyChanged(nameof(CanStart));
            }
        }
    }

    /// <summary>
    /// Counts UTF-16 characters of the stored, possibly shortened, prompt. HasRequiredInput checks
    /// the trimmed length instead, so a prompt of spaces shows a count but cannot start.
    /// </summary>
    public string PromptCharacterCount => $"{Prompt.Length} / 2000";

    /// <summary>
    /// Only the title raises CanStart, because a non-blank title is the template tool's single
    /// requirement; subtitle and body may be empty.
    /// </summary>
    public string TemplateTitle
    {
        get => _templateTitle;
        set
        {
            if (SetProperty(ref _templateTitle, value)) OnPropertyChanged(nameof(CanStart));
        }
    }

    public string TemplateSubtitle
    {
        get => _templateSubtitle;
        set => SetProperty(ref _templateSubtitle, value);
    }

    public string TemplateBody
    {
        get => _templateBody;
        set => SetProperty(ref _templateBody, value);
    }

    /// <summary>
    /// Raises CanStart because watermark tools cannot start with blank text.
    /// </summary>
    public string WatermarkText
    {
        get => _watermarkText;
        set
        {
            if (SetProperty(ref _watermarkText, value)) OnPropertyChanged(nameof(CanStart));
        }
    }

    /// <summary>
    /// Video and audio tools also set this, but their processing reads VideoOutputProfile and
    /// AudioFormat. It affects image tools through BuildImageOptions and the quality controls.
    /// </summary>
    public string OutputFormat
    {
        get => _outputFormat;
        set
        {
            if (!SetProperty(ref _outputFormat, value)) return;
            OnPropertyChanged(nameof(ShowsQuality));
            OnPropertyChanged(nameof(ShowsCompressionPresets));
        }
    }

    /// <summary>
    /// A percentage. BuildImageOptions divides it by 100, so 90 is sent as 0.9. The setter does not
    /// clamp; only ApplyCompressionQuality limits the range.
    /// </summary>
    public double Quality
    {
        get => _quality;
        set => SetProperty(ref _quality, value);
    }

    /// <summary>
    /// Target width in pixels, where zero means unset. With the aspect lock on and a known source
    /// size, editing one side rewrites the other.
    /// </summary>
    public int ResizeWidth
    {
        get => _resizeWidth;
        set
        {
            if (!SetProperty(ref _resizeWidth, value)) return;
            if (PreserveAspectRatio && _sourcePixelSize != null && value > 0)
            {
                // Height follows the source aspect ratio: for a 4000 × 3000 source, width 1000
                // gives height 1000 × 0.75 = 750. The guard on value > 0 skips this while the
                // field is being cleared to zero.
                var height = Math.Max(1, (int)Math.Round(value * (_sourcePixelSize.Height / (double)_sourcePixelSize.Width)));
                // The backing field is set directly so this does not re-enter the ResizeHeight
                // setter and recompute the width from the rounded height.
                SetProperty(ref _resizeHeight, height, nameof(ResizeHeight));
            }
            // The resize summary, the issue check and CanStart are refreshed even when the lock is
            // off and only this side changed.
            NotifyResizeStateChanged();
        }
    }

    public int ResizeHeight
    {
        get => _resizeHeight;
        set
        {
            if (!SetProperty(ref _resizeHeight, value)) return;
            if (PreserveAspectRatio && _sourcePixelSize != null && value > 0)
            {
                // Inverse of the width case: for a 4000 × 3000 source, height 750 gives width 750
                // × 4/3 = 1000.
                var width = Math.Max(1, (int)Math.Round(value * (_sourcePixelSize.Width / (double)_sourcePixelSize.Height)));
                // The backing field is set directly for the same reason, so the two setters never
                // ping-pong through rounding.
                SetProperty(ref _resizeWidth, width, nameof(ResizeWidth));
            }
            NotifyResizeStateChanged();
        }
    }

    /// <summary>
    /// Besides linking the two fields, the lock changes ResolveResizeOutputSize from "use both
    /// values" to "fit inside the box".
    /// </summary>
    public bool PreserveAspectRatio
    {
        get => _preserveAspectRatio;
        set
        {
            if (!SetProperty(ref _preserveAspectRatio, value)) return;
            // Turning the lock off leaves both values as they are.
            if (value && _sourcePixelSize != null && ResizeWidth > 0)
            {
                // Turning the lock back on makes the width authoritative and recomputes the height
                // from it.
                var height = Math.Max(1, (int)Math.Round(ResizeWidth * (_sourcePixelSize.Height / (double)_sourcePixelSize.Width)));
                SetProperty(ref _resizeHeight, height, nameof(ResizeHeight));
            }
            NotifyResizeStateChanged();
        }
    }

    /// <summary>
    /// Shared by expansion, GIF, template, text-to-image and portrait tools. For the portrait tool
    /// it also decides whether the expansion sliders appear.
    /// </summary>
    public string CanvasRatio
    {
        get => _canvasRatio;
        set
        {
            if (!SetProperty(ref _canvasRatio, value)) return;
            OnPropertyChanged(nameof(ShowsExpansion));
        }
    }
    public string Style { get => _style; set => SetProperty(ref _style, value); }
    /// <summary>
    /// SelectedVideoOutput derives container and codec from this label, and the "MP4" prefix
    /// controls whether the network option is shown.
    /// </summary>
    public string VideoOutputProfile
    {
        get => _videoOutputProfile;
        set
        {
            if (SetProperty(ref _videoOutputProfile, value)) OnPropertyChanged(nameof(ShowsOptimizeForNetwork));
        }
    }
    public bool VideoPreservesAudio { get => _videoPreservesAudio; set => SetProperty(ref _videoPreservesAudio, value); }
    public bool VideoOptimizesForNetwork { get => _videoOptimizesForNetwork; set => SetProperty(ref _videoOptimizesForNetwork, value); }
    public string AudioFormat { get => _audioFormat; set => SetProperty(ref _audioFormat, value); }
    public string OcrOutputFormat { get => _ocrOutputFormat; set => SetProperty(ref _ocrOutputFormat, value); }
    public bool OcrPreservesParagraphs { get => _ocrPreservesParagraphs; set => SetProperty(ref _ocrPreservesParagraphs, value); }
    /// <summary>
    /// Each region edge re-runs the removal check and CanStart, so an out-of-frame value disables
    /// starting as soon as it is typed.
    /// </summary>
    public double RegionX { get => _regionX; set { if (SetProperty(ref _regionX, value)) NotifyRemovalStateChanged(); } }
    public double RegionY { get => _regionY; set { if (SetProperty(ref _regionY, value)) NotifyRemovalStateChanged(); } }
    public double RegionWidth { get => _regionWidth; set { if (SetProperty(ref _regionWidth, value)) NotifyRemovalStateChanged(); } }
    public double RegionHeight { get => _regionHeight; set { if (SetProperty(ref _regionHeight, value)) NotifyRemovalStateChanged(); } }
    /// <summary>
    /// Feather and sampling offset are sent in pixels, not as percentages of the frame.
    /// </summary>
    public double Feather { get => _feather; set => SetProperty(ref _feather, value); }
    public double SamplingOffset { get => _samplingOffset; set => SetProperty(ref _samplingOffset, value); }
    public double Intensity { get => _intensity; set => SetProperty(ref _intensity, value); }
    public double FrameDuration { get => _frameDuration; set => SetProperty(ref _frameDuration, value); }
    public int LoopCount { get => _loopCount; set => SetProperty(ref _loopCount, value); }
    /// <summary>
    /// Spacing only matters for a tiled watermark, so toggling tiling shows or hides the spacing
    /// control.
    /// </summary>
    public bool RepeatedWatermark
    {
        get => _repeatedWatermark;
        set
        {
            if (SetProperty(ref _repeatedWatermark, value)) OnPropertyChanged(nameof(ShowsWatermarkSpacing));
        }
    }
    /// <summary>
    /// Opacity is a percentage, divided by 100 in BuildWatermark.
    /// </summary>
    public double WatermarkOpacity { get => _watermarkOpacity; set => SetProperty(ref _watermarkOpacity, value); }
    public double WatermarkRotation { get => _watermarkRotation; set => SetProperty(ref _watermarkRotation, value); }
    /// <summary>
    /// Passed unchanged as SpacingMultiplier.
    /// </summary>
    public double WatermarkSpacing { get => _watermarkSpacing; set => SetProperty(ref _watermarkSpacing, value); }
    /// <summary>
    /// When enabled, BuildWatermark picks a translucent box in the colour opposite to the text:
    /// white behind dark text, black behind white text.
    /// </summary>
    public bool WatermarkUsesBackground { get => _watermarkUsesBackground; set => SetProperty(ref _watermarkUsesBackground, value); }
    public bool WatermarkUsesDarkText
    {
        get => _watermarkUsesDarkText;
        set
        {
            if (SetProperty(ref _watermarkUsesDarkText, value)) OnPropertyChanged(nameof(WatermarkTextColor));
        }
    }
    public string WatermarkTextColor
    {
        // The colour label is only a view of the dark-text flag; any value other than "黑色" sets
        // white.
        get => WatermarkUsesDarkText ? "黑色" : "白色";
        set => WatermarkUsesDarkText = value == "黑色";
    }
    /// <summary>
    /// Used only when the app settings do not force metadata removal; CanPreserveMetadata reports
    /// whether that setting allows the choice.
    /// </summary>
    public bool PreservesMetadata
    {
        get => _preservesMetadata;
        set => SetProperty(ref _preservesMetadata, value);
    }
    /// <summary>
    /// A percentage, divided by 100 in BuildImageOptions.
    /// </summary>
    public double EdgeEnhancement { get => _edgeEnhancement; set => SetProperty(ref _edgeEnhancement, value); }
    public string ClarityMode
    {
        get => _clarityMode;
        set
        {
            if (!SetProperty(ref _clarityMode, value)) return;
            // Choosing a mode overwrites all six sliders and turns monochrome cleanup off, so any
            // manual tuning is replaced.
            ApplyClarityPresetValues(value);
            OnPropertyChanged(nameof(ShowsMonochromeCleanup));
        }
    }
    /// <summary>
    /// The clarity sliders can be tuned freely after a preset; ResetClarityPreset brings back the
    /// preset numbers for the current mode.
    /// </summary>
    public double ClarityNoiseReduction { get => _clarityNoiseReduction; set => SetProperty(ref _clarityNoiseReduction, value); }
    public double ClarityDetailEnhancement { get => _clarityDetailEnhancement; set => SetProperty(ref _clarityDetailEnhancement, value); }
    public double ClarityTextureSuppression { get => _clarityTextureSuppression; set => SetProperty(ref _clarityTextureSuppression, value); }
    public double ClaritySpotReduction { get => _claritySpotReduction; set => SetProperty(ref _claritySpotReduction, value); }
    public double ClarityFadeCorrection { get => _clarityFadeCorrection; set => SetProperty(ref _clarityFadeCorrection, value); }
    public double ClarityContrast { get => _clarityContrast; set => SetProperty(ref _clarityContrast, value); }
    public bool ClarityMonochromeCleanup { get => _clarityMonochromeCleanup; set => SetProperty(ref _clarityMonochromeCleanup, value); }
    /// <summary>
    /// Collects the text of every image in the current run. It is cleared when a run starts and
    /// when the workspace is cleared.
    /// </summary>
    public string OcrText { get => _ocrText; private set => SetProperty(ref _ocrText, value); }

    public bool HasReferenceImage => _referenceImage != null;
    public byte[]? ReferenceImageJpegData => _referenceImage?.JpegData;
    /// <summary>
    /// The summary reads the source name, pixel size and byte-size text straight from the processed
    /// reference.
    /// </summary>
    public string ReferenceImageSummary => _referenceImage == null
        ? "未添加参考图，将仅根据文字生成。"
        : $"已作为图1准备发送 · {_referenceImage.SourceName} · {_referenceImage.PixelWidth} × {_referenceImage.PixelHeight} · 安全 JPEG {_referenceImage.ByteCountDescription}";
    /// <summary>
    /// BuildRemoval maps "定向" and "平坦"; any other label, including the default "均衡", becomes
    /// Balanced.
    /// </summary>
    public string RemovalMode { get => _removalMode; set => SetProperty(ref _removalMode, value); }
    /// <summary>
    /// BuildWatermark maps the eight named positions; the default "右下" and any unknown label fall
    /// to BottomRight.
    /// </summary>
    public string WatermarkAnchor { get => _watermarkAnchor; set => SetProperty(ref _watermarkAnchor, value); }
    public double WatermarkFontScale { get => _watermarkFontScale; set => SetProperty(ref _watermarkFontScale, value); }
    /// <summary>
    /// Playback, content mode and background are labels that ProcessGifAsync maps to enum values,
    /// accepting short and long forms for some of them.
    /// </summary>
    public string GifPlayback { get => _gifPlayback; set => SetProperty(ref _gifPlayback, value); }
    public string GifContentMode { get => _gifContentMode; set => SetProperty(ref _gifContentMode, value); }
    public string GifBackground { get => _gifBackground; set => SetProperty(ref _gifBackground, value); }
    public int GifMaximumDimension { get => _gifMaximumDimension; set => SetProperty(ref _gifMaximumDimension, value); }
    public double ExpansionBlur { get => _expansionBlur; set => SetProperty(ref _expansionBlur, value); }
    public double ExpansionEdgeDetail { get => _expansionEdgeDetail; set => SetProperty(ref _expansionEdgeDetail, value); }
    public double ExpansionBlendExtent { get => _expansionBlendExtent; set => SetProperty(ref _expansionBlendExtent, value); }
    /// <summary>
    /// ProcessOneAsync treats "透明抠图" as transparent output and any other label as a background
    /// fill.
    /// </summary>
    public string IdPhotoOutputMode { get => _idPhotoOutputMode; set => SetProperty(ref _idPhotoOutputMode, value); }
    public IdPhotoSpec SelectedIdPhotoSpec
    {
        get => _selectedIdPhotoSpec;
        set => SetProperty(ref _selectedIdPhotoSpec, value);
    }
    public string IdPhotoBackground { get => _idPhotoBackground; set => SetProperty(ref _idPhotoBackground, value); }
    public string IdPhotoRenderStyle { get => _idPhotoRenderStyle; set => SetProperty(ref _idPhotoRenderStyle, value); }
    public string IdPhotoDpi { get => _idPhotoDpi; set => SetProperty(ref _idPhotoDpi, value); }
    public bool IdPhotoHd { get => _idPhotoHd; set => SetProperty(ref _idPhotoHd, value); }
    public bool IdPhotoBeauty { get => _idPhotoBeauty; set => SetProperty(ref _idPhotoBeauty, value); }
    public IReadOnlyList<IdPhotoSpec> IdPhotoSpecs => IdPhotoSpec.All;

    /// <summary>
    /// The three option lists are assigned once in the constructor from the tool id.
    /// </summary>
    public IReadOnlyList<string> ImageOutputFormats { get; }
    public IReadOnlyList<string> CanvasRatios { get; }
    public IReadOnlyList<string> StyleOptions { get; }

    public bool IsLinkTool => Tool.Id == ToolId.LinkMediaExtraction;
    public bool IsPromptTool => Tool.Id == ToolId.TextToImage;
    /// <summary>
    /// Groups tools by what their results are; video, audio, text, GIF and link tools have their
    /// own kind and all other tools export images.
    /// </summary>
    public WorkspaceExportKind ExportKind => Tool.Id switch
    {
        ToolId.VideoRemoval or ToolId.VideoWatermark or ToolId.VideoConversion => WorkspaceExportKind.Video,
        ToolId.AudioExtraction => WorkspaceExportKind.Audio,
        ToolId.ImageTextRecognition => WorkspaceExportKind.Text,
        ToolId.GifComposer => WorkspaceExportKind.Gif,
        ToolId.LinkMediaExtraction => WorkspaceExportKind.Media,
        _ => WorkspaceExportKind.Image
    };
    public string ExportResultName => ExportKind switch
    {
        WorkspaceExportKind.Video => "视频",
        WorkspaceExportKind.Audio => "音频",
        WorkspaceExportKind.Text => "文字",
        WorkspaceExportKind.Gif => "GIF",
        WorkspaceExportKind.Media => "媒体",
        _ => "图片"
    };
    /// <summary>
    /// Text-to-image and ID photo say "保存图片", the link tool says "保存媒体", and others combine the
    /// verb with ExportResultName, so the conversion tool shows "导出图片".
    /// </summary>
    public string ExportActionTitle => Tool.Id is ToolId.TextToImage or ToolId.IdPhoto
        ? "保存图片"
        : IsLinkTool ? "保存媒体" : "导出" + ExportResultName;
    public bool IsTemplateTool => Tool.Id == ToolId.TemplateDesign;
    /// <summary>
    /// Link, prompt and template tools take text instead of files, so they skip the file picker and
    /// drop area.
    /// </summary>
    public bool NeedsFiles => !IsLinkTool && !IsPromptTool && !IsTemplateTool;
    public bool ShowsClipboardFileImport => Tool.InputKind is ToolInputKind.Image or ToolInputKind.ImageCollection;
    public string InputActionTitle => Tool.InputKind switch
    {
        ToolInputKind.Image => "选择图片",
        ToolInputKind.ImageCollection => "选择图片",
        ToolInputKind.Video => "选择视频",
        _ => "选择文件"
    };
    public string InputDropTitle => Tool.InputKind switch
    {
        ToolInputKind.Image => "将图片拖到这里",
        ToolInputKind.ImageCollection => "将一组图片拖到这里",
        ToolInputKind.Video => "将视频拖到这里",
        _ => "将文件拖到这里"
    };
    /// <summary>
    /// The batch wording appears only for image-collection tools that also support batches.
    /// </summary>
    public string FileSupportDescription => Tool.InputKind switch
    {
        ToolInputKind.ImageCollection => SupportsBatch ? "支持常用图片格式，可一次选择多张" : "支持常用图片格式",
        ToolInputKind.Video => "支持 MP4、MOV、M4V、MKV 与 WebM",
        _ => "支持 PNG、JPEG、GIF、BMP、TIFF、WebP 与设备可用格式"
    };
    public string InputCountSummary => $"已加入 {Inputs.Count} 项；原文件保持不变";
    /// <summary>
    /// Text-based tools always show the preview card; file tools show it once something has been
    /// imported.
    /// </summary>
    public bool ShowsPreviewCard => !NeedsFiles || HasInputs;
    public string PreviewTitle => Tool.Id switch
    {
        ToolId.VideoRemoval => "视频预览与水印选区",
        ToolId.TextToImage => "生成图片预览",
        ToolId.IdPhoto => "证件照原图与制作结果",
        ToolId.ImageTextRecognition => "原图与识别文本",
        ToolId.GifComposer => "GIF 动图预览",
        ToolId.TemplateDesign => "本地模板海报预览",
        ToolId.SubjectCutout => "原图与透明主体",
        ToolId.ImageExpansion => "原图与扩展画布",
        ToolId.ImageUpscale => "原始与目标像素尺寸",
        ToolId.PortraitStyle => "原图与本地风格结果",
        ToolId.AudioExtraction => "媒体导出检查",
        _ => "工作画布"
    };
    public bool ShowsWatermark => Tool.Id is ToolId.ImageWatermark or ToolId.VideoWatermark;
    public bool ShowsWatermarkSpacing => ShowsWatermark && RepeatedWatermark;
    public bool ShowsRemovalRegion => Tool.Id is ToolId.ImageRemoval or ToolId.VideoRemoval;
    public bool ShowsResize => Tool.Id == ToolId.ImageUpscale;
    public bool ShowsImageFormat => Tool.Id is ToolId.ImageRemoval or ToolId.ImageClarity or ToolId.ImageUpscale
        or ToolId.ImageExpansion or ToolId.ImageWatermark or ToolId.ImageConversion or ToolId.ImageCompression or ToolId.PortraitStyle;
    /// <summary>
    /// Depends on Inputs as well as OutputFormat, which is why AddInputs, ClearWorkspace and
    /// ResetRecommendedSettings raise it again.
    /// </summary>
    public bool ShowsQuality
    {
        get
        {
            if (!ShowsImageFormat) return false;
            // Quality is shown only for lossy targets. With "保留原格式" every loaded input must be
            // JPEG or HEIC; a mixed batch or an empty list hides the slider.
            return OutputFormat is "JPEG" or "HEIC"
                || (OutputFormat == "保留原格式" && Inputs.Count > 0 &&
                    Inputs.All(path => Path.GetExtension(path).ToLowerInvariant() is ".jpg" or ".jpeg" or ".heic" or ".heif"));
        }
    }
    public bool CanPreserveMetadata => !_services.Settings.ForceRemoveImageMetadata;
    public bool ShowsVideoOptions => Tool.Id is ToolId.VideoRemoval or ToolId.VideoWatermark or ToolId.VideoConversion;
    /// <summary>
    /// Tied to the profile prefix, matching BuildVideoOptions, which sends the network flag only
    /// for MP4.
    /// </summary>
    public bool ShowsOptimizeForNetwork => VideoOutputProfile.StartsWith("MP4", StringComparison.Ordinal);
    public bool ShowsAudioOptions => Tool.Id == ToolId.AudioExtraction;
    public bool ShowsOcrOptions => Tool.Id == ToolId.ImageTextRecognition;
    public bool ShowsCanvasRatio => Tool.Id is ToolId.ImageExpansion or ToolId.GifComposer or ToolId.TemplateDesign or ToolId.TextToImage or ToolId.PortraitStyle;
    public bool ShowsStyle => Tool.Id is ToolId.TemplateDesign or ToolId.TextToImage or ToolId.PortraitStyle;
    public bool ShowsIntensity => Tool.Id == ToolId.PortraitStyle;
    public bool ShowsClarity => Tool.Id == ToolId.ImageClarity;
    /// <summary>
    /// Monochrome cleanup is offered only in the two modes meant for old photos and scans.
    /// </summary>
    public bool ShowsMonochromeCleanup => ShowsClarity && ClarityMode is "老照片优化" or "扫描去网纹";
    public bool ShowsImageRemovalMode => Tool.Id == ToolId.ImageRemoval;
    public string RemovalStrengthTitle => Tool.Id == ToolId.VideoRemoval ? "模糊强度" : "内部羽化";
    public bool ShowsGif => Tool.Id == ToolId.GifComposer;
    public bool ShowsIdPhoto => Tool.Id == ToolId.IdPhoto;
    public bool ShowsGeneralStartAction => !ShowsIdPhoto;
    /// <summary>
    /// The portrait tool needs expansion settings only when it pads to a new ratio, not when it
    /// keeps "原图".
    /// </summary>
    public bool ShowsExpansion => Tool.Id == ToolId.ImageExpansion
        || (Tool.Id == ToolId.PortraitStyle && CanvasRatio != "原图");
    public bool ShowsOcrResult => Tool.Id == ToolId.ImageTextRecognition;
    public bool SupportsBatch => Tool.SupportsBatch;
    /// <summary>
    /// The compression presets appear only when quality itself is shown for the compression tool.
    /// </summary>
    public bool ShowsCompressionPresets => Tool.Id == ToolId.ImageCompression && ShowsQuality;
    public bool ShowsSubjectCutoutInfo => Tool.Id == ToolId.SubjectCutout;
    public bool IsLocalTool => Tool.Availability == CapabilityAvailability.LocalReady;
    public string ParameterSectionTitle => Tool.Id switch
    {
        ToolId.ImageRemoval or ToolId.VideoRemoval => "消除参数",
        ToolId.ImageWatermark or ToolId.VideoWatermark => "标记设置",
        ToolId.ImageConversion or ToolId.VideoConversion or ToolId.AudioExtraction or ToolId.ImageTextRecognition or ToolId.GifComposer or ToolId.ImageCompression => "转换设置",
        ToolId.IdPhoto => "证件照设置",
        ToolId.TemplateDesign or ToolId.TextToImage => "创作设置",
        ToolId.PortraitStyle => "风格设置",
        _ => "处理设置"
    };
    public string CanvasRatioTitle => Tool.Id == ToolId.PortraitStyle ? "输出比例" : "画布比例";
    public string StyleTitle => Tool.Id == ToolId.PortraitStyle ? "人像风格" : "视觉方向";
    /// <summary>
    /// Shows the first input's pixel size, read by RefreshSourcePixelSize.
    /// </summary>
    public string SourcePixelSummary => _sourcePixelSize == null
        ? "导入图片后显示原始像素"
        : $"原图：{_sourcePixelSize.Width} × {_sourcePixelSize.Height} px";
    /// <summary>
    /// Compares the resolved output with the source. Growth on either side counts as "放大" first, so
    /// 2000 × 1500 resized to 2400 × 1200 with the lock off reads as enlarging.
    /// </summary>
    public string ResizeOutputSummary
    {
        get
        {
            if (_sourcePixelSize == null || ResizeWidth <= 0 || ResizeHeight <= 0)
                return "导入图片后自动给出安全的推荐尺寸";
            var output = ResolveResizeOutputSize();
            var direction = output.Width > _sourcePixelSize.Width || output.Height > _sourcePixelSize.Height
                ? "放大"
                : output.Width < _sourcePixelSize.Width || output.Height < _sourcePixelSize.Height
                    ? "缩小"
                    : "原尺寸";
            return $"将输出：{output.Width} × {output.Height} px · {direction}";
        }
    }

    /// <summary>
    /// Checks run in order: positive size, then at most 30000 per requested side, then at most 80
    /// million pixels for the size that will actually be produced.
    /// </summary>
    public string? ResizeConfigurationIssue
    {
        get
        {
            // Resize checks run only once an input is loaded, so an empty workspace does not show
            // an error before anything is chosen.
            if (Tool.Id != ToolId.ImageUpscale || !HasInputs) return null;
            if (ResizeWidth <= 0 || ResizeHeight <= 0) return "目标宽度和高度必须大于 0。";
            if (ResizeWidth > 30000 || ResizeHeight > 30000)
                return "目标宽度和高度不能超过 30000 像素。";
            // With the lock on, the resolved output can be smaller than the requested box, so the
            // pixel limit is checked on the resolved size.
            var output = ResolveResizeOutputSize();
            // The pixel product is computed as long because two sizes of up to 30000 each would
            // overflow int (9 × 10⁸ fits, but the check must not depend on that margin).
            if ((long)output.Width * output.Height > 80_000_000L)
                return "处理结果超过 8000 万像素安全上限，请降低目标尺寸。";
            return null;
        }
    }

    public bool HasResizeConfigurationIssue => ResizeConfigurationIssue != null;

    /// <summary>
    /// Applies only to the two removal tools, and only once something is imported.
    /// </summary>
    public string? RemovalConfigurationIssue
    {
        get
        {
            if (!ShowsRemovalRegion || !HasInputs) return null;
            if (RegionWidth <= 0 || RegionHeight <= 0) return "处理区域的宽度和高度必须大于 0。";
            // Region values are percentages of the frame; a region must fit entirely within 0–100
            // on each axis, such as X 62 plus width 30 = 92.
            if (RegionX < 0 || RegionY < 0
                || RegionX + RegionWidth > 100
                || RegionY + RegionHeight > 100)
                return "处理区域必须完整位于画面范围内。";
            return null;
        }
    }

    public bool HasRemovalConfigurationIssue => RemovalConfigurationIssue != null;

    /// <summary>
    /// Relies on the classifier throwing ProcessingException for text it cannot use; any other
    /// exception type is not caught here.
    /// </summary>
    public string? LinkConfigurationIssue
    {
        get
        {
            if (!IsLinkTool) return null;
            if (string.IsNullOrWhiteSpace(LinkText)) return "请粘贴包含 HTTPS 链接的分享文字。";
            try
            {
                _ = LinkMediaClassifier.FirstClassification(LinkText);
                // Only the throwing behaviour matters here; the classification is discarded and
                // the exception message becomes the error shown to the user.
                return null;
            }
            catch (ProcessingException exception)
            {
                return exception.Message;
            }
        }
    }

    public bool HasLinkConfigurationIssue => LinkConfigurationIssue != null;

    /// <summary>
    /// The same classification as LinkConfigurationIssue, turned into a sentence naming the
    /// recognised provider and how the media will be fetched.
    /// </summary>
    public string LinkClassificationSummary
    {
        get
        {
            if (string.IsNullOrWhiteSpace(LinkText))
                return "等待识别分享链接。";
            try
            {
                var classification = LinkMediaClassifier.FirstClassification(LinkText);
                // Providers not listed here show "未知平台".
                var provider = classification.Provider switch
                {
                    LinkMediaProvider.DirectHttps => "HTTPS 直链",
                    LinkMediaProvider.Douyin => "抖音",
                    LinkMediaProvider.WeChatChannels => "微信视频号",
                    LinkMediaProvider.YouTube => "YouTube",
                    LinkMediaProvider.TikTok => "TikTok",
                    LinkMediaProvider.Bilibili => "哔哩哔哩",
                    LinkMediaProvider.Xiaohongshu => "小红书",
                    LinkMediaProvider.Instagram => "Instagram",
                    LinkMediaProvider.Vimeo => "Vimeo",
                    _ => "未知平台"
                };
                // RequiresCloudResolution also selects the remote resolve step in
                // ProcessLinkAsync, so this text and the run take the same path.
                return classification.RequiresCloudResolution
                    ? $"已识别：{provider}。将通过已配置的 CloudBase 解析接口取得真实媒体地址，再校验并下载。"
                    : $"已识别：{provider}。下载后会校验媒体容器，网页或非媒体响应不会伪装为成功。";
            }
            catch (ProcessingException exception)
            {
                return exception.Message;
            }
        }
    }

    /// <summary>
    /// Fixed description text per tool; tools not listed get the generic read-only statement.
    /// </summary>
    public string LocalCapabilityDescription => Tool.Id switch
    {
        ToolId.ImageRemoval => "本地框外采样与融合修补；不会恢复被水印覆盖的真实像素。",
        ToolId.VideoRemoval => "本地 FFmpeg 对固定区域做模糊遮蔽，不会恢复被覆盖内容。",
        ToolId.SubjectCutout => "在本机识别醒目前景并导出透明 PNG；复杂背景需要授权分割模型。",
        ToolId.ImageClarity => "本地多级降噪、去网纹、斑点抑制、褪色校正与细节增强。",
        ToolId.ImageUpscale => "本地 Lanczos 放大或缩小，可增强边缘，但不会生成不存在的 AI 细节。",
        ToolId.ImageExpansion => "镜像延展与三级渐变融合补足比例，原图主体保持原始像素。",
        ToolId.VideoWatermark or ToolId.ImageWatermark => "支持位置、颜色、旋转、底色、平铺和批量变量。",
        ToolId.ImageConversion => "批量转换可用格式，并按格式显示真正有效的质量参数。",
        ToolId.VideoConversion => "本地 FFmpeg 批量转换容器和编码，可选是否保留音轨。",
        ToolId.AudioExtraction => "本地批量生成 FLAC 或 WAV，不修改原视频。",
        ToolId.ImageTextRecognition => "使用 Windows OCR 本地识别，结果可导出为 TXT、Markdown 或 JSON。",
        ToolId.GifComposer => "本地合成 GIF，可调顺序、比例、适配、背景、帧时长、循环和最长边。",
        ToolId.ImageCompression => "批量重新编码图片，通过格式和质量平衡清晰度与体积。",
        ToolId.TemplateDesign => "本地排版生成多比例、多视觉方向的 PNG 海报。",
        ToolId.PortraitStyle => "本地应用十种风格，可保留原比例或补足新画布。",
        _ => "该工具在本机处理，原文件保持只读，结果另存为新文件。"
    };

    /// <summary>
    /// Each tool kind has its own readiness rule: the link tool needs text, the prompt tool 2–2000
    /// trimmed characters, the poster tool a title, and file tools need inputs plus watermark text
    /// where a watermark is shown. GIF needs at least two frames.
    /// </summary>
    private bool HasRequiredInput => IsLinkTool
        ? !string.IsNullOrWhiteSpace(LinkText)
        : IsPromptTool
            ? Prompt.Trim().Length is >= 2 and <= 2000
            : IsTemplateTool
                ? !string.IsNullOrWhiteSpace(TemplateTitle)
                : (!ShowsWatermark || !string.IsNullOrWhiteSpace(WatermarkText)) && Inputs.Count >
                  (Tool.Id == ToolId.GifComposer ? 1 : 0);

    /// <summary>
    /// Filters the paths, adds the new ones to Inputs, refreshes the source pixel size and raises
    /// every flag computed from Inputs. It finishes with a status line that reports what happened.
    /// </summary>
    public void AddInputs(IEnumerable<string> paths)
    {
        var added = 0;
        var ignored = 0;
        // Files that no longer exist are skipped without being counted, so they do not appear in
        // the ignored count.
        foreach (var path in paths.Where(File.Exists))
        {
            // A file that exists but has an extension this tool does not accept is counted as
            // ignored.
            if (!AcceptsInput(path)) { ignored++; continue; }
            // Paths are compared without case, as Windows paths are, so the same file chosen twice
            // is added only once.
            if (!Inputs.Contains(path, StringComparer.OrdinalIgnoreCase))
            {
                Inputs.Add(path);
                added++;
                // For single-input tools the loop stops after the first newly added file; a
                // duplicate does not count, so the next new path can still be taken.
                if (!SupportsBatch) break;
            }
        }
        // The pixel size always comes from the first input, so adding more files to a batch does
        // not change the resize reference.
        RefreshSourcePixelSize();
        // All of these are computed from Inputs, so they are raised by hand after the list
        // changes.
        OnPropertyChanged(nameof(CanStart));
        OnPropertyChanged(nameof(ShowsQuality));
        OnPropertyChanged(nameof(ShowsCompressionPresets));
        OnPropertyChanged(nameof(HasInputs));
        OnPropertyChanged(nameof(NoInputs));
        OnPropertyChanged(nameof(InputCountSummary));
        OnPropertyChanged(nameof(ShowsPreviewCard));
        OnPropertyChanged(nameof(ShowsClearWorkspaceAction));
        OnPropertyChanged(nameof(CanClearWorkspace));
        OnPropertyChanged(nameof(RemovalConfigurationIssue));
        OnPropertyChanged(nameof(HasRemovalConfigurationIssue));
        // The plain message reports the total in Inputs, not only the new files: with two already
        // loaded and one added it says 3. The ignored variant reports only the files added in this
        // call.
        StatusMessage = Inputs.Count == 0
            ? "没有导入符合当前工具类型的文件。"
            : ignored > 0 ? $"已导入 {added} 个文件，忽略 {ignored} 个不支持的文件。" : $"已导入 {Inputs.Count} 个文件。";
    }

    /// <summary>
    /// Cancels any run, deletes staged files, empties inputs and results, and resets link and
    /// resize state. Parameter values such as watermark or template text are kept.
    /// </summary>
    public void ClearWorkspace()
    {
        // Cancelling first stops a running task from adding new results to the collection that is
        // about to be cleared.
        Cancel();
        // Inputs is emptied before the flags below are raised, so they all read the empty state.
        Inputs.Clear();
        foreach (var result in Results)
        {
            SafeFileExportService.TryDelete(result.StagingPath);
            // A preview file is deleted separately only when it is a different file; when the
            // preview is the staged file itself, one delete is enough.
            if (!string.IsNullOrWhiteSpace(result.PreviewPath) &&
                !string.Equals(result.PreviewPath, result.StagingPath, StringComparison.OrdinalIgnoreCase))
                SafeFileExportService.TryDelete(result.PreviewPath);
        }
        // The staged files are deleted first, then the list is emptied, so no result stays visible
        // after its file is gone.
        Results.Clear();
        OcrText = string.Empty;
        // Only the link and prompt texts are cleared; each setter raises CanStart and the related
        // link checks.
        if (IsLinkTool) LinkText = string.Empty;
        if (IsPromptTool) Prompt = string.Empty;
        LinkResultTitle = "等待解析媒体";
        LinkInitialSource = "—";
        LinkFinalSource = "—";
        LinkMediaType = "—";
        LinkMimeType = "—";
        LinkFileSize = "—";
        LinkVerification = "—";
        // Fields are cleared directly, so the matching notifications follow further down.
        _referenceImage = null;
        _sourcePixelSize = null;
        if (Tool.Id == ToolId.ImageUpscale)
        {
            // The fields are zeroed directly to avoid the setters' aspect recalculation; the
            // notifications below refresh the resize state.
            SetProperty(ref _resizeWidth, 0, nameof(ResizeWidth));
            SetProperty(ref _resizeHeight, 0, nameof(ResizeHeight));
        }
        OnPropertyChanged(nameof(HasReferenceImage));
        OnPropertyChanged(nameof(ReferenceImageSummary));
        OnPropertyChanged(nameof(SourcePixelSummary));
        OnPropertyChanged(nameof(ResizeOutputSummary));
        OnPropertyChanged(nameof(ResizeConfigurationIssue));
        OnPropertyChanged(nameof(HasResizeConfigurationIssue));
        OnPropertyChanged(nameof(RemovalConfigurationIssue));
        OnPropertyChanged(nameof(HasRemovalConfigurationIssue));
        OnPropertyChanged(nameof(HasInputs));
        OnPropertyChanged(nameof(NoInputs));
        OnPropertyChanged(nameof(InputCountSummary));
        OnPropertyChanged(nameof(ShowsPreviewCard));
        // Goes through the setter, so ProgressSummary is refreshed as well.
        Progress = 0;
        StatusMessage = "工作区已清理，输入文件未修改。";
        OnPropertyChanged(nameof(CanStart));
        OnPropertyChanged(nameof(ShowsQuality));
        OnPropertyChanged(nameof(HasResults));
        OnPropertyChanged(nameof(NoResults));
        OnPropertyChanged(nameof(ShowsClearWorkspaceAction));
        OnPropertyChanged(nameof(CanClearWorkspace));
    }

    /// <summary>
    /// Only signals the active run; ProcessAsync's finally block disposes the source. When no run
    /// is active the field is null and nothing happens.
    /// </summary>
    public void Cancel()
    {
        _activeCancellation?.Cancel();
    }

    /// <summary>
    /// Imports one user-selected local reference image for optional text-to-image guidance.
    /// The original is decoded only to derive a bounded JPEG on a worker thread; no file is
    /// modified and the JPEG is submitted to the server only when generation starts.
    /// </summary>
    public async Task SetReferenceImageAsync(string inputPath, CancellationToken cancellationToken = default)
    {
        // Checked before the worker starts, so an already cancelled token throws without decoding
        // anything.
        cancellationToken.ThrowIfCancellationRequested();
        // Decoding runs on a worker thread; the field is replaced only after success, so a failed
        // or cancelled import keeps the previous reference.
        var reference = await Task.Run(
            () => WanReferenceImageProcessor.MakeSafeJpeg(inputPath),
            cancellationToken);
        // Assigned after the await, so the summary properties below reflect the new image.
        _referenceImage = reference;
        OnPropertyChanged(nameof(HasReferenceImage));
        OnPropertyChanged(nameof(ReferenceImageSummary));
        StatusMessage = "参考图已在本机安全处理；生成时会作为图1发送并优先保留其可识别特征。";
    }

    public void RemoveReferenceImage()
    {
        // Clears the field directly and raises the two properties computed from it.
        _referenceImage = null;
        OnPropertyChanged(nameof(HasReferenceImage));
        OnPropertyChanged(nameof(ReferenceImageSummary));
        StatusMessage = "已移除参考图，将仅根据文字生成。";
    }

    /// <summary>
    /// Setting ClarityMode to its current value raises nothing, so this calls the preset method
    /// directly to restore the sliders.
    /// </summary>
    public void ResetClarityPreset() => ApplyClarityPresetValues(ClarityMode);

    /// <summary>
    /// Restores the recommended defaults while deliberately leaving imported
    /// files, the selected function and task results untouched.
    /// </summary>
    public void ResetRecommendedSettings()
    {
        // Each assignment goes through its setter, so dependent flags and checks are raised as if
        // the user had changed them.
        RemovalMode = "均衡";
        Feather = 18;
        SamplingOffset = 6;
        WatermarkText = "水铭印";
        WatermarkOpacity = 72;
        WatermarkFontScale = 1;
        WatermarkAnchor = "右下";
        WatermarkRotation = 0;
        WatermarkSpacing = 2.6;
        WatermarkUsesBackground = true;
        WatermarkUsesDarkText = false;
        RepeatedWatermark = false;
        Quality = 90;
        PreservesMetadata = false;
        // If the lock was off, switching it on here also recomputes the height from the current
        // width.
        PreserveAspectRatio = true;
        EdgeEnhancement = 15;
        ExpansionBlur = 65;
        ExpansionEdgeDetail = 76;
        ExpansionBlendExtent = 72;
        Intensity = 70;
        VideoOutputProfile = "MP4 · H.264";
        VideoPreservesAudio = true;
        VideoOptimizesForNetwork = true;
        AudioFormat = "FLAC";
        OcrOutputFormat = "TXT";
        OcrPreservesParagraphs = true;
        FrameDuration = 0.12;
        LoopCount = 0;
        GifMaximumDimension = 1200;
        GifPlayback = "顺序播放";
        GifContentMode = "完整显示";
        GifBackground = "透明";
        IdPhotoOutputMode = "透明抠图";
        SelectedIdPhotoSpec = IdPhotoSpec.All[0];
        IdPhotoBackground = "蓝色";
        IdPhotoRenderStyle = "纯色";
        IdPhotoDpi = "300";
        IdPhotoHd = false;
        IdPhotoBeauty = false;
        // Setting the clarity mode re-applies its preset values, but only if the mode actually
        // changed; otherwise the sliders keep their custom values.
        ClarityMode = "通用清晰";
        // Same per-tool canvas defaults as the constructor: "自动" for GIF, "原图" for portrait, and
        // "1:1" otherwise.
        CanvasRatio = Tool.Id == ToolId.GifComposer ? "自动" : Tool.Id == ToolId.PortraitStyle ? "原图" : "1:1";
        Style = "自然";
        // Same per-tool format defaults as the constructor, with PNG for the remaining tools.
        OutputFormat = Tool.Id is ToolId.VideoRemoval or ToolId.VideoWatermark or ToolId.VideoConversion ? "MP4"
            : Tool.Id == ToolId.AudioExtraction ? "FLAC" : Tool.Id == ToolId.ImageCompression ? "保留原格式" : "PNG";
        // Resize gets a fresh 2× recommendation from the current source size; with no image loaded
        // this does nothing.
        if (Tool.Id == ToolId.ImageUpscale) ApplyResizeScale(2);
        // Inputs and results are left alone, so the message says the chosen material is kept.
        StatusMessage = $"已恢复{Tool.Title}的推荐参数；已选素材保持不变。";
        OnPropertyChanged(nameof(CanStart));
        OnPropertyChanged(nameof(ShowsQuality));
        OnPropertyChanged(nameof(ShowsCompressionPresets));
    }

    /// <summary>
    /// "顶部" and "居中" are matched by name and any other label gives the bottom band. Each preset
    /// fits within 100: 18 + 64 = 82, and 74 + 18 = 92.
    /// </summary>
    public void ApplyRemovalPreset(string placement)
    {
        var region = placement switch
        {
            "顶部" => (18d, 8d, 64d, 18d),
            "居中" => (25d, 39d, 50d, 22d),
            _ => (18d, 74d, 64d, 18d)
        };
        // Each setter re-runs the removal check, so the issue and CanStart are current once all
        // four are set.
        RegionX = region.Item1;
        RegionY = region.Item2;
        RegionWidth = region.Item3;
        RegionHeight = region.Item4;
        StatusMessage = $"已将处理区域移动到画面{placement}，可继续精确调整百分比。";
    }

    /// <summary>
    /// Takes a selection drawn on the preview, already in percentages, clamps it into the frame and
    /// stores it rounded to one decimal; announce adds a status line.
    /// </summary>
    public void SetRemovalRegionFromPreview(double x, double y, double width, double height, bool announce)
    {
        // One preview pixel must never collapse the selection to zero width or height.
        // Keeping this in percentage terms makes the gesture resolution-independent.
        x = Math.Clamp(x, 0, 99.9);
        y = Math.Clamp(y, 0, 99.9);
        width = Math.Clamp(width, 0.1, 100 - x);
        height = Math.Clamp(height, 0.1, 100 - y);
        // Rounding to one decimal can push X + width to just over 100 (for example 33.35 + 66.65
        // becoming 33.4 + 66.7 = 100.1), which the removal check then reports.
        RegionX = Math.Round(x, 1);
        RegionY = Math.Round(y, 1);
        RegionWidth = Math.Round(width, 1);
        RegionHeight = Math.Round(height, 1);
        // The status line is optional, so repeated updates while dragging can skip it.
        if (announce)
            StatusMessage = $"已框选消除区域：X {RegionX:0.#}%、Y {RegionY:0.#}%、宽 {RegionWidth:0.#}%、高 {RegionHeight:0.#}%。";
    }

    /// <summary>
    /// Computes a target from the source size, writing both fields directly so the aspect lock does
    /// not rewrite one from the other. A 3000 × 2000 source at 2× gives 6000 × 4000, 24 MP, under
    /// the cap.
    /// </summary>
    public void ApplyResizeScale(double scale)
    {
        if (_sourcePixelSize == null) return;
        // The scale is capped so the result stays near the 80 million pixel limit: a 12 000 × 8
        // 000 source (96 MP) asks for 2× but gets √(80/96) ≈ 0.913, giving about 10 954 × 7 302.
        var boundedScale = Math.Min(scale,
            Math.Sqrt(80_000_000d / _sourcePixelSize.PixelCount));
        SetProperty(ref _resizeWidth,
            Math.Max(1, (int)Math.Round(_sourcePixelSize.Width * boundedScale)), nameof(ResizeWidth));
        SetProperty(ref _resizeHeight,
            Math.Max(1, (int)Math.Round(_sourcePixelSize.Height * boundedScale)), nameof(ResizeHeight));
        NotifyResizeStateChanged();
    }

    public void ApplyCompressionQuality(double qualityPercent)
    {
        // Compression presets are held between 20 % and 100 %.
        Quality = Math.Clamp(qualityPercent, 20, 100);
        // Reports the clamped value, so a request of 10 shows 20%.
        StatusMessage = $"图片压缩质量已设为 {Quality:0}%。";
    }

    /// <summary>
    /// Runs the current tool once over its inputs. Failures and cancellation end up in
    /// StatusMessage instead of escaping, except for failures in the setup steps before the try
    /// block.
    /// </summary>
    public async Task ProcessAsync()
    {
        if (!CanStart) return;
        // Busy is raised before the first await, so CanStart turns false and a second call returns
        // at its first check.
        IsBusy = true;
        Progress = 0;
        IsProgressIndeterminate = true;
        StatusMessage = "正在验证账户和处理权限…";
        // A new token source for each run; Cancel and the finally block use this field.
        _activeCancellation = new CancellationTokenSource();
        try
        {
            // Throws if the account may not process; the catch blocks below turn that into the
            // status message.
            await _services.EnsureProcessingAccessAsync(_activeCancellation.Token);
            StatusMessage = "账户和处理权限验证通过，正在准备处理…";
            // Earlier results are deleted only after access is confirmed, so a failed permission
            // check leaves the previous results in place and still exportable.
            foreach (var result in Results)
            {
                SafeFileExportService.TryDelete(result.StagingPath);
                if (!string.IsNullOrWhiteSpace(result.PreviewPath) &&
                    !string.Equals(result.PreviewPath, result.StagingPath, StringComparison.OrdinalIgnoreCase))
                    SafeFileExportService.TryDelete(result.PreviewPath);
            }
            // Old results and their files are removed before new ones are added, so each run's
            // Results holds only its own output.
            Results.Clear();
            OcrText = string.Empty;
            OnPropertyChanged(nameof(HasResults));
            OnPropertyChanged(nameof(NoResults));
            OnPropertyChanged(nameof(ShowsClearWorkspaceAction));
            OnPropertyChanged(nameof(CanClearWorkspace));
            // Text, link and GIF tools create one job for the whole run; other tools go through
            // the per-file loop below.
            if (Tool.Id == ToolId.TemplateDesign)
            {
                await ProcessTemplateAsync(_activeCancellation.Token);
            }
            else if (Tool.Id == ToolId.TextToImage)
            {
                await ProcessTextToImageAsync(_activeCancellation.Token);
            }
            else if (Tool.Id == ToolId.LinkMediaExtraction)
            {
                await ProcessLinkAsync(_activeCancellation.Token);
            }
            else if (Tool.Id == ToolId.GifComposer)
            {
                await ProcessGifAsync(_activeCancellation.Token);
            }
            else
            {
                // The count is read on every pass and each index is passed along, so per-item
                // progress maps onto the matching slice of the bar.
                for (var index = 0; index < Inputs.Count; index++)
                {
                    var input = Inputs[index];
                    // Each file gets its own queue job. The job's token lets the queue cancel that
                    // one item without stopping the run.
                    var job = _services.Queue.Create(Tool.Title, Path.GetFileName(input));
                    job.Start();

                    // The linked source is disposed at the end of each pass; either the run token
                    // or the job token cancels the item.
                    using var itemCancellation = CancellationTokenSource
                        .CreateLinkedTokenSource(_activeCancellation.Token, job.Token);
                    try
                    {
                        await ProcessOneAsync(input, index, job, itemCancellation.Token);
                        job.Complete("处理完成");
                    }
                    catch (OperationCanceledException) when (job.Token.IsCancellationRequested
                        && !_activeCancellation.IsCancellationRequested)
                    {
                        // Cancelling just this job is recorded and the loop goes on to the next
                        // file.
                        job.MarkCancelled();
                    }
                    catch (OperationCanceledException)
                    {
                        // A cancelled run marks the current job and rethrows, so the outer catch
                        // ends the whole loop.
                        job.MarkCancelled();
                        throw;
                    }
                    catch (Exception exception)
                    {
                        // Other errors fail only this item's job with a user-facing message, and
                        // the loop continues.
                        job.Fail(UserMessage(exception));
                    }

                    // Progress is set after each item whether it succeeded, failed or was skipped
                    // by its own job, so three inputs advance 1/3, 2/3 and then 1 even when the
                    // middle one fails.
                    Progress = (index + 1) / (double)Inputs.Count;
                }
            }
            // The link tool writes its own detailed outcome message on success, so the generic
            // summary replaces it only when the link run produced nothing.
            if (Tool.Id != ToolId.LinkMediaExtraction || Results.Count == 0)
                StatusMessage = Results.Count > 0
                    ? $"处理完成：{Results.Count} 个结果等待预览或导出。"
                    : "没有生成可导出的结果，请检查任务队列中的错误。";
        }
        catch (OperationCanceledException)
        {
            // Reached by Cancel, by the GIF, template, text-to-image or link routines rethrowing,
            // or by the access check being cancelled.
            StatusMessage = "任务已取消，输入文件未修改。";
        }
        catch (Exception exception)
        {
            // Errors rethrown by the single-job routines and errors from the access check land
            // here, mapped by UserMessage.
            StatusMessage = UserMessage(exception);
        }
        finally
        {
            // Clears the spinner state in case the run ended before any progress report switched
            // it off.
            IsProgressIndeterminate = false;
            // The token source is disposed and cleared before IsBusy drops, so Cancel during or
            // after this point finds either a live source or null, never a disposed one.
            _activeCancellation.Dispose();
            _activeCancellation = null;
            IsBusy = false;
            // Raised once more so the view is in step with Results however the run ended.
            OnPropertyChanged(nameof(HasResults));
            OnPropertyChanged(nameof(NoResults));
        }
    }

    /// <summary>
    /// Copies every current result into the directory and returns one receipt per result in Results
    /// order. Cancellation between items leaves the files already committed in place.
    /// </summary>
    public async Task<IReadOnlyList<ExportReceipt>> ExportAllAsync(
        string directory,
        CancellationToken cancellationToken = default)
    {
        if (Results.Count == 0) throw new ProcessingException("当前没有可导出的结果。");
        // Creates the directory if it is missing; an existing directory is left as is.
        Directory.CreateDirectory(directory);
        var receipts = new List<ExportReceipt>();
        foreach (var result in Results)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The temporary name uses a 32-digit hex GUID and keeps the staged file's extension.
            var stagedPath = Path.Combine(
                directory,
                $".obnora-export-{Guid.NewGuid():N}{Path.GetExtension(result.StagingPath)}");
            // The copy goes to a hidden, uniquely named temporary file in the target folder first,
            // and the exporter then commits it under the suggested name; overwrite false means a
            // name clash throws instead of replacing another file.
            File.Copy(result.StagingPath, stagedPath, overwrite: false);
            // The final name comes from the result's SuggestedFileName; the exporter commits the
            // staged copy under it.
            var destination = Path.Combine(directory, result.SuggestedFileName);
            receipts.Add(await _services.Exporter.CommitGeneratedFileAsync(
                stagedPath,
                destination,
                cancellationToken));
        }
        // Counts the receipts returned, one per result exported.
        StatusMessage = $"已导出 {receipts.Count} 个新文件；输入文件保持不变。";
        return receipts;
    }

    /// <summary>
    /// Saves one already-produced result to the exact path chosen by the file picker,
    /// after checking that the staged result is still current.
    /// </summary>
    public async Task<ExportReceipt> ExportResultToSelectedPathAsync(
        WorkspaceResultViewModel result,
        string selectedPath,
        CancellationToken cancellationToken = default)
    {
        // Refuses results that were cleared or reprocessed in the meantime, or whose staged file
        // has already been deleted from the cache.
        if (!Results.Contains(result) || !File.Exists(result.StagingPath))
            throw new ProcessingException("当前处理结果已经失效，请重新处理后再保存。");
        // The exporter copies the staged file to the chosen path; the staged file stays in the
        // cache for further exports.
        var receipt = await _services.Exporter.CopyToSelectedPathAsync(
            result.StagingPath,
            selectedPath,
            cancellationToken);
        StatusMessage = $"已保存到：{receipt.DestinationPath}";
        return receipt;
    }

    /// <summary>
    /// Produces one result for one input according to the tool, writes it to a staging path and
    /// adds it to Results. Exceptions go back to the loop in ProcessAsync, which records them on
    /// the job.
    /// </summary>
    private async Task ProcessOneAsync(
        string input,
        int itemIndex,
        ProcessingJobViewModel job,
        CancellationToken cancellationToken)
    {
        // Progress<T> posts each report to the synchronization context captured when it is
        // created, so the handler can set bound properties.
        var progress = new Progress<double>(value =>
        {
            job.Report(value);
            IsProgressIndeterminate = false;
            // Per-item progress is mapped onto the overall bar: item 1 of 4 at half done gives (1
            // + 0.5) / 4 = 0.375. Math.Max keeps the divisor at least 1 if Inputs is empty.
            Progress = (itemIndex + Math.Clamp(value, 0, 1)) / Math.Max(1, Inputs.Count);
        });
        switch (Tool.Id)
        {
            case ToolId.VideoRemoval or ToolId.VideoWatermark or ToolId.VideoConversion:
                // Container and codec come from the profile label; the same parse is used again
                // inside BuildVideoOptions.
                var output = SelectedVideoOutput();
                // The extension must match the chosen container, because the staging name is also
                // the export name.
                var videoPath = StagingPath(output.Container == VideoContainer.Mov ? ".mov" : ".mp4");
                // The result records the receipt's destination path, not the path that was asked
                // for.
                var receipt = await _services.Ffmpeg.ProcessVideoAsync(
                    input, videoPath, BuildVideoOptions(), itemIndex, progress, cancellationToken);
                AddResult(input, receipt.DestinationPath, LinkMediaKind.Video);
                break;
            case ToolId.AudioExtraction:
                // Any label other than "WAV" extracts FLAC.
                var audioFormat = AudioFormat == "WAV" ? AudioOutputFormat.Wav : AudioOutputFormat.Flac;
                var audioPath = StagingPath(audioFormat == AudioOutputFormat.Wav ? ".wav" : ".flac");
                var audioReceipt = await _services.Ffmpeg.ExtractAudioAsync(
                    input, audioPath, audioFormat, progress, cancellationToken);
                AddResult(input, audioReceipt.DestinationPath, LinkMediaKind.Audio);
                break;
            case ToolId.ImageTextRecognition:
                // The OCR service takes no progress callback, so this item advances the bar only
                // when the loop finishes it.
                var rawText = await _services.Ocr.RecognizeAsync(input, cancellationToken);
                // Splitting on whitespace and joining with single spaces flattens lines: "a\n\nb
                // c" becomes "a b c".
                var text = OcrPreservesParagraphs
                    ? rawText
                    : string.Join(' ', rawText.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));
                // Recognised text from each image in the batch is appended with a blank line
                // between, while each file gets only its own text.
                OcrText = string.IsNullOrWhiteSpace(OcrText) ? text : OcrText + Environment.NewLine + Environment.NewLine + text;
                // The extension follows the chosen document format, and any unknown label falls
                // back to plain text.
                var extension = OcrOutputFormat switch
                {
                    "Markdown" => ".md",
                    "JSON" => ".json",
                    _ => ".txt"
                };
                var textPath = StagingPath(extension);
                // JSON output holds the source file name and the text; Markdown adds a fixed
                // heading above the text.
                var documentText = OcrOutputFormat switch
                {
                    "Markdown" => "# 图片文字识别" + Environment.NewLine + Environment.NewLine + text,
                    "JSON" => System.Text.Json.JsonSerializer.Serialize(
                        new { source = Path.GetFileName(input), text },
                        new System.Text.Json.JsonSerializerOptions { WriteIndented = true }),
                    _ => text
                };
                await File.WriteAllTextAsync(textPath, documentText, cancellationToken);
                // No media kind is passed, so the result is added without a kind.
                AddResult(input, textPath);
                break;
            case ToolId.IdPhoto:
                // Labels are mapped to enum values with Blue and Solid as fallbacks. DPI is parsed
                // as an integer; a FormatException fails only this item.
                var photoData = await _services.CloudMediaTools.CreateIdPhotoAsync(
                    input,
                    new IdPhotoOptions(
                        IdPhotoOutputMode == "透明抠图" ? ObnoRa.Core.Models.IdPhotoOutputMode.Transparent : ObnoRa.Core.Models.IdPhotoOutputMode.Background,
                        SelectedIdPhotoSpec,
                        IdPhotoBackground switch { "白色" => ObnoRa.Core.Models.IdPhotoBackground.White, "红色" => ObnoRa.Core.Models.IdPhotoBackground.Red, "浅灰" => ObnoRa.Core.Models.IdPhotoBackground.LightGray, _ => ObnoRa.Core.Models.IdPhotoBackground.Blue },
                        IdPhotoRenderStyle switch { "上下渐变" => ObnoRa.Core.Models.IdPhotoRenderStyle.VerticalGradient, "中心渐变" => ObnoRa.Core.Models.IdPhotoRenderStyle.CenterGradient, _ => ObnoRa.Core.Models.IdPhotoRenderStyle.Solid },
                        int.Parse(IdPhotoDpi, System.Globalization.CultureInfo.InvariantCulture),
                        IdPhotoHd,
                        IdPhotoBeauty),
                    cancellationToken);
                // The ID photo bytes are saved with a .png staging extension, which also becomes
                // the suggested export extension.
                var photoPath = StagingPath(".png");
                await File.WriteAllBytesAsync(photoPath, photoData.ImageData, cancellationToken);
                AddResult(input, photoPath);
                break;
            default:
                // Every other tool is an image tool handled by the image service, using options
                // built for this specific input.
                var image = await _services.Images.ProcessAsync(
                    input, BuildImageOptions(input), itemIndex, cancellationToken);
                // The extension comes from the service's result, so "保留原格式" keeps a JPEG input as
                // a JPEG file.
                var imagePath = StagingPath("." + image.FileExtension);
                await File.WriteAllBytesAsync(imagePath, image.Data, cancellationToken);
                AddResult(input, imagePath);
                // The image service takes no progress callback, so the item is marked done only
                // after its file is written.
                job.Report(1);
                break;
        }
    }

    /// <summary>
    /// Builds one GIF from all inputs in list order under a single job; HasRequiredInput ensures
    /// there are at least two frames.
    /// </summary>
    private async Task ProcessGifAsync(CancellationToken cancellationToken)
    {
        var job = _services.Queue.Create(Tool.Title, $"{Inputs.Count} 帧");
        job.Start();
        using var jobCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, job.Token);
        try
        {
            // Playback accepts "倒序" and "往返" as short forms, content mode accepts "填充", and any
            // other label falls to Forward, Fit and Transparent.
            var image = await _services.Images.ComposeGifAsync(
                Inputs,
                new GifCompositionOptions
                {
                    FrameDurationSeconds = FrameDuration,
                    LoopCount = LoopCount,
                    PlaybackOrder = GifPlayback switch
                    {
                        "倒序播放" or "倒序" => GifPlaybackOrder.Reverse,
                        "往返播放" or "往返" => GifPlaybackOrder.PingPong,
                        _ => GifPlaybackOrder.Forward
                    },
                    CanvasRatio = ParseGifRatio(CanvasRatio),
                    ContentMode = GifContentMode is "填满裁切" or "填充"
                        ? ObnoRa.Core.Models.GifContentMode.Fill
                        : ObnoRa.Core.Models.GifContentMode.Fit,
                    Background = GifBackground switch
                    {
                        "白色" => GifCanvasBackground.White,
                        "黑色" => GifCanvasBackground.Black,
                        _ => GifCanvasBackground.Transparent
                    },
                    MaximumPixelDimension = GifMaximumDimension
                },
                jobCancellation.Token);
            // The GIF is written to one staging file and becomes the only result of the run.
            var path = StagingPath(".gif");
            await File.WriteAllBytesAsync(path, image.Data, jobCancellation.Token);
            // The GIF result is tied to the first frame's path for preview, with a fixed export
            // name.
            AddResult(Inputs[0], path, suggested: "水铭印-GIF.gif");
            job.Complete("处理完成");
            // There is no frame-level progress, so the bar jumps to full after the file is
            // written.
            Progress = 1;
        }
        catch (OperationCanceledException)
        {
            job.MarkCancelled();
            throw;
        }
        catch (Exception exception)
        {
            job.Fail(UserMessage(exception));
            // Failures are recorded on the job and then rethrown, so ProcessAsync shows the
            // message too and ends the run.
            throw;
        }
    }

    /// <summary>
    /// Renders one poster from the title, subtitle, body, ratio label and style label and stores it
    /// as a single PNG result.
    /// </summary>
    private async Task ProcessTemplateAsync(CancellationToken cancellationToken)
    {
        var job = _services.Queue.Create(Tool.Title, "本地模板");
        job.Start();
        using var jobCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, job.Token);

        try
        {
            var image = await _services.Images.RenderTemplateAsync(new TemplateOptions
            {
                Title = TemplateTitle,
                Subtitle = TemplateSubtitle,
                Body = TemplateBody,
                CanvasRatio = CanvasRatio,
                Style = Style
            }, jobCancellation.Token);
            var path = StagingPath(".png");
            await File.WriteAllBytesAsync(path, image.Data, jobCancellation.Token);
            // No input file exists for a template, so a fixed label stands in as the result's
            // source.
            AddResult("模板设计", path, suggested: "水铭印-模板.png");
            Progress = 1;
            job.Complete("处理完成");
        }
        catch (OperationCanceledException)
        {
            job.MarkCancelled();
            throw;
        }
        catch (Exception exception)
        {
            job.Fail(UserMessage(exception));
            throw;
        }
    }

    /// <summary>
    /// Sends the prompt, ratio label, style label and optional reference JPEG to the generation
    /// service and stores the returned image as one PNG result.
    /// </summary>
    private async Task ProcessTextToImageAsync(CancellationToken cancellationToken)
    {
        var job = _services.Queue.Create(Tool.Title, "云端生成");
        job.Start();
        using var jobCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, job.Token);

        try
        {
            // Captured once so the status text and the result label agree even if the reference
            // image changes while generating.
            var usesReferenceImage = _referenceImage != null;
            StatusMessage = usesReferenceImage
                ? "参考图已作为图1发送，正在依据参考图和文字要求生成…"
                : "正在根据文字描述生成图片…";
            // The reference bytes may be null, in which case generation uses only the text.
            var generated = await _services.ImageGeneration.GenerateAsync(
                Prompt, CanvasRatio, Style, _referenceImage?.JpegData, jobCancellation.Token);
            var path = StagingPath(".png");
            await File.WriteAllBytesAsync(path, generated.ImageData, jobCancellation.Token);
            AddResult(usesReferenceImage ? "参考图生成图片" : "文字生成图片", path,
                suggested: "水铭印-文生图.png");
            Progress = 1;
            job.Complete("处理完成");
        }
        catch (OperationCanceledException)
        {
            job.MarkCancelled();
            throw;
        }
        catch (Exception exception)
        {
            job.Fail(UserMessage(exception));
            throw;
        }
    }

    /// <summary>
    /// Downloads and verifies media from a pasted link, resolving share pages through the cloud
    /// service first when needed. For video that cannot be previewed natively, it tries a short
    /// compatibility preview before filling the link summary fields.
    /// </summary>
    private async Task ProcessLinkAsync(CancellationToken cancellationToken)
    {
        // Classifies again instead of keeping the earlier result. A classification or resolve
        // failure happens before the job below exists, so it appears only in the status message.
        var classification = LinkMediaClassifier.FirstClassification(LinkText);
        Uri remoteUrl;
        var usesCloudResolution = false;
        string? title = null;
        if (classification.RequiresCloudResolution)
        {
            StatusMessage = "账户和处理权限验证通过，正在解析分享链接（最长 45 秒）…";
            IsProgressIndeterminate = true;
            using var resolveDeadline = CancellationTokenSource
                .CreateLinkedTokenSource(cancellationToken);
            // The resolve step has its own 45-second limit on top of the run's cancellation token.
            resolveDeadline.CancelAfter(TimeSpan.FromSeconds(45));
            try
            {
                var resolved = await _services.CloudMediaTools
                    .ResolveShareLinkAsync(classification.Url, resolveDeadline.Token);
                // The first media URL from the resolved list is the one downloaded.
                remoteUrl = resolved.MediaUrls[0];
                usesCloudResolution = true;
                title = resolved.Title;
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Only a timeout from the 45-second deadline, not a user cancel, becomes this
                // cloud error with its own code.
                throw new CloudServiceException(
                    "media_resolve_timeout",
                    "云端解析超过 45 秒，任务已自动停止。请检查网络或稍后重试。");
            }
            catch (CloudServiceException exception)
            {
                // Cloud errors keep their code and inner exception but get a fixed message saying
                // access was fine and the link could not be resolved.
                throw new CloudServiceException(
                    exception.Code,
                    "账户和处理权限已验证通过，但云端未能解析这个分享链接。请确认链接仍然有效后重试。",
                    exception);
            }
        }
        else
        {
            // Links that need no resolving are downloaded directly from the classified URL.
            remoteUrl = classification.Url;
        }

        StatusMessage = "链接解析完成，正在下载并校验媒体…";
        // The staging name always ends in .mp4, even when the verified media turns out to be
        // audio; the extension offered on export comes from this path.
        var destination = StagingPath(".mp4");
        // The job is labelled with the provider enum's name.
        var job = _services.Queue.Create(Tool.Title, classification.Provider.ToString());
        job.Start();
        using var jobCancellation = CancellationTokenSource
            .CreateLinkedTokenSource(cancellationToken, job.Token);

        try
        {
            // Download reports drive the overall bar, and each value is mirrored to the job.
            var progress = new Progress<double>(value =>
            {
                var boundedValue = Math.Clamp(value, 0, 1);
                IsProgressIndeterminate = false;
                // Download progress fills the band from 0.10 to 0.82 of the bar. Fetching half the
                // file gives 0.10 + 0.5 × 0.72 = 0.46, and the preview step then uses 0.82 to
                // 0.98.
                Progress = 0.10 + boundedValue * 0.72;
                job.Report(Progress);
                // The 0.99 threshold switches the message before the receipt arrives, because
                // checking the media container can take noticeable time after the last bytes are
                // received.
                if (boundedValue >= 0.99)
                    StatusMessage = "媒体下载完成，正在校验格式与可播放性…";
            });
            // URL-based media fallback is allowed only for cloud-resolved links. The presented
            // byte count is 512 × 1024 × 1024 = 536 870 912 bytes.
            var receipt = await _services.LinkMedia.ExtractVerifiedAsync(
                remoteUrl,
                destination,
                allowUrlMediaFallback: usesCloudResolution,
                presentedByteCount: 512L * 1024 * 1024,
                progress: progress,
                cancellationToken: jobCancellation.Token);
            // Starts as the downloaded file itself; it is set to null before a compatibility
            // preview is attempted, so a failed attempt leaves no preview and AddResult is told to
            // disable preview.
            string? previewPath = receipt.DestinationPath;
            // Every branch below assigns outcome, and it becomes the final status message.
            string outcome;
            if (receipt.Kind == LinkMediaKind.Video)
            {
                // The probe decides whether Windows can play the file as it is or a compatibility
                // preview is needed.
                var probe = await _services.Ffmpeg.ProbeAsync(
                    receipt.DestinationPath, jobCancellation.Token);
                if (probe.CanUseAsNativeWindowsPreview)
                {
                    Progress = 0.98;
                    job.Report(Progress);
                    outcome = "处理完成：媒体已下载并通过校验，可直接预览或导出。";
                }
                else
                {
                    // The indeterminate spinner is turned off because the preview step reports its
                    // own progress.
                    StatusMessage = "媒体已下载，正在生成最多 30 秒的快速兼容预览…";
                    IsProgressIndeterminate = false;
                    previewPath = null;
                    var previewProgress = new Progress<double>(value =>
                    {
                        Progress = 0.82 + Math.Clamp(value, 0, 1) * 0.16;
                        job.Report(Progress);
                    });
                    // The preview gets its own staging file, so the full download stays untouched
                    // for export.
                    var previewDestination = StagingPath(".preview.mp4");
                    using var previewDeadline = CancellationTokenSource
                        .CreateLinkedTokenSource(jobCancellation.Token);
                    // The preview step also gets 45 seconds, while the preview itself covers at
                    // most 30 seconds of video.
                    previewDeadline.CancelAfter(TimeSpan.FromSeconds(45));
                    try
                    {
                        // On success the result uses the preview file; the staged path still
                        // points at the full media.
                        previewPath = (await _services.Ffmpeg.CreateCompatibilityPreviewAsync(
                            receipt.DestinationPath,
                            previewDestination,
                            TimeSpan.FromSeconds(30),
                            previewProgress,
                            previewDeadline.Token)).DestinationPath;
                        outcome = "处理完成：媒体已下载，快速兼容预览已就绪；导出仍使用完整原视频。";
                    }
                    catch (OperationCanceledException) when (!jobCancellation.Token.IsCancellationRequested)
                    {
                        // Preview timeouts and other preview errors are tolerated, since the media
                        // is already downloaded: the partial file is deleted and the run still
                        // succeeds. A cancelled job is not caught and propagates.
                        SafeFileExportService.TryDelete(previewDestination);
                        outcome = "处理完成：媒体已下载；兼容预览未能在 45 秒内完成，可直接导出或打开完整原视频。";
                    }
                    catch (Exception) when (!jobCancellation.Token.IsCancellationRequested)
                    {
                        SafeFileExportService.TryDelete(previewDestination);
                        outcome = "处理完成：媒体已下载；当前编码未生成本地预览，可直接导出或打开完整原视频。";
                    }
                    // Leaves room below 1 until the result is recorded.
                    Progress = 0.98;
                    job.Report(Progress);
                }
            }
            else
            {
                outcome = "处理完成：音频已下载并通过校验，可直接播放或导出。";
            }

            // Without a resolved title the summary shows a fixed heading.
            LinkResultTitle = title ?? "已验证的链接媒体";
            // Only host names are shown, first where the link started and then where the media was
            // finally fetched.
            LinkInitialSource = receipt.SourceUrl.Host;
            LinkFinalSource = receipt.FinalRemoteUrl.Host;
            LinkMediaType = receipt.Kind == LinkMediaKind.Video ? "视频" : "音频";
            LinkMimeType = receipt.MimeType ?? "未知";
            LinkFileSize = FormatByteCount(receipt.ByteCount);
            LinkVerification = receipt.Verification;
            // With a title the export name is the sanitized title plus the staging extension;
            // otherwise AddResult builds one. Preview is disabled for video with no usable preview
            // file.
            AddResult(
                title ?? "链接媒体",
                receipt.DestinationPath,
                receipt.Kind,
                title == null
                    ? null
                    : SanitizeFileName(title) + Path.GetExtension(receipt.DestinationPath),
                previewPath,
                receipt.Kind == LinkMediaKind.Video && string.IsNullOrWhiteSpace(previewPath));
            job.Complete("处理完成");
            Progress = 1;
            StatusMessage = outcome;
        }
        catch (OperationCanceledException)
        {
            job.MarkCancelled();
            throw;
        }
        catch (Exception exception)
        {
            job.Fail(UserMessage(exception));
            throw;
        }
    }

    /// <summary>
    /// Builds a full option set for every image tool, with percentage sliders divided by 100.
    /// Metadata is removed entirely when settings force it, otherwise kept or stripped of location
    /// depending on PreservesMetadata.
    /// </summary>
    private ImageProcessOptions BuildImageOptions(string inputPath) => new()
    {
        ToolId = Tool.Id,
        OutputFormat = ParseImageFormat(OutputFormat, inputPath),
        Quality = Quality / 100,
        MetadataPolicy = _services.Settings.ForceRemoveImageMetadata ? MetadataPolicy.RemoveAll
            : PreservesMetadata ? MetadataPolicy.Preserve : MetadataPolicy.RemoveLocation,
        Removal = BuildRemoval(),
        Watermark = BuildWatermark(),
        ResizeWidth = ResizeWidth,
        ResizeHeight = ResizeHeight,
        PreserveAspectRatio = PreserveAspectRatio,
        EdgeEnhancement = EdgeEnhancement / 100,
        TargetAspectRatio = ParseRatio(CanvasRatio),
        ExpansionBlur = ExpansionBlur / 100,
        ExpansionEdgeDetail = ExpansionEdgeDetail / 100,
        ExpansionBlendExtent = ExpansionBlendExtent / 100,
        PortraitStyle = ParsePortraitStyle(Style),
        PortraitIntensity = Intensity / 100,
        Clarity = new ClarityOptions
        {
            Mode = ParseClarityMode(ClarityMode),
            NoiseReduction = ClarityNoiseReduction / 100,
            DetailEnhancement = ClarityDetailEnhancement / 100,
            TextureSuppression = ClarityTextureSuppression / 100,
            SpotReduction = ClaritySpotReduction / 100,
            FadeCorrection = ClarityFadeCorrection / 100,
            Contrast = ClarityContrast,
            MonochromeCleanup = ClarityMonochromeCleanup
        }
    };

    private VideoProcessOptions BuildVideoOptions()
    {
        var output = SelectedVideoOutput();
        // Removal and watermark options are built for every video tool, and the network flag is
        // sent only for the MP4 container.
        return new VideoProcessOptions
        {
            ToolId = Tool.Id,
            Container = output.Container,
            Codec = output.Codec,
            PreserveAudio = VideoPreservesAudio,
            OptimizeForNetwork = VideoOptimizesForNetwork && output.Container == VideoContainer.Mp4,
            Removal = BuildRemoval(),
            Watermark = BuildWatermark()
        };
    }

    private (VideoContainer Container, VideoCodec Codec) SelectedVideoOutput()
    {
        var container = VideoOutputProfile.StartsWith("MOV", StringComparison.Ordinal)
            ? VideoContainer.Mov
            : VideoContainer.Mp4;
        // ProRes is checked before HEVC, and anything else is H.264; the container comes only from
        // the "MOV" prefix, so every other profile is MP4.
        var codec = VideoOutputProfile.Contains("ProRes", StringComparison.Ordinal)
            ? VideoCodec.ProRes422
            : VideoOutputProfile.Contains("HEVC", StringComparison.Ordinal)
                ? VideoCodec.Hevc
                : VideoCodec.H264;
        return (container, codec);
    }

    /// <summary>
    /// Converts the percentage region to fractions, so X 62 becomes 0.62.
    /// </summary>
    private RemovalOptions BuildRemoval() => new()
    {
        Region = new NormalizedRect(RegionX / 100, RegionY / 100, RegionWidth / 100, RegionHeight / 100),
        Mode = RemovalMode switch
        {
            "定向" => ObnoRa.Core.Models.RemovalMode.Directional,
            "平坦" => ObnoRa.Core.Models.RemovalMode.Flat,
            _ => ObnoRa.Core.Models.RemovalMode.Balanced
        },
        FeatherPixels = Feather,
        SamplingOffsetPixels = SamplingOffset
    };

    /// <summary>
    /// The text is opaque black or white; the optional box behind it is white at alpha 140 for dark
    /// text or black at alpha 107 for white text.
    /// </summary>
    private TextWatermarkOptions BuildWatermark() => new()
    {
        Text = WatermarkText,
        Opacity = WatermarkOpacity / 100,
        RotationDegrees = WatermarkRotation,
        Repeated = RepeatedWatermark,
        FontScale = WatermarkFontScale,
        SpacingMultiplier = WatermarkSpacing,
        Foreground = WatermarkUsesDarkText
            ? new RgbaColor(0, 0, 0, 255)
            : new RgbaColor(255, 255, 255, 255),
        Background = !WatermarkUsesBackground
            ? null
            : WatermarkUsesDarkText
                ? new RgbaColor(255, 255, 255, 140)
                : new RgbaColor(0, 0, 0, 107),
        Anchor = WatermarkAnchor switch
        {
            "左上" => ObnoRa.Core.Models.WatermarkAnchor.TopLeft,
            "上" => ObnoRa.Core.Models.WatermarkAnchor.Top,
            "右上" => ObnoRa.Core.Models.WatermarkAnchor.TopRight,
            "左" => ObnoRa.Core.Models.WatermarkAnchor.Left,
            "居中" => ObnoRa.Core.Models.WatermarkAnchor.Center,
            "右" => ObnoRa.Core.Models.WatermarkAnchor.Right,
            "左下" => ObnoRa.Core.Models.WatermarkAnchor.BottomLeft,
            "下" => ObnoRa.Core.Models.WatermarkAnchor.Bottom,
            _ => ObnoRa.Core.Models.WatermarkAnchor.BottomRight
        }
    };

    /// <summary>
    /// Adds one result and raises the result-based flags. Without a suggested name it uses the
    /// input's base name plus "-水铭印" and the staging extension, so photo.jpg staged as .png becomes
    /// photo-水铭印.png.
    /// </summary>
    private void AddResult(string input, string stagingPath, LinkMediaKind? kind = null,
        string? suggested = null, string? previewPath = null, bool disablePreview = false)
    {
        suggested ??= Path.GetFileNameWithoutExtension(input) + "-水铭印" + Path.GetExtension(stagingPath);
        Results.Add(new WorkspaceResultViewModel(input, stagingPath, suggested, kind, previewPath, disablePreview));
        OnPropertyChanged(nameof(HasResults));
        OnPropertyChanged(nameof(NoResults));
        OnPropertyChanged(nameof(ShowsClearWorkspaceAction));
        OnPropertyChanged(nameof(CanClearWorkspace));
    }

    /// <summary>
    /// Negative input is shown as 0 B. 1536 bytes is divided once to give "1.5 KB", and 1023 stays
    /// "1023 B".
    /// </summary>
    private static string FormatByteCount(long value)
    {
        string[] units = ["B", "KB", "MB", "GB"];
        double size = Math.Max(0, value);
        var order = 0;
        // Divides by 1024 until the value is below 1024 or the units run out: 5 368 709 120 bytes
        // shows as "5 GB", and anything larger stays in GB.
        while (size >= 1024 && order < units.Length - 1) { size /= 1024; order++; }
        return $"{size:0.##} {units[order]}";
    }

    /// <summary>
    /// Any InputKind other than Video uses the image extension list; comparison is on the
    /// lower-cased extension.
    /// </summary>
    private bool AcceptsInput(string path)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        return Tool.InputKind == ToolInputKind.Video
            ? extension is ".mp4" or ".mov" or ".m4v" or ".mkv" or ".webm"
            : extension is ".png" or ".jpg" or ".gif" or ".bmp" or ".tif" or ".jpeg" or ".tiff" or ".webp" or ".heic" or ".heif";
    }

    /// <summary>
    /// Reads the size of the first input only, fills a 2× resize recommendation when the upscale
    /// tool has no target, and refreshes the dependent displays.
    /// </summary>
    private void RefreshSourcePixelSize()
    {
        // Video tools never read a pixel size, and an empty list keeps whatever size was read
        // before.
        if (Inputs.Count == 0 || Tool.InputKind == ToolInputKind.Video) return;
        try
        {
            _sourcePixelSize = _services.Images.ReadPixelSize(Inputs[0]);
            // A recommended 2× size is filled in only when no target has been set yet, so adding
            // files keeps a size the user already typed.
            if (Tool.Id == ToolId.ImageUpscale && (ResizeWidth <= 0 || ResizeHeight <= 0))
                ApplyResizeScale(2);
        }
        catch (ProcessingException)
        {
            // An unreadable first image clears the size, so the aspect lock and summaries act as
            // if no image were loaded.
            _sourcePixelSize = null;
        }
        OnPropertyChanged(nameof(SourcePixelSummary));
        NotifyResizeStateChanged();
    }

    /// <summary>
    /// Returns the size that will actually be produced: the raw values with the lock off, or the
    /// source scaled to fit inside the box with the lock on.
    /// </summary>
    private (int Width, int Height) ResolveResizeOutputSize()
    {
        // With the lock on, the output fits inside the requested box: a 4000 × 3000 source in a
        // 1000 × 1000 box takes min(0.25, 0.333) = 0.25, giving 1000 × 750.
        if (!PreserveAspectRatio || _sourcePixelSize == null) return (ResizeWidth, ResizeHeight);
        var scale = Math.Min(
            ResizeWidth / (double)_sourcePixelSize.Width,
            ResizeHeight / (double)_sourcePixelSize.Height);
        return (
            Math.Max(1, (int)Math.Round(_sourcePixelSize.Width * scale)),
            Math.Max(1, (int)Math.Round(_sourcePixelSize.Height * scale)));
    }

    /// <summary>
    /// Raised together because each of these reads the resize fields.
    /// </summary>
    private void NotifyResizeStateChanged()
    {
        OnPropertyChanged(nameof(ResizeOutputSummary));
        OnPropertyChanged(nameof(ResizeConfigurationIssue));
        OnPropertyChanged(nameof(HasResizeConfigurationIssue));
        OnPropertyChanged(nameof(CanStart));
    }

    /// <summary>
    /// Raised together because each of these reads the region fields.
    /// </summary>
    private void NotifyRemovalStateChanged()
    {
        OnPropertyChanged(nameof(RemovalConfigurationIssue));
        OnPropertyChanged(nameof(HasRemovalConfigurationIssue));
        OnPropertyChanged(nameof(CanStart));
    }

    /// <summary>
    /// Asks for a cache path in the processing results folder with the given extension; AddResult
    /// uses that extension in the suggested export name.
    /// </summary>
    private static string StagingPath(string extension) =>
        WindowsAppDataPaths.CreateCacheFilePath(
            WindowsAppDataPaths.ProcessingResultsDirectory, "result", extension);

    /// <summary>
    /// Known app and cloud errors show their own message; other types get a fixed or prefixed text.
    /// </summary>
    private static string UserMessage(Exception exception) => exception switch
    {
        ProcessingException or CloudServiceException => exception.Message,
        HttpRequestException => "网络不可用或服务器无法连接，请检查网络后重试。",
        UnauthorizedAccessException => "没有权限读取输入文件或写入输出目录。",
        IOException io => "文件读写失败：" + io.Message,
        _ => "处理失败：" + exception.Message
    };

    /// <summary>
    /// Replaces characters that are invalid in file names, then trims and shortens to 80
    /// characters. A title made only of invalid characters becomes hyphens, such as "???" giving
    /// "---", not the fixed fallback.
    /// </summary>
    private static string SanitizeFileName(string value)
    {
        // Each character that is not allowed in a file name becomes a hyphen, so a title like
        // "a/b" gives "a-b".
        foreach (var invalid in Path.GetInvalidFileNameChars()) value = value.Replace(invalid, '-');
        // The name is trimmed and cut to 80 characters; a title made only of spaces falls back to
        // a fixed name.
        return string.IsNullOrWhiteSpace(value) ? "水铭印-链接媒体" : value.Trim()[..Math.Min(value.Trim().Length, 80)];
    }

    private static ImageOutputFormat ParseImageFormat(string value, string inputPath)
    {
        if (value == "保留原格式")
        {
            // Keeping the original format works only for JPEG, HEIC, GIF and PNG inputs; other
            // accepted images such as WebP or BMP throw, and that item fails in the queue.
            value = Path.GetExtension(inputPath).ToLowerInvariant() switch
            {
                ".jpg" or ".jpeg" => "JPEG",
                ".heic" or ".heif" => "HEIC",
                ".gif" => "GIF",
                ".png" => "PNG",
                _ => throw new ProcessingException("这个输入格式不能原格式压缩，请明确选择 JPEG 或 PNG。")
            };
        }

        // Any name not listed, including "PNG", becomes PNG.
        return value switch
        {
            "JPEG" => ImageOutputFormat.Jpeg,
            "HEIC" => ImageOutputFormat.Heic,
            "GIF" => ImageOutputFormat.Gif,
            _ => ImageOutputFormat.Png
        };
    }
    /// <summary>
    /// Returns width divided by height. Labels not listed, including "1:1" and the A4 labels, give
    /// 1.
    /// </summary>
    private static double ParseRatio(string value) => value switch
    {
        "4:3" => 4.0 / 3,
        "3:4" => 3.0 / 4,
        "16:9" => 16.0 / 9,
        "9:16" => 9.0 / 16,
        "3:2" => 3.0 / 2,
        "2:3" => 2.0 / 3,
        "5:4" => 5.0 / 4,
        "4:5" => 4.0 / 5,
        "2:1" => 2,
        "1:2" => 0.5,
        "21:9" => 21.0 / 9,
        "9:21" => 9.0 / 21,
        // Original and automatic ratios mean no implicit canvas expansion.
        "原图" or "自动" => 0,
        _ => 1
    };
    /// <summary>
    /// Only five ratios are mapped; "自动" and any other label give the automatic canvas.
    /// </summary>
    private static GifCanvasRatio ParseGifRatio(string value) => value switch
    {
        "1:1" => GifCanvasRatio.Square,
        "4:3" => GifCanvasRatio.LandscapeFourThree,
        "3:4" => GifCanvasRatio.PortraitThreeFour,
        "16:9" => GifCanvasRatio.LandscapeSixteenNine,
        "9:16" => GifCanvasRatio.PortraitNineSixteen,
        _ => GifCanvasRatio.Automatic
    };
    /// <summary>
    /// Tries the enum name first, ignoring case, then the Chinese labels. All ten portrait labels
    /// reach a distinct style, with "自然" through the default; template-only labels such as "商务"
    /// also become Natural.
    /// </summary>
    private static PortraitStyle ParsePortraitStyle(string value) =>
        Enum.TryParse<PortraitStyle>(value, true, out var style) ? style : value switch
        {
            "清新" or "简洁" => PortraitStyle.Clean,
            "明快" => PortraitStyle.Vivid,
            "沉静" => PortraitStyle.Calm,
            "暖阳" or "暖调" => PortraitStyle.Warm,
            "冷调" => PortraitStyle.Cool,
            "胶片" => PortraitStyle.Film,
            "黑白" => PortraitStyle.Monochrome,
            "电影" => PortraitStyle.Cinematic,
            "柔光" => PortraitStyle.SoftGlow,
            _ => PortraitStyle.Natural
        };

    /// <summary>
    /// Accepts "老照片" as a short form; "通用清晰" and any unknown label map to General.
    /// </summary>
    private static ObnoRa.Core.Models.ClarityMode ParseClarityMode(string value) => value switch
    {
        "老照片" or "老照片优化" => ObnoRa.Core.Models.ClarityMode.OldPhoto,
        "扫描去网纹" => ObnoRa.Core.Models.ClarityMode.ScannedPrint,
        "人像细节" => ObnoRa.Core.Models.ClarityMode.PortraitDetail,
        _ => ObnoRa.Core.Models.ClarityMode.General
    };

    /// <summary>
    /// Tuple order is noise, detail, texture, spot, fade, then contrast. The general values match
    /// the field defaults, and unknown modes get them too.
    /// </summary>
    private void ApplyClarityPresetValues(string mode)
    {
        var values = mode switch
        {
            "老照片优化" => (62d, 58d, 70d, 52d, 78d, 1.15),
            "扫描去网纹" => (42d, 74d, 82d, 36d, 35d, 1.18),
            "人像细节" => (38d, 52d, 24d, 18d, 15d, 1.06),
            _ => (22d, 66d, 16d, 10d, 18d, 1.07)
        };
        ClarityNoiseReduction = values.Item1;
        ClarityDetailEnhancement = values.Item2;
        ClarityTextureSuppression = values.Item3;
        ClaritySpotReduction = values.Item4;
        ClarityFadeCorrection = values.Item5;
        ClarityContrast = values.Item6;
        // Monochrome cleanup is off after every preset, including the modes that show its switch.
        ClarityMonochromeCleanup = false;
    }
}
