/*
 * Sends deep links through the launcher's "link" command and checks what the shared activity does
 * with them. An invite hash ends up on the web app URL as the ih parameter. A system value is
 * saved and starts a new provisioning only when it differs from the saved one. An invite hash that
 * arrives before provisioning has loaded the page is held until the next provisioning uses it.
 */
using System.Threading;
using Android.Content;
using Stubs;
using Xunit;

namespace TallaLio.Android.Tests
{
    /// <summary>
    /// Every test class in the "app" collection gets the same AppFixture instance, and xUnit does
    /// not run them in parallel, so state changed here carries into other tests unless it is
    /// restored.
    /// </summary>
    [Collection("app")]
    public class IntentTests
    {
        private readonly AppFixture app;

        public IntentTests(AppFixture app)
        {
            this.app = app;
        }

        private static void OpenLink(string link)
        {
            // The link is appended as is, so its percent-escapes and plus signs reach the app
            // undecoded.
            Launcher.Program.Execute("link " + link);
        }

        [Fact]
        public void DeepLinkReloadsTheProvisionedPageWithItsInviteHash()
        {
            OpenLink("tallalio://join?invite_h=abc+1");
            // Worked example: invite_h=abc+1 decodes the plus to a space ("abc 1"), which is
            // re-encoded as abc%201 on the web app URL.
            AppFixture.Eventually(() => app.Activity.webview.Url == app.Servers.BaseUrl + "/webapp/?app=tallalio&ih=abc%201");
        }

        [Fact]
        public void LinkWithAnotherSystemSavesItAndProvisionsAgain()
        {
            int loads = app.PageLoads;
            // %20sys3%20 decodes to " sys3 ", and the next line expects "sys3", so surrounding
            // spaces are trimmed before saving.
            OpenLink("tallalio://join?system=%20sys3%20");
            AppFixture.Eventually(() => app.Page("GetNativeValue systemChooserKey") == "sys3" && app.PageLoads > loads);
            AppFixture.Eventually(() => app.Activity.webview.Url == app.Servers.BaseUrl + "/webapp/?app=tallalio");

            // The saved system again changes nothing.
            loads = app.PageLoads;
            OpenLink("tallalio://join?system=sys3");
            // A reload that never happens cannot be awaited, so the test waits a fixed 500 ms and
            // then checks the load count.
            Thread.Sleep(500);
            Assert.Equal(loads, app.PageLoads);

            OpenLink("tallalio://join?system=sys1");
            AppFixture.Eventually(() => app.Page("GetNativeValue systemChooserKey") == "sys1" && app.PageLoads > loads);
        }

        [Fact]
        public void BeforeProvisioningTheInviteHashWaitsForIt()
        {
            var activity = app.Activity;
            string known = activity.appidentifier;
            try
            {
                // With an unrecognised app identifier, provisioning does not load the web app, and
                // the test waits for the load timer to stop before sending the link.
                activity.appidentifier = "unknown.app";
                activity.NewProvisioning();
                AppFixture.Eventually(() => !activity.webviewloadtimer.Enabled);
                OpenLink("tallalio://join?invite_h=later");
                AppFixture.Eventually(() => activity.clipBoardInviteHash == "later");
                Assert.NotEqual(app.Servers.BaseUrl + "/webapp/?app=tallalio&ih=later", activity.webview.Url);
            }
            finally
            {
                // Restored in finally because the activity is shared, so later tests provision
                // with the real identifier.
                activity.appidentifier = known;
            }
            // Provisioning again with the real identifier picks up the held hash and puts it on
            // the URL.
            activity.NewProvisioning();
            AppFixture.Eventually(() => activity.webview.Url == app.Servers.BaseUrl + "/webapp/?app=tallalio&ih=later");
        }
    }
}
