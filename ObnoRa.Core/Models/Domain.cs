/*
 * Describes the app's tools as static data. ToolId names each tool, and ToolDefinition bundles its
 * display text, category, glyph, accent name, input kind, batch flag and availability. ToolCatalog
 * holds one definition per ToolId in a fixed list, which is built once on first use and is not
 * changed by anything here. Get finds one tool by id, InCategory filters the list and keeps its
 * order, and CategoryTitle maps a category to its heading text.
 */
namespace ObnoRa.Core.Models;

/// <summary>
/// Positional record, so two definitions with equal fields compare equal; Glyph and Accent are
/// plain strings stored without any checking.
/// </summary>
public sealed record ToolDefinition(
    ToolId Id,
    string Title,
    string Subtitle,
    ToolCategory Category,
    string Glyph,
    string Accent,
    ToolInputKind InputKind,
    bool SupportsBatch,
    CapabilityAvailability Availability);

/// <summary>
/// Each member needs an arm in CategoryTitle, or that method throws for it.
/// </summary>
public enum ToolCategory
{
    RemovalRepair,
    AddProtect,
    ConvertExtract,
    SmartCreate
}

/// <summary>
/// Every member has exactly one entry in ToolCatalog.All. A new member without an entry makes Get
/// throw for it, and so does a second entry for the same id.
/// </summary>
public enum ToolId
{
    ImageRemoval,
    VideoRemoval,
    SubjectCutout,
    ImageClarity,
    ImageUpscale,
    ImageExpansion,
    ImageWatermark,
    VideoWatermark,
    LinkMediaExtraction,
    ImageConversion,
    VideoConversion,
    AudioExtraction,
    ImageTextRecognition,
    GifComposer,
    ImageCompression,
    TemplateDesign,
    TextToImage,
    PortraitStyle,
    IdPhoto
}

/// <summary>
/// Each kind here is used by at least one catalog entry.
/// </summary>
public enum ToolInputKind
{
    Image,
    ImageCollection,
    Video,
    Link,
    Prompt,
    Template
}

