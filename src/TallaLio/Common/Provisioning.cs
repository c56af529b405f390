/*
 * Fetches provisioning settings for an app from a remote server over HTTP and parses the XML
 * reply. The settings are a redirect URL plus HTTP user name and password. GetProvis marks the
 * object Running, builds a query string from the app identifier, API key, devel flag and optional
 * system, and starts an asynchronous request. The callback runs on a thread-pool thread. It copies
 * the values into Url, User and Password and then reports a message through Pdone, which clears
 * Running and raises ProvisioningDone. Reset refuses to clear the values while a request is
 * running.
 */
using System;
using System.IO;
using System.Net;
using System.Xml;

/** 
THIS CLASS IS RESPONSIBLE FOR DOING THE PROVISIONING REQUEST ...
*/

namespace TallaLio.Common
{
    public delegate void ProvisioningHandler(string message);
    public class Provisioning
    {
        /// <summary>
        /// Set only by Pdone, and every call here passes true, so it becomes true after error
        /// replies too. The outcome is carried by the message text.
        /// </summary>
        public bool Provisioned = false;
        /// <summary>
        /// True from the start of GetProvis until Pdone runs. Reset checks it, but GetProvis does
        /// not, so a second call can start while one is in flight.
        /// </summary>
        public bool Running = false;
        public String Url = "";
        public String User;
        public String Password;

   

        /// <summary>
        /// GetProvis declares a local variable with the same name, so this field is not assigned
        /// here.
        /// </summary>
        public HttpWebRequest httpReq;

        public string invite_hash;

        public event ProvisioningHandler ProvisioningDone;

        public void Reset()
        {
            if (Running)
            {
                Console.WriteLine("Can't reset. Provis is already running");
                return;
            }
            Url = "";
            User = null;
            Password = null;
        }

        public void GetProvis(string appidentifer, string apikey, bool devel)
        {
            GetProvis(appidentifer, apikey, devel, null);
        }

        public void GetProvis(string appidentifer, string apikey, bool devel, string chosensystem)
        {
            Running = true;

            // The environment variable, when set, replaces the default endpoint.
            string url = Environment.GetEnvironmentVariable("TALLALIO_PROVISIONING_URL") ?? "https://provisioning.example/ma/ca_provisioning.php";
            url += "?appidentifier=" + appidentifer + "&apikey=" + apikey + "&devel=" + (devel ? "yes" : "no");
            if (chosensystem != null)
            {
                url += "&system=" + chosensystem;
            }
            Console.WriteLine("Sending url: " + url);

         
            HttpWebRequest httpReq = (HttpWebRequest)WebRequest.Create(new Uri(url));
            httpReq.Timeout = 30000;
            // State of request is asynchronous.            
            httpReq.BeginGetResponse(new AsyncCallback((ar) =>
            {
                try
                {
                    using (var httpRes = (HttpWebResponse)((HttpWebRequest)ar.AsyncState).EndGetResponse(ar))
                    {
                        if (httpRes.StatusCode != HttpStatusCode.OK)
                        {
                            Console.Out.WriteLine("Error fetching data. Server returned status code: {0}", httpRes.StatusCode);
                        }


                        Stream receiveStream = httpRes.GetResponseStream();

                        XmlDocument doc = new XmlDocument();
                        // With no resolver, external DTDs and entities in the reply are not
                        // fetched.
                        doc.XmlResolver = null;
                        doc.Load(receiveStream);


                        var infoElements = doc.GetElementsByTagName("CAProvisioning");

                        // Pdone runs once for each Error element, so handlers can receive several
                        // messages for one request. The method returns before any settings are
                        // read.
                        if (doc.GetElementsByTagName("Error").Count > 0)
                        {
                            foreach (XmlNode node in doc.GetElementsByTagName("Error"))
                            {
                                Console.WriteLine("Got error from obverix!");
                                Console.WriteLine("result: " + node.InnerText);
                                Pdone(node.InnerText, true);
                            }
                            return;
                        }
                        // Each CAProvisioning element overwrites the previous values, so the last
                        // one wins. If there are none, the old values remain and "done" is still
                        // reported. A missing child element throws NullReferenceException, which
                        // the generic catch reports as "Unknown application Error".
                        foreach (XmlNode node in infoElements)
                        {
                            Url = node["RedirectURL"].InnerText;
                            User = node["HttpUsername"].InnerText;
                            Password = node["HttpPassword"].InnerText;
                        }
                        Pdone("done", true);
                     

                    }
                }
                catch (WebException we)
                {
                    // Also covers non-2xx statuses, which EndGetResponse raises as WebException.
                    // These map to "Connection Error".
                    Console.WriteLine(we.Message);
                    Pdone("Connection Error", true);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Exception thrown on provision step 1: " + e);
                    Pdone("Unknown application Error", true);
                }
            }), httpReq); 
        }

        /// <summary>
        /// Every completion path of the callback ends here, so Running is cleared whether the
        /// request succeeded or failed.
        /// </summary>
        private void Pdone(string message, bool passed)
        {
            Provisioned = passed;
            // Cleared before the handlers run, so a new request that a handler starts keeps its
            // Running flag while it is in flight.
            Running = false;
            if (ProvisioningDone != null)
            {
                ProvisioningDone(message);
            }
        }
    }
}
