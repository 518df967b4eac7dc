/*
 * Shows the content of one file-system entry on a page. The constructor hands the entry, file
 * system and credential to a view model that becomes the binding context. On the first appearance
 * only, a background task uses the view model's flags to choose video, image or text. Entries
 * whose native object is a Stream are shown through a URI from the view model; other entries use
 * the entry's own video or image loader. Text is read in full from the view model's stream, and
 * every control update is posted to the main thread.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Qualenix.Controls;
using SMBLib.Client;
using LibUtils;
using System.IO;

namespace Qualenix
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Reviewed.")]
    public partial class OpenPage : MyContentPage
    {
        /// <summary>
        /// Bound view model that holds the entry, file system and credential and sets the IsVideo,
        /// IsImage and IsText flags tested in OnAppearing.
        /// </summary>
        private OpenViewModel viewModel;
        /// <summary>
        /// Kept on the page so OnAppearing can test its native object and call its loaders
        /// directly.
        /// </summary>
        private FileSystemEntry mFileSystemEntry;
        private IFileSystem mIFileSystem;
        private SMBCredential mSMBCredential;
        /// <summary>
        /// Set on the first OnAppearing and never cleared, so returning to this page does not start
        /// a second load.
        /// </summary>
        private bool mbAlreadyAppearing;

        /// <summary>
        /// Initialise la classe
        /// </summary>
        /// <param name="pIFileSystem">Système de fichiers</param>
        /// <param name="pSMBCredential">Identifiants</param>
        /// <param name="pFileSystemEntry">Objet filesystem</param>
        [SuppressMessage("Microsoft.Design.LibraryUsageRules", "CA1806:DoNotIgnoreMethodResults", Justification = "Reviewed.")]
        public OpenPage(IFileSystem pIFileSystem, SMBCredential pSMBCredential, FileSystemEntry pFileSystemEntry)
        {
            // Creates the named controls (ctlMediaPlayer, ctlImage, ctlText) that OnAppearing
            // fills in later.
            InitializeComponent();
            mFileSystemEntry = pFileSystemEntry;
            viewModel = new OpenViewModel();
            viewModel.FileSystemEntry = pFileSystemEntry;
            viewModel.FileSystem = pIFileSystem;
            viewModel.Credential = pSMBCredential;
            // Set only after all three properties are assigned, so bindings see a fully filled
            // view model.
            BindingContext = viewModel;
        }

        /// <summary>
        /// Active la page
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            if (!mbAlreadyAppearing)
            {
                mbAlreadyAppearing = true;
                // Runs the loading off the UI thread so the awaits below do not block the page;
                // controls are changed only through BeginInvokeOnMainThread.
                Task.Run(async () =>
                {
                    // Flags are tested in the order video, image, text; if none is set, nothing is
                    // loaded.
                    if (viewModel.IsVideo)
                    {
                        // The player gets the entry in every video case, before any source is set.
                        ctlMediaPlayer.FileSystemEntry = mFileSystemEntry;
                        // A Stream native object is played from a URI through the view model's web
                        // server instead of from a file.
                        if (mFileSystemEntry.NativeObject is Stream)
                        {
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                    // If the URI is null, the player is left without a source and
                                    // no error is shown.
                                    Uri vUri = viewModel.GetWebServerStreamUri();
                                    if (vUri != null)
                                    {
                                        ctlMediaPlayer.UriSource = vUri;
                                    }
                            });
                        }
                        else
                        {
                            // The entry supplies the player source as a string; a null result
                            // leaves the player empty.
                            string vSource = await mFileSystemEntry.GetVideoFile();
                            if (vSource != null)
                            {
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    ctlMediaPlayer.Source = vSource;
                                });
                            }
                        }

                    }
                    else if (viewModel.IsImage)
                    {
                        if (mFileSystemEntry.NativeObject is Stream)
                        {
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                // In this branch, a failure while building the URI is only logged,
                                // not shown to the user.
                                try
                                {
                                    Uri vUri = viewModel.GetWebServerStreamUri();
                                    if (vUri != null)
                                    {
                                        ctlImage.Source = ImageSource.FromUri(vUri);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    MyDebug.WriteLine("EX-ertgr78:{0}", ex);
                                }
                            });
                        }
                        else
                        {
                            // The image is loaded on the background task and only the finished
                            // ImageSource is handed to the UI thread.
                            ImageSource vImageSource = await mFileSystemEntry.GetImage();
                            if (vImageSource != null)
                            {
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    ctlImage.Source = vImageSource;
                                });
                            }
                        }
                    }
                    else if (viewModel.IsText)
                    {
                        // This inner task is not awaited, so the outer task ends at once and the
                        // inner task handles its own errors.
                        Task.Run(async () =>
                        {
                            string vString = null;
                            try
                            {
                                // Busy is raised before loading, and the outer finally always
                                // clears it again.
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    viewModel.IsBusy = true;
                                });
                                Stream vStream = null;
                                try
                                {
                                    // A null stream leads to no text and no alert.
                                    vStream = await viewModel.LoadStream(mFileSystemEntry);
                                    if (vStream != null)
                                    {
                                        // StreamReader decodes with its default UTF-8 and detects
                                        // a byte-order mark.
                                        using (var vTextStream = new StreamReader(vStream))
                                        {
                                            vString = await vTextStream.ReadToEndAsync();
                                        }
                                    }
                                }
                                finally
                                {
                                    try
                                    {
                                        // An SMBStream is closed asynchronously, other streams
                                        // synchronously, and a null stream is skipped.
                                        if (vStream is SMBStream)
                                        {
                                            await ((SMBStream)vStream).DisposeAsync();
                                        }
                                        else
                                        {
                                            vStream?.Dispose();
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        // Errors while closing the stream are logged and
                                        // swallowed, so text that was already read is still shown.
                                        MyDebug.WriteLine("EX-vdf4vgdf6:{0}", e);
                                    }
                                }
                                if (vString != null)
                                {
                                    Device.BeginInvokeOnMainThread(() =>
                                    {
                                        ctlText.Text = vString;
                                    });
                                }
                            }
                            catch (Exception ex)
                            {
                                // Any load or read failure is logged and shown in an alert with
                                // the full exception text; ctlText keeps its previous value.
                                MyDebug.WriteLine("EX-vdfbgf25:{0}", ex);
                                Device.BeginInvokeOnMainThread(async () =>
                                {
                                    await DisplayAlert(Qualenix.Strings.LocalizedStrings.Instance["ERROR"], ex.ToString(), Qualenix.Strings.LocalizedStrings.Instance["OK"]);
                                });
                            }
                            finally
                            {
                                // Posted after any alert, so the busy indicator is cleared on both
                                // success and failure.
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    viewModel.IsBusy = false;
                                });
                            }
                        });
                    }
                });
            }
        }
    }
}
