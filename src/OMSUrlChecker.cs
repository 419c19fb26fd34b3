using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Xml;
using System.IO;

namespace FirewallChecker
{
    /// <summary>
    /// Loads the rule groups from the definition XML and tests each rule's endpoints, optionally
    /// through a proxy.
    /// </summary>
    class OMSUrlChecker
    {
        internal List<TestData> testGroups = new List<TestData>();
        public List<string[]> URLGroups = null;
        public string FWdefinitionPath = "";

        private WebProxy proxy = null;

        /// <summary>
        /// Private so that no instance exists without a loaded test list.
        /// </summary>
        private OMSUrlChecker()
        {
        }

        // read the XML file with our Url definitions in it
        // this gives us the URLs that should be accessible
        public OMSUrlChecker( string FWdefinition )
        {
            FWdefinitionPath = FWdefinition;
            buildTestList( );
        }

        // read the XML file with our Url definitions in it
        // this gives us the URLs that should be accessible
        // create an object that allows us to pass in proxy information
        public OMSUrlChecker( string UserName, string Password, string proxyAddress, string FWdefinition )
        {
            FWdefinitionPath = FWdefinition;
            if (!string.IsNullOrWhiteSpace(proxyAddress))
            {
                try
                {
                    proxy = new WebProxy();
                    proxy.Address = new Uri(proxyAddress);
                    if (!string.IsNullOrWhiteSpace(UserName) && !string.IsNullOrWhiteSpace(Password))
                    {
                        if (UserName.Contains("\\"))
                        {
                            char[] splitchar = { '\\' };
                            string[] userdom = UserName.Split(splitchar);
                            proxy.Credentials = new NetworkCredential(userdom[1], Password, userdom[0]);
                        }
                        else
                        {
                            proxy.Credentials = new NetworkCredential(UserName, Password);
                        }
                    }
                    else
                    {
                        // Without both a username and a password, the proxy is given the logged-on
                        // user's Windows credentials.
                        proxy.UseDefaultCredentials = true;
                    }

                }
                catch (Exception ex)
                {
                    proxy = null;
                    throw ex;
                }
            }
            buildTestList( );
        }

