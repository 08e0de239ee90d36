/*
 * Runs Windows OCR over PNG screenshots, either to return plain text or to build a chat
 * conversation snapshot. Each path writes the PNG bytes into an in-memory WinRT stream, decodes a
 * Bgra8 premultiplied bitmap and passes it to the engine from CreateOcrEngine. For WeChat bundles
 * the image is enlarged by WeChatOcrScale and read by the base engine and, when available, a
 * Chinese engine. Those line sets are merged and their coordinates scaled back before the snapshot
 * is built. Other bundles go straight to the WhatsApp builder.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using WinRtStorageStreams = global::Windows.Storage.Streams;
using WinRtMediaOcr = global::Windows.Media.Ocr;
using WinRtGraphicsImaging = global::Windows.Graphics.Imaging;
using WinRtSoftwareBitmap = global::Windows.Graphics.Imaging.SoftwareBitmap;

namespace MelsaTra;

internal sealed partial class OverlayHelper
{
    /// <summary>
    /// Yields null when no OCR engine can be created or no lines are read; regionWidth stays in
    /// unscaled pixels for the snapshot builders.
    /// </summary>
    private async Task<ConversationSnapshot?> TryExtractConversationNativeOcrAsync(byte[] pngBytes, string bundleId, double regionWidth, string recipientName)
    {
        using var stream = new WinRtStorageStreams.InMemoryRandomAccessStream();

        using (var writer = new WinRtStorageStreams.DataWriter(stream.GetOutputStreamAt(0)))
        {
            writer.WriteBytes(pngBytes);
            await writer.StoreAsync();
            // Detaching before the writer is disposed stops that disposal from closing the stream,
            // which the decoder still reads.
            writer.DetachStream();
        }

        // Writing leaves the position at the end, so the stream is rewound for the decoder to read
        // from the first byte.
        stream.Seek(0);
        var decoder = await WinRtGraphicsImaging.BitmapDecoder.CreateAsync(stream);
        var isWeChat = IsWeChatBundle(bundleId);
        var scale = isWeChat ? WeChatOcrScale : 1d;

        if (isWeChat)
        {
            var languages = WinRtMediaOcr.OcrEngine.AvailableRecognizerLanguages
                .Select(language => language.LanguageTag)
                .ToArray();
            EmitCaptureDebug("wechat_ocr_languages", JsonSerializer.Serialize(languages));
        }

        using var bitmap = isWeChat
            ? await decoder.GetSoftwareBitmapAsync(
                WinRtGraphicsImaging.BitmapPixelFormat.Bgra8,
                WinRtGraphicsImaging.BitmapAlphaMode.Premultiplied,
                new WinRtGraphicsImaging.BitmapTransform
                {
                    ScaledWidth = checked(decoder.PixelWidth * WeChatOcrScale),
                    ScaledHeight = checked(decoder.PixelHeight * WeChatOcrScale)
                },
                WinRtGraphicsImaging.ExifOrientationMode.IgnoreExifOrientation,
                WinRtGraphicsImaging.ColorManagementMode.DoNotColorManage)
            : await decoder.GetSoftwareBitmapAsync(
                WinRtGraphicsImaging.BitmapPixelFormat.Bgra8,
                WinRtGraphicsImaging.BitmapAlphaMode.Premultiplied);

        var baseEngine = CreateOcrEngine();
        if (baseEngine is null)
        {
            return null;
        }

        // The region width must be in the enlarged bitmap's pixels; for example, a scale of 2
        // turns a width of 400 into 800.
        var scaledRegionWidth = regionWidth * scale;
        var lines = await ReadChatOcrLinesAsync(bitmap, baseEngine, scaledRegionWidth);
        if (isWeChat)
        {
            lines = NormalizeWeChatOcrLines(lines).ToList();
            EmitCaptureDebug("wechat_ocr_profile_lines", JsonSerializer.Serialize(lines));
        }

        // The Chinese pass runs only for WeChat when that engine exists; otherwise the normalized
        // base lines are used alone.
        if (isWeChat && CreateChineseOcrEngine() is { } chineseEngine)
        {
            var chineseLines = NormalizeWeChatOcrLines(
                await ReadChatOcrLinesAsync(bitmap, chineseEngine, scaledRegionWidth)).ToList();
            EmitCaptureDebug("wechat_ocr_chinese_lines", JsonSerializer.Serialize(chineseLines));
            lines = MergeChatOcrObservedLines(lines, chineseLines).ToList();
            EmitCaptureDebug("wechat_ocr_merged_lines", JsonSerializer.Serialize(lines));
        }

        // Scaling back happens after merging, so both line sets share the enlarged coordinates
        // when merged; non-WeChat scale is 1 and skips this.
        if (scale > 1d)
        {
            lines = NormalizeOcrLineCoordinates(lines, scale).ToList();
        }

        if (lines.Count == 0)
        {
            return null;
        }

        return isWeChat
            ? BuildWeChatConversationSnapshot(lines, regionWidth, recipientName)
            : BuildWhatsAppConversationSnapshot(lines, regionWidth, recipientName);
    }

    private static async Task<string?> TryExtractTextNativeOcrAsync(byte[] pngBytes)
    {
        using var bitmap = await LoadSoftwareBitmapAsync(pngBytes);
        var engine = CreateOcrEngine();
        if (engine is null)
        {
            return null;
        }

        var result = await engine.RecognizeAsync(bitmap);
        // Carriage returns are stripped, so lines are separated by bare line feeds; a null Text
        // gives null.
        return result.Text?.Replace("\r", "").Trim();
    }

    /// <summary>
    /// Decodes a PNG into the Bgra8, premultiplied bitmap the OCR engine accepts.
    /// </summary>
    internal static async Task<WinRtSoftwareBitmap> LoadSoftwareBitmapAsync(byte[] pngBytes)
    {
        // Same stream setup as the conversation path, detaching the writer and rewinding before
        // decoding.
        using var stream = new WinRtStorageStreams.InMemoryRandomAccessStream();

        using (var writer = new WinRtStorageStreams.DataWriter(stream.GetOutputStreamAt(0)))
        {
            writer.WriteBytes(pngBytes);
            await writer.StoreAsync();
            writer.DetachStream();
        }

        stream.Seek(0);
        var decoder = await WinRtGraphicsImaging.BitmapDecoder.CreateAsync(stream);
        return await decoder.GetSoftwareBitmapAsync(
            WinRtGraphicsImaging.BitmapPixelFormat.Bgra8,
            WinRtGraphicsImaging.BitmapAlphaMode.Premultiplied);
    }
}
