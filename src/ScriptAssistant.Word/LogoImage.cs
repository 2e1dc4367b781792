/*
 * Checks whether a file may be used as a logo image. IsAcceptable returns false with a
 * one-sentence user message in error when the path is blank or missing, the file is empty, the
 * file is larger than MaxBytes (10 MB), or its header does not identify as an image with positive
 * width and height. Exceptions from any check are turned into a message too, so callers need only
 * the return value and error.
 */
using System;
using System.IO;
using SixLabors.ImageSharp;

/*
 * LogoImage.cs,组织 logo 图片相关工具的静态类。
 */

namespace ScriptAssistant.Word;

/* LogoImage 前后端用同一口径校验。
 *   矩形宽而矮的 logo 只会按宽度缩小（高度等比跟着小），
 *   真正可能爆版的只有图片自身的像素大小，所以限大小就等于限面积。
 */
public static class LogoImage
{
    /* 图片原始大小上限（字节）。
     */
    public const long MaxBytes = 10L * 1024 * 1024;

    /* 给提示用的可读大小。
     */
    public static string MaxSizeText => (MaxBytes / (1024 * 1024)) + " MB";

    /* 图片是否合格。不合格时 error 是发给前端的一句人话。
     * 文件不存在、太大、不是图片格式，都会被挡掉；
     * 之前这三种情况要等到生成 Word 时才报，而那时候用户早就关掉了选项窗口。
     */
    public static bool IsAcceptable(string path, out string error)
    {
        // Cleared first, so a true result always leaves error null.
        error = null;

        try
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                error = "The file could not be found.";
                return false;
            }

            var info = new FileInfo(path);

            if (info.Length <= 0)
            {
                error = "The file is empty.";
                return false;
            }

            // The limit is inclusive: a file of exactly 10,485,760 bytes passes, and one byte more
            // fails.
            if (info.Length > MaxBytes)
            {
                error = $"That image is too large. Please choose an image under {MaxSizeText}.";
                return false;
            }

            // 读的是文件头，后缀改成 png / jpg 也骗不过去。
            using var stream = File.OpenRead(path);
            var image = Image.Identify(stream);

            if (image is null || image.Width <= 0 || image.Height <= 0)
            {
                error = "That file is not a readable image. Please choose a PNG or JPG.";
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            error = "That file could not be read as an image: " + ex.Message;
            return false;
        }
    }
}