        // Read the firewall definition xml file and build the groups
        // of URLs to test. Errors in the file are collected and reported
        // together once the whole file has been read
        private void buildTestList()
        {
            bool xmlError = false;
            string errorMessages = "";
            XmlDocument fwDoc = new XmlDocument();
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.IgnoreComments = true;

            using (XmlReader reader = XmlReader.Create(FWdefinitionPath, settings))
            {
                fwDoc.Load(reader);
                foreach (XmlNode groupNode in fwDoc.DocumentElement)
                {
                    // A group without a Name attribute is collected into errorMessages like a bad rule.
                    XmlAttribute nameAttr = groupNode.Attributes["Name"];
                    if (nameAttr == null)
                    {
                        xmlError = true;
                        errorMessages += "*** Name of a Group is missing" + Environment.NewLine;
                    }
                    TestData group = new TestData(nameAttr != null ? nameAttr.Value : "");
                    // The rule number counts from 1 within each group, so error messages point to
                    // "FirewallRule #3" in a given group.
                    int ruleNumber = 0;
                    foreach (XmlNode ruleNode in groupNode)
                    {
                        ruleNumber++;
                        string ruleName = "in Group: " + group.groupName + " FirewallRule #" + ruleNumber.ToString();

                        // expected status codes, separated by |
                        List<int> expectedStatus = new List<int>();
                        XmlAttribute statusAttr = ruleNode.Attributes["ExpectedStatus"];
                        if (statusAttr != null)
                        {
                            // "200|403" gives the expected codes 200 and 403. Any piece that is
                            // not an integer, including a blank one from a trailing "|", is
                            // reported as an error.
                            foreach (string status in statusAttr.Value.Split('|'))
                            {
                                int statusValue = 0;
                                if (int.TryParse(status, out statusValue))
                                {
                                    expectedStatus.Add(statusValue);
                                }
                                else
                                {
                                    xmlError = true;
                                    errorMessages += "*** ExpectedStatus " + ruleName + " is not an integer" + Environment.NewLine;
                                }
                            }
                        }
                        else
                        {
                            xmlError = true;
                            errorMessages += "*** ExpectedStatus " + ruleName + " is empty or missing" + Environment.NewLine;
                        }

                        // the endpoints to try for this rule, separated by |
                        List<string> testUrls = new List<string>();
                        XmlAttribute urlAttr = ruleNode.Attributes["TestURL"];
                        // A missing TestURL is reported like an empty one, so no rule is left
                        // without endpoints.
                        string urlValue = urlAttr != null ? urlAttr.Value : "";
                        if (string.IsNullOrWhiteSpace(urlValue))
                        {
                            xmlError = true;
                            errorMessages += "*** TestURL " + ruleName + " is empty or missing" + Environment.NewLine;
                        }
                        testUrls.AddRange(urlValue.Split('|'));

                        // the name shown for this rule
                        string displayUrl = "";
                        XmlAttribute displayAttr = ruleNode.Attributes["DisplayURL"];
                        if (displayAttr != null)
                        {
                            displayUrl = displayAttr.Value;
                        }
                        if (string.IsNullOrWhiteSpace(displayUrl))
                        {
                            xmlError = true;
                            errorMessages += "*** DisplayURL " + ruleName + " is empty or missing" + Environment.NewLine;
                        }

                        // optional parts of the returned message, separated by |
                        List<string> expectedMessages = new List<string>();
                        XmlAttribute messageAttr = ruleNode.Attributes["ReturnMessageContains"];
                        if (messageAttr != null)
                        {
                            // A trailing "|" adds an empty string. Every message contains the
                            // empty string, so that rule's text check always passes.
                            expectedMessages.AddRange(messageAttr.Value.Split('|'));
                        }

                        group.Urls.Add(new URLData(testUrls, displayUrl, expectedStatus, expectedMessages));
                    }
                    testGroups.Add(group);
                }
            }

            // Any error stops construction only after the whole file has been read, so one run
            // lists every bad rule.
            if (xmlError)
                throw new ApplicationException("Error reading XML file: " + FWdefinitionPath + Environment.NewLine + errorMessages);
        }

