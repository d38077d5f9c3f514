/*
 * Lets the user pick an image, crops its centre to the proportions of the radio's 160×128 screen,
 * scales it to that size and reduces it to the radio palette. It shows a preview of the palette
 * result and, if confirmed, writes the palette indices to the radio. px and preview are both
 * filled inside the first try block, and any failure there shows a message and returns before they
 * are used.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using RadioCore;

namespace RT4DApp;

public sealed partial class MainView : UserControl
{
    private async Task CustomPhoto(string model)
    {
        var files = await TopLevel.GetTopLevel(this)!.StorageProvider.OpenFilePickerAsync(
            new FilePickerOpenOptions
            {
                Title = "Своя картинка при загрузке рации",
                FileTypeFilter = new[]
                {
                    new FilePickerFileType("Картинки") { Patterns = new[] { "*.jpg", "*.jpeg", "*.png", "*.bmp" } }
                }
            });
        // Cancelling the picker gives an empty list, so nothing happens.
        if (files.Count == 0) return;
        byte[] px;
        WriteableBitmap preview;
        try
        {
            await using var stream = await files[0].OpenReadAsync();
            using var source = new Bitmap(stream);
            double width = source.PixelSize.Width;
            double height = source.PixelSize.Height;
            // середина картинки в пропорциях экрана рации 160×128
            var scale = Math.Min(width / TytDfu.PicW, height / TytDfu.PicH);
            var crop = new Rect((width - TytDfu.PicW * scale) / 2, (height - TytDfu.PicH * scale) / 2, TytDfu.PicW * scale, TytDfu.PicH * scale);
            using var target = new RenderTargetBitmap(new PixelSize(TytDfu.PicW, TytDfu.PicH));
            using (var dc = target.CreateDrawingContext())
            {
                dc.DrawImage(source, crop, new Rect(0, 0, TytDfu.PicW, TytDfu.PicH));
            }
            var raw = new byte[TytDfu.PicW * TytDfu.PicH * 4];
            // The buffer is pinned so the garbage collector cannot move it while CopyPixels writes
            // through its raw address, and it is freed in finally even if the copy throws.
            var handle = GCHandle.Alloc(raw, GCHandleType.Pinned);
            try
            {
                target.CopyPixels(new PixelRect(0, 0, TytDfu.PicW, TytDfu.PicH), handle.AddrOfPinnedObject(), raw.Length, TytDfu.PicW * 4);
            }
            finally
            {
                handle.Free();
            }
            // Only Rgba8888 is read with red first and any other format is treated as blue-first,
            // so rgb always ends up in R,G,B order.
            var rgba = target.Format.HasValue && target.Format.Value.Equals(PixelFormats.Rgba8888);
            var rgb = new byte[TytDfu.PicW * TytDfu.PicH * 3];
            for (var i = 0; i < TytDfu.PicW * TytDfu.PicH; i++)
            {
                rgb[i * 3] = raw[i * 4 + (rgba ? 0 : 2)];
                rgb[i * 3 + 1] = raw[i * 4 + 1];
                rgb[i * 3 + 2] = raw[i * 4 + (rgba ? 2 : 0)];
            }
            // ToPalette gives one palette index per pixel, and Palette holds three bytes per entry
            // in R,G,B order, which the loop below reverses into BGRA for the preview.
            px = TytDfu.ToPalette(rgb);
            var palette = TytDfu.Palette;

            // так картинка будет выглядеть после перевода в палитру рации
            preview = new WriteableBitmap(new PixelSize(TytDfu.PicW, TytDfu.PicH), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Opaque);
            using var frame = preview.Lock();
            var line = new byte[TytDfu.PicW * 4];
            for (var y = 0; y < TytDfu.PicH; y++)
            {
                for (var x = 0; x < TytDfu.PicW; x++)
                {
                    int color = px[y * TytDfu.PicW + x];
                    line[x * 4] = palette[color * 3 + 2];
                    line[x * 4 + 1] = palette[color * 3 + 1];
                    line[x * 4 + 2] = palette[color * 3];
                    line[x * 4 + 3] = 255;
                }
                // Rows are copied one at a time at RowBytes stride because a locked row can be
                // wider than PicW*4 bytes.
                Marshal.Copy(line, 0, frame.Address + y * frame.RowBytes, line.Length);
            }
        }
        catch (Exception ex)
        {
            await Ask("Картинка не открылась", ex.Message, "Назад");
            return;
        }

        // The preview is shown at twice its pixel size and cleared right after the answer, so it
        // does not stay in later dialogs.
        Inputs(new Control[]
        {
            new Image { Source = preview, Width = 320, Height = 256, HorizontalAlignment = HorizontalAlignment.Left }
        });
        var answer = await Ask("Своя картинка при загрузке", "Так она будет выглядеть на экране рации (160×128, 256 цветов). Загрузить?", "Загрузить", "Назад");
        Inputs(Array.Empty<Control>());
        // Ask returns the label of the pressed button, and anything other than the upload label
        // stops here.
        if (answer != "Загрузить")
            return;
        try
        {
            // Busy hands its progress callback p to WritePicture, which sends the palette indices
            // in px.
            await Busy("Загружаю картинку…", TytRadio.Title(model), (p, cancel) => TytRadio.WritePicture(model, px, p));
        }
        catch (Exception ex)
        {
            await Ask("Картинка не загрузилась", Explain(ex), "Назад");
            return;
        }
        // The journal entry is written only after a successful upload and records just the file
        // name.
        Journal.Write(0, "", "TYT: картинка", "OK", Path.GetFileName(files[0].Name));
        await Ask("Готово", "Картинка загружена и включена – выключите и включите рацию.", "Готово");
    }
}
