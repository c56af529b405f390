/*
 * Checks how the shared web view hands work to the host: file choosing behind a storage
 * permission, downloads through the download manager, links that open other apps, and page
 * requests for camera and microphone. The Host stub records prompts, activity-result requests and
 * outgoing intents, and the tests answer them with launcher commands or Host calls. Calls that
 * must run on the UI thread go through Host.RunOnMainAndWait.
 */
using System.Linq;
using Android.App;
using Android.Content;
using Android.Webkit;
using Android.Widget;
using Stubs;
using Xunit;

namespace TallaLio.Android.Tests
{
    [Collection("app")]
    public class NavigationTests
    {
        /// <summary>
        /// The storage permission the file chooser checks before it opens.
        /// </summary>
        private const string Storage = "android.permission.READ_EXTERNAL_STORAGE";
        private readonly AppFixture app;

        public NavigationTests(AppFixture app)
        {
            this.app = app;
            // Cleared for each test, because a prompt left over from another test in the shared
            // fixture would break the null checks here.
            Host.PendingPrompt = null;
        }

        /// <summary>
        /// Stands in for the page's file callback. It records the value it receives and that it was
        /// called, so that a call with null can be told apart from no call.
        /// </summary>
        private class FileCallback : Java.Lang.Object, IValueCallback
        {
            public bool Called;
            public Java.Lang.Object Value;

            public void OnReceiveValue(Java.Lang.Object value)
            {
                Value = value;
                Called = true;
            }
        }

        [Fact]
        public void FileChooserAsksForStorageFirstAndHandsTheChoiceToThePage()
        {
            // Removing the grant makes the chooser ask for storage before it opens anything.
            Host.Granted.Remove(Storage);
            var chosen = new FileCallback();
            Host.RunOnMainAndWait(() => app.Activity.webview.ShowFileChooser(chosen));
            Assert.Equal(5, Host.PendingPrompt.Value.RequestCode);
            // No chooser activity is started while the storage prompt is unanswered.
            Assert.Empty(Host.ActivityResultRequests);
            Launcher.Program.Execute("grant");
            AppFixture.Eventually(() => Host.ActivityResultRequests.Count == 1);
            Assert.Equal(1, Host.ActivityResultRequests[0].RequestCode);
            Host.AnswerActivityResult(Result.Ok, new Intent().SetData(global::Android.Net.Uri.Parse("content://media/1")));
            AppFixture.Eventually(() => chosen.Called);
            // The page receives an array holding the one chosen URI.
            Assert.Equal("content://media/1", ((Java.Lang.ObjectArray)chosen.Value).Items.Single().ToString());

            // With storage granted the chooser opens at once; cancelling gives the page nothing.
            var cancelled = new FileCallback();
            Host.RunOnMainAndWait(() => app.Activity.webview.ShowFileChooser(cancelled));
            // Storage is still granted from the first half, so no prompt appears and the chooser
            // is requested directly.
            Assert.Null(Host.PendingPrompt);
            Host.AnswerActivityResult(Result.Canceled, null);
            AppFixture.Eventually(() => cancelled.Called);
            // A cancelled chooser still calls back, but with null.
            Assert.Null(cancelled.Value);
        }

        [Fact]
        public void DownloadGoesToTheDownloadManager()
        {
            // The URL has a space at each end, and the queued request's URI is expected without
            // them, so the URL is trimmed.
            app.Activity.webview.StartDownload(" https://files.example/report.pdf ");
            var downloads = (DownloadManager)app.Activity.GetSystemService(Context.DownloadService);
            Assert.Equal("https://files.example/report.pdf", downloads.Queue.Last().Uri.ToString());
            Assert.Equal(DownloadVisibility.VisibleNotifyCompleted, downloads.Queue.Last().Visibility);
            Assert.Contains("Downloading File", Toast.Shown);
        }

        [Fact]
        public void NewWindowsAndTripleSlashLinksLeaveTheApp()
        {
            var webview = app.Activity.webview;
            string url = webview.Url;
            // A link with an empty authority (three slashes) goes to another app, and the web view
            // keeps its current page.
            Host.RunOnMainAndWait(() => webview.Navigate("maps:///?q=office"));
            Assert.Equal("maps:///?q=office", Host.OtherApps.Last().DataString);
            Assert.Equal(url, webview.Url);

            Host.RunOnMainAndWait(() => webview.OpenWindow(new WebView.HitTestResult { Type = HitTestResult.SrcAnchorType, Extra = "https://example.org/a" }));
            Assert.Equal("https://example.org/a", Host.OtherApps.Last().DataString);
            // For an image inside a link, the link's Href is opened rather than the image address
            // in Extra.
            Host.RunOnMainAndWait(() => webview.OpenWindow(new WebView.HitTestResult { Type = HitTestResult.SrcImageAnchorType, Extra = "https://example.org/img.png", Href = "https://example.org/b" }));
            Assert.Equal("https://example.org/b", Host.OtherApps.Last().DataString);
            Assert.Equal(Intent.ActionView, Host.OtherApps.Last().Action);
            Assert.True(Host.OtherApps.Last().Flags.HasFlag(ActivityFlags.NewTask));

            // A window that a script opens has no link: nothing opens.
            int opened = Host.OtherApps.Count;
            // A hit-test result of unknown type carries no link, so nothing starts.
            Host.RunOnMainAndWait(() => webview.OpenWindow(new WebView.HitTestResult { Type = HitTestResult.UnknownType }));
            Assert.Equal(opened, Host.OtherApps.Count);
        }

        [Fact]
        public void PagePermissionRequestsGrantWhatTheUserGrants()
        {
            // The page asks in web resource names, which the app maps to device permissions.
            const string video = "android.webkit.resource.VIDEO_CAPTURE", audio = "android.webkit.resource.AUDIO_CAPTURE";
            Host.Granted.Clear();
            Host.Denials.Clear();
            Host.Granted.Add("android.permission.CAMERA");
            var request = app.Activity.webview.RequestPermission(video, audio);
            AppFixture.Eventually(() => Host.PendingPrompt != null);
            // Camera is already granted, so only the microphone permission is prompted.
            Assert.Equal(new[] { "android.permission.RECORD_AUDIO" }, Host.PendingPrompt.Value.Permissions);
            Launcher.Program.Execute("grant");
            AppFixture.Eventually(() => request.Granted != null);
            // Once the prompt is granted, both resources the page asked for are granted, in the
            // order it asked.
            Assert.Equal(new[] { video, audio }, request.Granted);

            Host.Granted.Clear();
            var denied = app.Activity.webview.RequestPermission(video);
            AppFixture.Eventually(() => Host.PendingPrompt != null);
            Launcher.Program.Execute("deny");
            AppFixture.Eventually(() => denied.Denied);
            // After a denial the request is marked denied and grants nothing.
            Assert.Null(denied.Granted);
        }
    }
}