        /// <summary>
        /// Check all the URLs in the XML file URLGroups, omote the verified
        /// status of the URL
        /// </summary>
        /// <returns>false if there is a URL that does not verrify true if all URLS verify</returns>
        public bool checkAllURls(StreamWriter output,string workSpaceId,bool debug)
        {
            bool good = true;

            foreach( TestData testdata in testGroups)
            {
                if (output != null)
                {
                    output.WriteLine("");
                    output.WriteLine("***");
                    output.WriteLine(testdata.groupName);
                    output.WriteLine("***");
                }

                Console.WriteLine("");
                Console.WriteLine("***");
                Console.WriteLine(testdata.groupName);
                Console.WriteLine("***");


                for (int j = 0; j < testdata.Urls.Count; j++)
                {
                    URLData url = testdata.Urls[j];

                    for( int i=0;i< url.URL.Count;i++)
                    {
                        // The placeholder "[workspaceId]" is replaced in place. A second call sees
                        // no placeholder, so it has no further effect.
                        url.URL[i] = url.URL[i].Replace("[workspaceId]", workSpaceId);
                    }

                    bool success = checkURL(ref url);
                    if (!success)
                        good = false;
                    // URLData is a struct, so the copy changed by checkURL must be stored back
                    // into the list.
                    testdata.Urls[j] = url;

                    PrintResults(success, url,output,debug);
                }
            }

            return good;
        }
        // Print the results of the URL test
        internal void PrintResults(bool success,URLData url,StreamWriter output,bool debug)
        {
            if( success )
            {

                if (output != null)
                {
                    output.WriteLine("   SUCCESS {0}", url.DisplayURL);
                    if (debug)
                    {
                        output.Write("    Expected Status Code ");
                        foreach (int value in url.expectedStatus)
                        {
                            output.Write("{0} ", value);
                        }
                        output.Write("!= {0} ", (int)url.statusCode[url.statusCode.Count - 1]);
                        output.Write(Environment.NewLine);

                        int i = 0;
                        // Pairs each message with its endpoint by position. checkURL can add two
                        // status codes per endpoint, so statusCode and Message do not line up one
                        // to one.
                        foreach (string value in url.Message)
                        {
                            output.WriteLine(url.URL[i]);
                            i++;
                            output.WriteLine(value);
                        }
                    }
                }

                Console.WriteLine("   SUCCESS {0}", url.DisplayURL);
                if (debug)
                {
                    Console.Write("    Expected Status Code ");
                    foreach (int value in url.expectedStatus)
                    {
                        Console.Write("{0} ", value);
                    }
                    Console.Write("!= {0} ", (int)url.statusCode[url.statusCode.Count - 1]);
                    Console.Write(Environment.NewLine);
                    int i = 0;
                    foreach (string value in url.Message)
                    {
                        Console.WriteLine(url.URL[i]);
                        i++;
                        Console.WriteLine(value);
                    }
                }
            }
            else
            {
                if (output != null)
                {
                    output.WriteLine("   FAIL {0}", url.DisplayURL);
                    if (debug)
                    {
                        output.Write("    Expected Status Code ");
                        foreach (int value in url.expectedStatus)
                        {
                            output.Write("{0} ", value);
                        }
                        output.Write("!= {0} ", (int)url.statusCode[url.statusCode.Count - 1]);
                        output.Write(Environment.NewLine);
                        int i = 0;
                        foreach (string value in url.Message)
                        {
                            output.WriteLine(url.URL[i]);
                            i++;
                            output.WriteLine(value);
                        }
                    }
                }

                ConsoleColor curColor = System.Console.ForegroundColor;
                // Only the console FAIL line is shown in red. The colour is restored right after,
                // so later output keeps the user's colour.
                System.Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("   FAIL {0}", url.DisplayURL);
                System.Console.ForegroundColor = curColor;
                if (debug)
                {
                    Console.Write("    Expected Status Code ");
                    foreach (int value in url.expectedStatus)
                    {
                        Console.Write("{0} ", value);
                    }
                    Console.Write("!= {0} ", (int)url.statusCode[url.statusCode.Count - 1]);
                    Console.Write(Environment.NewLine);
                    int i = 0;
                    foreach (string value in url.Message)
                    {
                        Console.WriteLine(url.URL[i]);
                        i++;
                        Console.WriteLine(value);
                    }
                }
            }
        }
        /// <summary>
        /// Check the URL in the structure URLData for
        /// validity, and fill in the results of checking
        /// this URL for each of the URLs in URLDdata.URL list
        /// </summary>
        public bool checkURL( ref URLData URL_test )
        {
            HttpStatusCode httpStatus = HttpStatusCode.OK;
            WebExceptionStatus webStatus = WebExceptionStatus.Success;
            bool ReturnedOK = true;

            // Loop thru all the URLs we have in the list - they are to be different endpoints
            // that the URL has - continue to loop until we find the first one that succeeds.
            // this means not all endpoints need to be accessible
            foreach (string endpointUrl in URL_test.URL)
            {
                String content = "";
                HttpWebRequest testedweb = null;
                HttpWebResponse testresponse = null;
                

                try
                {
                    testedweb = (HttpWebRequest)WebRequest.Create(endpointUrl);
                    // Redirects are followed, so the status compared is the status of the final
                    // response.
                    testedweb.AllowAutoRedirect = true;
                    if( proxy !=null)
                        testedweb.Proxy = proxy;
                }
                catch (Exception ex)
                {
                    // This endpoint fails, and the next one is still tried.
                    URL_test.Message.Add(ex.Message);
                    URL_test.statusCode.Add(HttpStatusCode.NotFound);
                    ReturnedOK = false;
                    continue;
                }

                try
                {
                    testresponse = (HttpWebResponse)testedweb.GetResponse();
                }
                catch (WebException web)
                {
                    // HTTP error codes such as 403 arrive as a WebException that carries the
                    // response, so they are still compared with the expected codes. Timeouts and
                    // DNS failures have no response.
                    testresponse = (HttpWebResponse)web.Response;
                    webStatus = web.Status;

                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    URL_test.Message.Add(ex.Message);
                    URL_test.statusCode.Add(HttpStatusCode.NotFound);
                    ReturnedOK = false;
                    continue;

                }

                if (testresponse != null)
                {
                    httpStatus = testresponse.StatusCode;
                    // The status is added here and again after the if/else. That keeps statusCode
                    // count and Message count unequal, but verifyURL reads only the last entry of
                    // each.
                    URL_test.statusCode.Add(testresponse.StatusCode);
                    Stream dataStream = testresponse.GetResponseStream();

                    StreamReader reader = new StreamReader(dataStream);
                    content = reader.ReadToEnd();
                    dataStream.Close();
                    dataStream.Dispose();
                    reader.Close();
                    reader.Dispose();
                    testresponse.Close();
                    testresponse.Dispose();
                }
                else
                {
                    // Without a response, the message becomes the WebExceptionStatus number and
                    // name, and the status is recorded as NotFound, which an expected 404 would
                    // accept.
                    content = (int)webStatus + ":" + webStatus.ToString();
                    httpStatus = HttpStatusCode.NotFound;
                }
                URL_test.statusCode.Add(httpStatus);
                URL_test.Message.Add(content);

                // verify that the URL test tested successfully
                // if so we are done - we don't need to continue testing
                // other endpoints for this URL

                if (!verifyURL(URL_test))
                {
                    ReturnedOK = false;
                }
                else
                {
                    ReturnedOK = true;
                    break;
                }
            }
            return ReturnedOK;


        }

