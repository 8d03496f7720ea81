// Stand-in for Windows Image Acquisition (WIA), the Windows scanner layer, which does not exist here.
// Its one flatbed scanner holds the page named by the WIA_SCANNER_PAGE environment variable (an image file).
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace WIA
{
    public class CommonDialog : ICommonDialog
    {
        /// <summary>
        /// Ignores all three arguments and shows no dialog, whereas WIA filters devices by
        /// DeviceType and can prompt for one.
        /// </summary>
        public Device ShowSelectDevice(WiaDeviceType DeviceType = WiaDeviceType.UnspecifiedDeviceType,
            bool AlwaysSelectDevice = false, bool CancelError = false)
        {
            string page = Environment.GetEnvironmentVariable("WIA_SCANNER_PAGE");
            if (!File.Exists(page))
                throw new InvalidOperationException("No WIA device of the selected type is available.");
            return new Device(new Item(page));
        }

        public object ShowTransfer(Item Item, string FormatID = "{00000000-0000-0000-0000-000000000000}",
            bool CancelError = false)
        {
            using (Image page = Image.FromFile(Item.PagePath))
            using (MemoryStream stream = new MemoryStream())
            {
                page.Save(stream, new ImageFormat(new Guid(FormatID)));
                return new ImageFile(stream.ToArray());
            }
        }
    }

    public class Device
    {
        public Device(Item flatbed)
        {
            Items = new Items(flatbed);
        }

        public Items Items { get; }
    }

    public class Items
    {
        private readonly Item[] items;

        public Items(params Item[] items)
        {
            this.items = items;
        }

        public Item this[int Index] => items[Index - 1];
    }

    public class Item
    {
        public Item(string pagePath)
        {
            PagePath = pagePath;
        }

        public string PagePath { get; }
    }

    public class ImageFile
    {
        private readonly byte[] data;

        public ImageFile(byte[] data)
        {
            this.data = data;
        }

        /// <summary>
        /// Overwrites an existing file, whereas WIA's SaveFile fails if the file already exists.
        /// </summary>
        public void SaveFile(string Filename)
        {
            File.WriteAllBytes(Filename, data);
        }
    }
}
