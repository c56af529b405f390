/*
 * Registers a SIP account with a remote push service and turns its push notifications on or off,
 * using form-encoded HTTP POST requests. The caller sets the public properties first. CheckIfValid
 * needs token, sip_user and push_url to be set; ActivatePush, DeactivatePush and PushStatus run
 * it, and Ping does not. Each action builds a NameValueCollection that starts with the apikey set
 * in the constructor and sends it through DoPushRequest. It keeps the raw reply in result and sets
 * active by searching that reply for a fixed marker text. HTTP error replies come back as text
 * rather than as exceptions.
 */
using System;

using System.Net;
using System.Text;
using System.Collections.Specialized;
using System.IO;
using System.Linq;

namespace CysaVio
{
    public class Wx3PushHandler
    {
        /// <summary>
        /// Set once in the constructor and sent as the first field of every request, Ping included.
        /// </summary>
        private string apikey { get; set; } // final

        public string uuid { get; set; }
        public string sip_user { get; set; }    // k - sip_authuser
        public string sip_authuser { get; set; }    // k - sip_authuser
        public string sip_domain { get; set; }    
        public string sip_password { get; set; }

        public string token { get; set; }
        public string push_url { get; set; }
        public string platform { get; set; }    // k - android
        public string variant { get; set; }   // k - variantId, ios only
        /// <summary>
        /// Raw reply text of the most recent request, or "" when the request failed with no HTTP
        /// response.
        /// </summary>
        private string result;
        /// <summary>
        /// Overwritten by every action, so it reflects only the last reply and not a combined
        /// state.
        /// </summary>
        public bool active;
    
        public Wx3PushHandler()
        {
            apikey = "PUSH_API_KEY_PLACEHOLDER";
        }

        /// <summary>
        /// Checks the fields in the order token, sip_user, push_url and logs only the first one
        /// that is null or empty. uuid, sip_domain and sip_password are not checked.
        /// </summary>
        private bool CheckIfValid()
        {
            if (token == null || token.Equals(""))
            {
                Console.WriteLine("Wx3PushHandler: no token set!");
                return false;
            }
            if (sip_user == null || sip_user.Equals(""))
            {
                Console.WriteLine("Wx3PushHandler: no sip_user set!");
                return false;
            }
            if (push_url == null || push_url.Equals(""))
            {
                Console.WriteLine("Wx3PushHandler: no push_url set!");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sends the full registration, including the device token, platform and variant.
        /// sip_authuser is the only optional field. Every other property is added even when it is
        /// null.
        /// </summary>
        public bool ActivatePush()
        {
            if (!CheckIfValid())
            {
                return false;
            }

            NameValueCollection postnvc = new NameValueCollection();
            postnvc.Add("apikey", apikey);
            postnvc.Add("uuid", uuid);
            postnvc.Add("action", "enable");
            postnvc.Add("sip_user", sip_user);
            if (sip_authuser != null)
            {
                postnvc.Add("sip_authuser", sip_authuser);
            } 
            postnvc.Add("sip_domain", sip_domain);
            postnvc.Add("sip_password", sip_password);
            postnvc.Add("token", token);
            postnvc.Add("platform", platform);
            postnvc.Add("variant", variant);
            postnvc.Add("dev", "no");

            result = DoPushRequest(postnvc);
            // True only when the reply contains "enable OK". An HTTP error message or an empty
            // reply from a failed request gives false.
            active = result.Contains("enable OK");

            return active;
        }

        public bool DeactivatePush()
        {
            if (!CheckIfValid())
            {
                return false;
            }
            NameValueCollection postnvc = new NameValueCollection();
            postnvc.Add("apikey", apikey);
            postnvc.Add("uuid", uuid);
            postnvc.Add("action", "disable");
            postnvc.Add("sip_user", sip_user);
            postnvc.Add("sip_password", sip_password);

            result = DoPushRequest(postnvc);
            // The test is inverted, so the return value means "still active". If the reply lacks
            // "disable OK", for example "" after a connection failure, active stays true and the
            // method returns true.
            active = !result.Contains("disable OK");
            return active;
        }

        public bool PushStatus()
        {
            if (!CheckIfValid())
            {
                return false;
            }

            NameValueCollection postnvc = new NameValueCollection();
            postnvc.Add("apikey", apikey);
            postnvc.Add("uuid", uuid);
            postnvc.Add("action", "status");
            postnvc.Add("sip_user", sip_user);
            postnvc.Add("sip_password", sip_password);
            result = DoPushRequest(postnvc);
            // Only a "status OK" reply reads as active; an empty reply from a failed request reads
            // as inactive.
            active = result.Contains("status OK");
            return active;

             
        }

        /// <summary>
        /// Skips CheckIfValid and sends only apikey and action, so only push_url has to be set.
        /// </summary>
        public bool Ping()
        {
            NameValueCollection postnvc = new NameValueCollection();
            postnvc.Add("apikey", apikey);
            postnvc.Add("action", "ping");
            result = DoPushRequest(postnvc);

            // True when the reply contains "pong!", so any reply that includes that text counts,
            // an error body included.
            active = result.Contains("pong!");

            return active;
        }

      

        /// <summary>
        /// Posts the fields to push_url as a form and decodes the reply as UTF-8. On a WebException
        /// that carries an HTTP response, it returns "StatusDescription: body" so that callers'
        /// Contains checks run against the error text. When there is no response, for example on a
        /// DNS or connection failure, it returns "". Exceptions other than WebException are not
        /// caught.
        /// </summary>
        public string DoPushRequest(NameValueCollection reqparm)
        {
            string responseText = "";
            using (WebClient client = new WebClient())
            {
                try
                {
                    byte[] responseBytes = client.UploadValues(push_url, "POST", reqparm);
                    responseText = Encoding.UTF8.GetString(responseBytes);
                    Console.WriteLine(responseText);
                }
                catch (WebException we)
                {
                    using HttpWebResponse errorResponse = we.Response as HttpWebResponse;
                    if (errorResponse != null)
                    {
                        using StreamReader reader = new StreamReader(errorResponse.GetResponseStream());
                        string body = reader.ReadToEnd();
                        // For example, a 403 reply whose status description is "Forbidden" and
                        // whose body is "bad key" yields "Forbidden: bad key".
                        string message = string.Format("{0}: {1}", errorResponse.StatusDescription, body);
                        Console.WriteLine(message);
                        responseText = message;
                    }
                }
            }
            return responseText;
        }
    }
}
