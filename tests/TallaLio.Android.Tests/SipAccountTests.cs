/*
 * Checks how SipAccount turns its fields into the account line for the SIP client and how a user
 * identifier is read back from that line. Each test fills fields, builds the string and compares
 * it with an exact expected text, so these assertions fix the field order, the separators and the
 * quoting.
 */
using PelteRo.Common.SIP;
using Xunit;

namespace TallaLio.Android.Tests
{
    public class SipAccountTests
    {
        [Fact]
        public void AccountStringCarriesEveryField()
        {
            // Every optional field is set except mediaenc, which still comes out as srtp-mand, so
            // that value is a default rather than something the caller supplies.
            var account = new SipAccount
            {
                sip_user = "100",
                sip_password = "pw",
                sip_domain = "pbx.example",
                sip_domain_port = "5061",
                sip_domain_transport = "tls",
                audio_codecs = "opus,pcma",
                video_codecs = "vp8",
                answer_mode = "auto",
                sip_authuser = "auth100",
                sip_outbound_proxy = "proxy.example",
                sip_outbound_proxy_port = "5070",
                sip_outbound_proxy_transport = "udp",
                push_url = "https://push.example/p"
            };

            // Order is the SIP URI in angle brackets with port and transport, then codecs,
            // mediaenc, answermode and auth_user, then the outbound proxy and push URL wrapped in
            // double quotes.
            Assert.Equal("<sip:100:pw@pbx.example:5061;transport=tls>;audio_codecs=opus,pcma;video_codecs=vp8;mediaenc=srtp-mand;answermode=auto;auth_user=auth100"
                + ";outbound=\"sip:proxy.example:5070;transport=udp\";pushurl=\"https://push.example/p\"", account.GetAccountString());
        }

        [Fact]
        public void UnsetFieldsAreLeftOutButEmptyNullCheckedOnesStay()
        {
            var minimal = new SipAccount { sip_user = "100", sip_password = "pw", sip_domain = "d" };
            // With only user, password and domain set, only the URI and the default mediaenc
            // remain.
            Assert.Equal("<sip:100:pw@d>;mediaenc=srtp-mand", minimal.GetAccountString());

            // Port, transport, codecs, proxy and push URL are skipped when empty; mediaenc,
            // answermode and auth_user are checked only against null.
            var empty = new SipAccount
            {
                sip_user = "100", sip_password = "pw", sip_domain = "d",
                sip_domain_port = "", sip_domain_transport = "", audio_codecs = "", video_codecs = "",
                sip_outbound_proxy = "", push_url = "", mediaenc = "", answer_mode = "", sip_authuser = ""
            };
            Assert.Equal("<sip:100:pw@d>;mediaenc=;answermode=;auth_user=", empty.GetAccountString());

            // Setting mediaenc to null drops it entirely, and a proxy with no port or transport
            // becomes just "sip:p" in quotes.
            var proxyOnly = new SipAccount { sip_user = "100", sip_password = "pw", sip_domain = "d", mediaenc = null, sip_outbound_proxy = "p" };
            Assert.Equal("<sip:100:pw@d>;outbound=\"sip:p\"", proxyOnly.GetAccountString());
        }

        [Fact]
        public void UserStringComesFromEitherForm()
        {
            var account = new SipAccount { sip_user = "100", sip_password = "pw", sip_domain = "d", sip_domain_port = "5061", push_url = "https://push.example" };
            // From the account form the result is user@domain:port taken from the URI, without the
            // password and without anything after the closing bracket, such as the push URL.
            Assert.Equal("100@d:5061", SipAccount.GetUserStrFromAccountString(account.GetAccountString()));

            var webrtc = new SipAccount { sip_user = "200", sip_domain = "d", sip_domain_name = "name.d", wss_port = "8089", sip_password = "pw" };
            // The JSON form takes extension from sip_domain_name rather than sip_domain and port
            // from wss_port, and writes realm as null when unset.
            Assert.Equal("{\"extension\":\"name.d\",\"port\":\"8089\",\"realm\":null,\"password\":\"pw\",\"sip_user\":\"200\"}", webrtc.GetJsSIPAccountString());
            // Passing true selects the JSON form, and the result is the sip_user value.
            Assert.Equal("200", SipAccount.GetUserStrFromAccountString(webrtc.GetJsSIPAccountString(), true));
            // JSON without a sip_user entry yields null rather than an exception.
            Assert.Null(SipAccount.GetUserStrFromAccountString("{\"extension\":\"d\"}", true));
        }
    }
}