        /// <summary>
        /// Verify that URL test success
        /// </summary>
        /// <returns>true if URL checks out, false if there was an error
        /// accessing the URL</returns>
        public bool verifyURL(URLData URL_test)
        {
            bool statusCodeChecksOut = false;
            bool messageChecksOut = false;

            // Get the Status code of the last returned URL
            int lastStatus = URL_test.statusCode.Count - 1;

            // Loop thru all the expected status codes for the 
            // last URL test to check for a pass/fail
            foreach (int expectedstatus in URL_test.expectedStatus)
            {
                if ((int)URL_test.statusCode[lastStatus] == expectedstatus)
                    statusCodeChecksOut = true;
                if (statusCodeChecksOut)
                {
                    break;
                }
            }

            // If there is now expectedpartial message then 
            // mark this test as passed
            if (URL_test.expectedPartialMessageContents == null ||
                URL_test.expectedPartialMessageContents.Count == 0)
            {
                messageChecksOut = true;
            }
            // otherwise we need to check the message text for parts of the 
            // message
            else
            {
                int lastMessage = URL_test.Message.Count - 1;
                foreach (string partialMessage in URL_test.expectedPartialMessageContents)
                {
                    if (URL_test.Message[lastMessage].Contains(partialMessage))
                        messageChecksOut = true;
                    if (messageChecksOut)
                    {
                        break;
                    }
                }
            }
            return (messageChecksOut && statusCodeChecksOut);
        }


        /// <summary>
        /// A struct holding a list reference. Copies share the same Urls list, so changes made
        /// through the list are seen everywhere.
        /// </summary>
        internal struct TestData
        {
            internal string groupName;
            internal List<URLData> Urls;
            internal TestData(string name)
            {
                groupName = name;
                Urls = new List<URLData>();
            }
        }
        /// <summary>
        /// Structure used to hold information about URLs
        /// </summary>
        public struct URLData
        {
            public List<string> URL;        /// List of URLs to try to access   
            public List<HttpStatusCode> statusCode; /// The status codes returned
            public List<string> Message;    /// The returned messages
            public string DisplayURL;       /// The URl we will display on the output
            public List<int> expectedStatus; /// The expected status codes
            public List<string>  expectedPartialMessageContents; /// expected message

            /// <summary>
            /// constructor
            /// </summary>
            /// <param name="URL_In">List of URLs to test in this test</param>
            /// <param name="Display">The URL to display as the test name</param>
            public URLData(List<string> URL_In, string Display, List<int> ExpectedStatus, List<string> expectedMessage)
            {
                URL = URL_In;
                statusCode = new List<HttpStatusCode>();
                Message = new List<string>();
                DisplayURL = Display;
                expectedStatus = ExpectedStatus;
                expectedPartialMessageContents = expectedMessage;
            }
        }




    }

    
}
