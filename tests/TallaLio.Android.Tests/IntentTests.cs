using Android.Content;
using Stubs;
using Xunit;

namespace TallaLio.Android.Tests
{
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
            Host.StartActivity(new Intent(Intent.ActionView, global::Android.Net.Uri.Parse(link)));
        }

        [Fact]
        public void DeepLinkReloadsTheProvisionedPageWithItsInviteHash()
        {
            OpenLink("tallalio://join?invite_h=abc+1");
            AppFixture.Eventually(() => app.Activity.webview.Url == app.Servers.BaseUrl + "/webapp/?app=tallalio&ih=abc%201");
        }

        [Fact]
        public void BeforeProvisioningTheInviteHashWaitsForIt()
        {
            var activity = app.Activity;
            string known = activity.appidentifier;
            try
            {
                activity.appidentifier = "unknown.app";
                activity.NewProvisioning();
                AppFixture.Eventually(() => !activity.webviewloadtimer.Enabled);
                OpenLink("tallalio://join?invite_h=later");
                AppFixture.Eventually(() => activity.clipBoardInviteHash == "later");
                Assert.NotEqual(app.Servers.BaseUrl + "/webapp/?app=tallalio&ih=later", activity.webview.Url);
            }
            finally
            {
                activity.appidentifier = known;
            }
            activity.NewProvisioning();
            AppFixture.Eventually(() => activity.webview.Url == app.Servers.BaseUrl + "/webapp/?app=tallalio&ih=later");
        }
    }
}
