namespace PelteRo.Common
{
    public static class BrandParams
    {

        public const string Theme = "@style/AppTheme.brilanor";

        public const string Label = "@strings/appname";

        public const string Icon = "@drawable/brilanor_icon";

        /// <summary>
        /// Shared with the provisioning and push requests, depending on caller.
        /// </summary>
        public const string apikey = "API_KEY_PLACEHOLDER";

        // System selector for wx3db systems ended up not being used, since is not possible to change the server for an active user
        // it is required to unregister, then re-register new user in mobile library, and lose important user attributes
        // such as email, birthdate etc.
        public const bool enableSystemSelector = false;
        public const string systemSelectorHeader = "";
        public const string systemSelectorDescription = "";
        public const string systemSelectorHint = "";

        // Android and ios app centers should reflect the app "owner", not the name of the app nor the distribution platform.
        public const string android_AppCenterSecret = "ANDROID_APPCENTER_SECRET_PLACEHOLDER";
        public const string ios_AppCenterSecret = "IOS_APPCENTER_SECRET_PLACEHOLDER";
        //For ios use Callkit (VOIP) or not.
        public const bool useCallKit = true;
    }
}
