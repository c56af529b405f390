/*
 * Holds provisioned SIP account settings as string properties and renders them in two formats. One
 * is a JSON object for the JavaScript SIP stack; the other is a bracketed account line followed by
 * semicolon-separated options. A static helper reads either format back to recover the user part.
 * Every setting starts null except mediaenc, which starts as srtp-mand.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace PelteRo.Common.SIP
{
    public class SipAccount
    {
        public string sip_user { get; set; } = null;
        public string sip_authuser { get; set; } = null;
        public string sip_domain { get; set; } = null;
        public string sip_domain_name { get; set; } = null;
        public string sip_domain_port { get; set; } = null;
        public string sip_domain_transport { get; set; } = null;
        public string sip_password { get; set; } = null;
        public string sip_outbound_proxy { get; set; } = null;
        public string sip_outbound_proxy_port { get; set; } = null;
        public string sip_outbound_proxy_transport { get; set; } = null;
        public string wss_port { get; set; } = null;
        public string realm { get; set; } = null;
        public string is_webrtc { get; set; } = null;
        public string audio_codecs { get; set; } = null;
        public string video_codecs { get; set; } = null;
        public string answer_mode { get; set; } = null;

        public string push_url { get; set; } = null;

        /// <summary>
        /// This is the only non-null default, so GetAccountString emits a mediaenc option unless
        /// the value is set to null.
        /// </summary>
        public string mediaenc { get; set; } = "srtp-mand";

        /**
         * Returns JSON of SIP-account
         * @return
         */
        public string GetJsSIPAccountString()
        {
            // A non-empty domain name wins over sip_domain. With the name empty and sip_domain
            // set, the extension key gets sip_domain.
            string user_domain = !string.IsNullOrEmpty(sip_domain_name) ? sip_domain_name : sip_domain;
            object data = new
            {
                extension = user_domain,
                port = wss_port,
                realm = realm,
                password = sip_password,
                sip_user = sip_user,
            };
            // The anonymous object's property names become the JSON keys, and null settings are
            // written as JSON null.
            return JsonConvert.SerializeObject(data);
        }

        /**
         * Returns the accountstring build from values from provisioning.
         */
        public string GetAccountString()
        {
            // Example: with user u, password p, domain d, port 5061, transport tls and the other
            // options null, the result is <sip:u:p@d:5061;transport=tls>;mediaenc=srtp-mand.
            System.Text.StringBuilder response = new System.Text.StringBuilder();
            response.Append("<sip:").Append(sip_user);
            response.Append(":").Append(sip_password);
            response.Append("@").Append(sip_domain);

            if (sip_domain_port != null && !sip_domain_port.Equals(""))
            {
                response.Append(":").Append(sip_domain_port);
            }

            if (sip_domain_transport != null && !sip_domain_transport.Equals(""))
            {
                response.Append(";transport=" + sip_domain_transport);
            }

            // Only the address and its transport sit inside the brackets; everything after the
            // closing bracket is an account option.
            response.Append(">");

            if (audio_codecs != null && !audio_codecs.Equals(""))
            {
                response.Append(";audio_codecs=").Append(audio_codecs);
            }

            if (video_codecs != null && !video_codecs.Equals(""))
            {
                response.Append(";video_codecs=").Append(video_codecs);
            }

            // These three options are skipped only on null, so an empty string still emits the key
            // with no value, for example ;answermode=.
            if (mediaenc != null)
            {
                response.Append(";mediaenc=" + mediaenc);
            }

            if (answer_mode != null)
            {
                response.Append(";answermode=" + answer_mode);
            }

            if (sip_authuser != null)
            {
                response.Append(";auth_user=" + sip_authuser);
            }

            // The proxy port and transport are used only when a proxy host is set. The whole proxy
            // URI is quoted, so its own ;transport is not read as an account option.
            if (sip_outbound_proxy != null && !sip_outbound_proxy.Equals(""))
            {
                response.Append(";outbound=\"sip:").Append(sip_outbound_proxy);

                if (sip_outbound_proxy_port != null && !sip_outbound_proxy_port.Equals(""))
                {
                    response.Append(":").Append(sip_outbound_proxy_port);
                }

                if (sip_outbound_proxy_transport != null && !sip_outbound_proxy_transport.Equals(""))
                {
                    response.Append(";transport=").Append(sip_outbound_proxy_transport);
                }

                response.Append("\"");
            }

            if (push_url != null && !push_url.Equals(""))
            {
                response.Append(";pushurl=\"").Append(push_url).Append("\"");
            }

            return response.ToString();
        }

        /**
         * Parse out username-string from account-string
         * @param accountstr
         * @return
         */
        public static string GetUserStrFromAccountString(string accountstr, bool webrtc = false)
        {
            // In WebRTC mode accountstr must be the JSON from GetJsSIPAccountString. A missing
            // sip_user key leaves user null.
            if (webrtc)
            {
                Dictionary<string, string> dict = JsonConvert.DeserializeObject<Dictionary<string, string>>(accountstr);
                string user;
                dict.TryGetValue("sip_user", out user);
                return user;
            }
            // Trace for <sip:u:p@d:5061;transport=tls>;mediaenc=x. Removing the prefix and
            // everything from the first > gives u:p@d:5061;transport=tls. The greedy :.*@ then
            // spans from the first colon to the last @, which gives u@d:5061;transport=tls.
            accountstr = accountstr.Replace("<sip:", "");
            accountstr = System.Text.RegularExpressions.Regex.Replace(accountstr, ">.*", "");
            accountstr = System.Text.RegularExpressions.Regex.Replace(accountstr, ":.*@", "@");
            return accountstr;
        }

    }
}