public static class ToolCatalog
{
    /// <summary>
    /// Nineteen entries, one per ToolId, grouped by category: six RemovalRepair, two AddProtect,
    /// seven ConvertExtract and four SmartCreate. Three are NetworkReady (LinkMediaExtraction,
    /// TextToImage, IdPhoto) and five have SupportsBatch false.
    /// </summary>
    public static IReadOnlyList<ToolDefinition> All { get; } =
    [
        new(ToolId.ImageRemoval, "图片水印消除", "框选需要修补的区域，检查质量后导出副本。", ToolCategory.RemovalRepair, "\uE75E", "Blue", ToolInputKind.Image, true, CapabilityAvailability.LocalReady),
        new(ToolId.VideoRemoval, "视频水印消除", "对固定矩形做本地模糊遮蔽；不会恢复被覆盖内容。", ToolCategory.RemovalRepair, "\uE714", "Violet", ToolInputKind.Video, true, CapabilityAvailability.LocalReady),
        new(ToolId.SubjectCutout, "主体抠图", "在本机分离醒目前景，批量导出透明 PNG。", ToolCategory.RemovalRepair, "\uE77B", "Mint", ToolInputKind.Image, true, CapabilityAvailability.LocalReady),
        new(ToolId.ImageClarity, "图片清晰修复", "支持老照片、扫描去网纹、人像细节与通用清晰的多级本地修复。", ToolCategory.RemovalRepair, "\uE706", "Amber", ToolInputKind.Image, true, CapabilityAvailability.LocalReady),
        new(ToolId.ImageUpscale, "图片放大缩小", "输入目标宽高像素，使用本地 Lanczos 批量放大或缩小。", ToolCategory.RemovalRepair, "\uE740", "Cyan", ToolInputKind.Image, true, CapabilityAvailability.LocalReady),
        new(ToolId.ImageExpansion, "画面扩展", "镜像延展并渐变融合画布，可调柔化、边缘保真与融合范围。", ToolCategory.RemovalRepair, "\uE7A8", "Violet", ToolInputKind.Image, true, CapabilityAvailability.LocalReady),
        new(ToolId.ImageWatermark, "图片添加标记", "批量添加文字或平铺标记，并保存为新文件。", ToolCategory.AddProtect, "\uE8D2", "Cyan", ToolInputKind.ImageCollection, true, CapabilityAvailability.LocalReady),
        new(ToolId.VideoWatermark, "视频添加标记", "在设备端为视频添加文字或平铺标记。", ToolCategory.AddProtect, "\uE714", "Blue", ToolInputKind.Video, true, CapabilityAvailability.LocalReady),
        new(ToolId.LinkMediaExtraction, "链接媒体提取", "识别分享链接；只有解析并校验成功的真实视频才会显示播放器。", ToolCategory.ConvertExtract, "\uE71B", "Violet", ToolInputKind.Link, false, CapabilityAvailability.NetworkReady),
        new(ToolId.ImageConversion, "图片格式转换", "批量设置目标格式、质量与保存位置。", ToolCategory.ConvertExtract, "\uEB9F", "Mint", ToolInputKind.ImageCollection, true, CapabilityAvailability.LocalReady),
        new(ToolId.VideoConversion, "视频格式转换", "批量选择 MP4/MOV 容器与 H.264、HEVC 或 ProRes 编码。", ToolCategory.ConvertExtract, "\uE895", "Blue", ToolInputKind.Video, true, CapabilityAvailability.LocalReady),
        new(ToolId.AudioExtraction, "音频提取", "批量从视频生成独立 FLAC 或 WAV 无损音频副本。", ToolCategory.ConvertExtract, "\uE189", "Amber", ToolInputKind.Video, true, CapabilityAvailability.LocalReady),
        new(ToolId.ImageTextRecognition, "图片文字识别", "提取可编辑文字，同时保留原图供逐字核对。", ToolCategory.ConvertExtract, "\uE8A5", "Cyan", ToolInputKind.Image, false, CapabilityAvailability.LocalReady),
        new(ToolId.GifComposer, "GIF 合成", "本地设置顺序、往返播放、比例、适配、背景、帧时长与循环。", ToolCategory.ConvertExtract, "\uE8B9", "Coral", ToolInputKind.ImageCollection, true, CapabilityAvailability.LocalReady),
        new(ToolId.ImageCompression, "图片压缩", "预估体积与质量变化，不作无损承诺。", ToolCategory.ConvertExtract, "\uE7B8", "Mint", ToolInputKind.ImageCollection, true, CapabilityAvailability.LocalReady),
        new(ToolId.TemplateDesign, "模板设计", "用本地排版引擎生成多比例、多视觉方向的可导出海报。", ToolCategory.SmartCreate, "\uE8A5", "Blue", ToolInputKind.Template, false, CapabilityAvailability.LocalReady),
        new(ToolId.TextToImage, "文字生成图片", "", ToolCategory.SmartCreate, "\uE771", "Violet", ToolInputKind.Prompt, false, CapabilityAvailability.NetworkReady),
        new(ToolId.PortraitStyle, "人像风格化", "本地批量应用十种人像风格，并可保留原图或适配常用比例。", ToolCategory.SmartCreate, "\uE77B", "Coral", ToolInputKind.Image, true, CapabilityAvailability.LocalReady),
        new(ToolId.IdPhoto, "证件照制作", "云端透明抠图、标准尺寸与背景色一站完成。", ToolCategory.SmartCreate, "\uE8D4", "Cyan", ToolInputKind.Image, false, CapabilityAvailability.NetworkReady)
    ];

    /// <summary>
    /// Scans the list with Single and returns the one match. It throws InvalidOperationException
    /// when no entry or more than one has the id, for example for a value cast from an undefined
    /// integer such as (ToolId)42.
    /// </summary>
    public static ToolDefinition Get(ToolId id) => All.Single(tool => tool.Id == id);

    /// <summary>
    /// Copies matches into a new array on each call and keeps catalog order. For ConvertExtract
    /// that gives seven tools, starting with LinkMediaExtraction. A category with no tools yields
    /// an empty array, not null.
    /// </summary>
    public static IReadOnlyList<ToolDefinition> InCategory(ToolCategory category)
        => All.Where(tool => tool.Category == category).ToArray();

    /// <summary>
    /// Returns the heading for each of the four categories; any other value, such as
    /// (ToolCategory)7, throws ArgumentOutOfRangeException naming the parameter.
    /// </summary>
    public static string CategoryTitle(ToolCategory category) => category switch
    {
        ToolCategory.RemovalRepair => "消除修复",
        ToolCategory.AddProtect => "添加保护",
        ToolCategory.ConvertExtract => "转换提取",
        ToolCategory.SmartCreate => "智能创作",
        _ => throw new ArgumentOutOfRangeException(nameof(category))
    };
}
