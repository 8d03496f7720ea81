/*
 * Runs a WIA scan and either saves the image locally or uploads it, depending on how the program
 * was started. When the first command-line argument uses the custom launch scheme, the constructor
 * parses the upload URL and token from its query into fields and defers ScanAndUploadAsync to the
 * Shown event. That method scans, saves, calls UploadScanAsync with those fields and closes the
 * form. Otherwise the constructor adds a button whose handler scans and saves to the same folder
 * without uploading.
 */
using WIA;
using System;
using System.IO;
using System.Windows.Forms;

using System.Net.Http;
using System.Threading.Tasks;

namespace WinScan
{
    public partial class Form1 : Form
    {
        private bool launchedFromHostHotel;
        /// <summary>
        /// Start empty so that a launch URL lacking a url parameter fails the TryCreate check
        /// below.
        /// </summary>
        private string uploadUrl = "";
        private string uploadToken = "";
        public Form1()
        {
            InitializeComponent();
            string[] args = Environment.GetCommandLineArgs();
            // The prefix test ignores case, while the Scheme comparison below is exact; Uri
            // reports schemes in lower case, so a mixed-case prefix still passes.
            if (args.Length >= 2 && args[1].StartsWith("jallelin-scan://", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    Uri launchUri = new Uri(args[1]);
                    if (launchUri.Scheme != "jallelin-scan" || launchUri.Host != "scan")
                        throw new Exception("Invalid scanner launch URL.");
                    // A query such as "?url=a&token=b" yields the parts "url=a" and "token=b";
                    // parts without '=' are skipped, and a repeated name keeps its last value.
                    foreach (string part in launchUri.Query.TrimStart('?').Split('&'))
                    {
                        // The count of 2 splits only at the first '=', so "token=a=b" gives the
                        // value "a=b".
                        string[] pair = part.Split(new[] { '=' }, 2);
                        if (pair.Length == 2)
                        {
                            // Replacing '+' before unescaping turns a literal '+' into a space,
                            // while an encoded "%2B" still comes out as '+'.
                            string name = Uri.UnescapeDataString(pair[0].Replace("+", " "));
                            string value = Uri.UnescapeDataString(pair[1].Replace("+", " "));
                            if (name == "url")
                            {
                                uploadUrl = value;
                            }
                            else if (name == "token")
                            {
                                uploadToken = value;
                            }
                        }
                    }
                    Uri uploadUri;
                    // Only absolute https URLs with a non-blank token get past this point.
                    if (!Uri.TryCreate(uploadUrl, UriKind.Absolute, out uploadUri) || uploadUri.Scheme != Uri.UriSchemeHttps || string.IsNullOrWhiteSpace(uploadToken))
                        throw new Exception("The scanner URL or security token is missing or invalid.");
                    // The host, default port and path must all match fixed values; any other
                    // server address, an explicit port or a different handler path is rejected.
                    if (!string.Equals(uploadUri.Host, "uploads.example", StringComparison.OrdinalIgnoreCase) ||
                        !uploadUri.IsDefaultPort ||
                        !string.Equals(uploadUri.AbsolutePath, "/Add-Ins/Handler1.ashx", StringComparison.OrdinalIgnoreCase))
                        throw new Exception("The scanner server address is not approved.");
                    launchedFromHostHotel = true;
                    // Scanning waits until the form is on screen; ScanAndUploadAsync catches its
                    // own exceptions, so none escape this async handler.
                    Shown += async (s, e) => await ScanAndUploadAsync();
                }
                catch (Exception exception)
                {
                    MessageBox.Show(exception.Message, "JalleLin Scanner", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                // In launch mode the form never gets a scan button, even after an error, so it
                // stays empty until the user closes it.
                return;
            }

            Button btnScan = new Button();
            btnScan.Name = "buttonScan";
            btnScan.Text = "Scan Document";
            btnScan.Width = 150;
            btnScan.Height = 40;
            btnScan.Left = 30;
            btnScan.Top = 30;
            btnScan.Click += buttonScan_Click;

            this.Controls.Add(btnScan);
        }

        private void buttonScan_Click(object sender, EventArgs e)
        {
            try
            {
                // Scanner select dialog
                WIA.CommonDialog commonDialog = new WIA.CommonDialog();

                // AlwaysSelectDevice is true, so the selection dialog appears even with one
                // scanner; CancelError is false, and a null result is checked next.
                Device device = commonDialog.ShowSelectDevice(
                    WiaDeviceType.ScannerDeviceType,
                    true,
                    false
                );

                if (device == null)
                    return;

                // WIA collections are indexed from 1, so this takes the device's first item.
                Item item = device.Items[1];

                ImageFile image = (ImageFile)commonDialog.ShowTransfer(
                    item,
                    "{B96B3CAE-0728-11D3-9D7B-0000F81EF32E}",
                    false
                );

                if (image == null)
                    return;

                string folder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "JalleLin",
                    "Scans"
                );

                Directory.CreateDirectory(folder);

                // The name has one-second resolution, so scans within the same second get the same
                // path.
                string fileName = Path.Combine(
                    folder,
                    "JalleLinScan_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".jpg"
                );

                // Deleting first means a second scan in the same second replaces the earlier file.
                if (File.Exists(fileName))
                    File.Delete(fileName);

                image.SaveFile(fileName);

                MessageBox.Show(
                    "Scan completed successfully!\n\nSaved to:\n" + fileName,
                    "JalleLin Scanner",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information
                );
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    ex.Message,
                    "Scanner Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
            }
        }

        private async Task UploadScanAsync(string fileName, string uploadUrl, string token)
        {
            // The using blocks keep the file open until the post completes and release the client,
            // form and stream afterwards.
            using (HttpClient client = new HttpClient())
            using (MultipartFormDataContent form = new MultipartFormDataContent())
            using (FileStream fileStream = File.OpenRead(fileName))
            using (StreamContent fileContent = new StreamContent(fileStream))
            {
                // The token goes in a custom request header rather than in the form body.
                client.DefaultRequestHeaders.Add("X-Scanner-Token", token);
                fileContent.Headers.ContentType =
                    new System.Net.Http.Headers.MediaTypeHeaderValue(
                        "image/jpeg");
                // The file is sent as the "file" form field, named by its file name without the
                // folder.
                form.Add(
                    fileContent,
                    "file",
                    Path.GetFileName(fileName));
                HttpResponseMessage response =
                    await client.PostAsync(uploadUrl, form);
                // The body is read before the status check, so either message box can show the
                // server's text.
                string result =
                    await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    MessageBox.Show(
                        "Upload failed: " + result,
                        "JalleLin Scanner",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    // A failed status is reported here and not thrown, so the caller still closes
                    // the form afterwards.
                    return;
                }
                MessageBox.Show(
                    "Scan uploaded successfully.\nServer file: " +
                    result,
                    "JalleLin Scanner",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
        }

        private async Task ScanAndUploadAsync()
        {
            try
            {
                WIA.CommonDialog commonDialog =
                    new WIA.CommonDialog();
                Device device =
                    commonDialog.ShowSelectDevice(
                        WiaDeviceType.ScannerDeviceType,
                        true,
                        false);
                if (device == null)
                {
                    // Cancelling device selection or transfer closes the form and ends the
                    // program's launch-mode run.
                    Close();
                    return;
                }
                Item item = device.Items[1];
                ImageFile image = (ImageFile)
                    commonDialog.ShowTransfer(
                        item,
                        "{B96B3CAE-0728-11D3-9D7B-0000F81EF32E}",
                        false);
                if (image == null)
                {
                    Close();
                    return;
                }
                string folder = Path.Combine(
                    Environment.GetFolderPath(
                        Environment.SpecialFolder
                            .LocalApplicationData),
                    "JalleLin",
                    "Scans");
                Directory.CreateDirectory(folder);
                string fileName = Path.Combine(
                    folder,
                    "JalleLinScan_" +
                    DateTime.Now.ToString("yyyyMMdd_HHmmss") +
                    ".jpg");
                // Unlike the button handler, no existing file is deleted before saving.
                image.SaveFile(fileName);
                await UploadScanAsync(
                    fileName,
                    uploadUrl,
                    uploadToken);
                // Close runs only after UploadScanAsync returns; an exception skips it and leaves
                // the form open behind the error message.
                Close();
            }
            catch (Exception exception)
            {
                MessageBox.Show(
                    exception.Message,
                    "JalleLin Scanner Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }
    }
}
