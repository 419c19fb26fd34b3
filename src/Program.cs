/*
 * Runs the firewall check from the command line. readParameters fills the static option fields
 * from /name:value arguments. Main then opens the optional output file, builds an OMSUrlChecker
 * from the definition file with or without a proxy, runs every rule through checkAllURls and maps
 * the outcome to the process exit code. The static fields are shared state, so readParameters must
 * run before Main reads any of them. Help text is printed only when parsing fails.
 */
using System;
using System.IO;
using System.Linq;

namespace FirewallChecker
{
    /// <summary>
    /// Console entry point. Exit codes: 0 when every rule verifies, 1 for bad arguments, a bad
    /// definition file or any failed rule, 2 when the proxy address cannot be used, 3 when the
    /// output file cannot be opened.
    /// </summary>
    class Program
    {
        // Name of the xml file containing lists of URLs to check, see that file for more information
        const string FWDefinitonxml = "FirewallDefinition.xml";
        /// <summary>
        /// Help text printed whenever the arguments do not parse. It is kept by hand, so the
        /// option list must be updated together with readParameters.
        /// </summary>
        private static readonly string[] sdoc =
            {
                "FirewallChecker.exe /workSpaceID:<OMS workspace ID>",
                "                    [/proxyaddress:<http:\"//name:port\">",
                "                    [/username:<proxy username>]",
                "                    [/password:<proxy password>]",
                "                    [/debug:]",
                "                    [/path:<output file path>]",
                " Version: " + version,
                "",
                " This utility checks that the required URLs can be accessed from this computer",
                " If there are problems accessing the URL an error will be generated with the ",
                " HTTP error code and the returned response. The program does not try to diagnose",
                " the cause of the error. The cause may be anything from transient network ",
                " problems to proxies or firewalls not being configured to allow traffic to",
                " a particular URL",
                " Please refer to the following URLS for guidance in setting up proxies and",
                " firewalls :",
                " https://azure.microsoft.com/en-us/documentation/articles/log-analytics-proxy-firewall/",
                " https://support.microsoft.com/en-us/kb/3126513",
                "",
                " /workspaceID:  REQUIRED - The OMS workspace ID. This is required to verify",
                "                           that some URLs can be accessed",
                " /proxyaddress: OPTIONAL - Default : There is NO proxy server\r\n                                " +
                "@                            If there is a proxy server provide the proxyname and",
                "                           port it uses in the form http://name:port",
                " /username:     OPTIONAL - Default : A username is not required if /proxyaddress:",
                "                                     is not specified",
                "                           This is a username that may be required to gain",
                "                           access to the proxy server",
                "                           A domain may be specified in the normal form",
                "                           domain\\username",
                " /password:     OPTIONAL - Default : A password is not required /proxyaddress:",
                "                                     is not specified",
                "                           This is a password that may be required to gain",
                "                           access to the proxy server",
                " /debug:        OPTIONAL - Default : Do not produce debug output",
                "                           This turns on additional output which may help to",
                "                           diagnose problems. There is no value for this",
                "                           parameter.",
                " /path:         OPTIONAL - Default: output goes to console",
                "                           Path to file to write output to a file",
                " /FWDefPath:    OPTIOAL  - Default: Use the FirewallDefinition.xml in the same",
                "                           folder as this executable",
                "                           Full path to the xml file with the definition of the",
                "                           URLs to check",
                "",
                " Example",
                " firewallchecker.exe /workspaceid:00000000-xxxx-xxxx-xxxx-000000000000 " +
                "/proxyaddress:\"http://proxy.example:8080\" /Username:domain\\proxyuser /password:proxypassword"
            };
        /// <summary>
        /// Filled in by readParameters before anything else runs. Values keep whatever case they
        /// were typed in.
        /// </summary>
        public static bool debug = false;
        /// <summary>
        /// Empty means no file. Results go to the console in every case, and /path only adds a copy
        /// of them in a file.
        /// </summary>
        public static string outputPath = "";
        /// <summary>
        /// checkAllURls puts this value in place of each [workspaceId] placeholder in every rule's
        /// test URLs before the rule is tried.
        /// </summary>
        public static string workSpaceId = "";
        public static string proxyAddress = "";
        public static string username = "";
        public static string password = "";
        public static string fwdefpath = "";
        /// <summary>
        /// A const, so the help text's static initializer above can use it even though it is
        /// declared later.
        /// </summary>
        private const string version ="1.0.4";

        /// <summary>
        /// The steps run in a fixed order: parse the arguments, open the output file, read the
        /// definition file, then run the checks. Each failure before the checks returns its own
        /// exit code, so no URL is tried once an earlier step fails.
        /// </summary>
        static int Main(string[] args)
        {
            bool verified = true;
            if(!readParameters(args))
            {
                printhelp();
                return 1;
            }

            StreamWriter output = null;
            // StreamWriter creates the file or overwrites an existing one. It is opened before the
            // definition file is read, so a bad path ends the run with 3 before any XML is parsed.
            if (!string.IsNullOrWhiteSpace(outputPath))
            {
                try
                {
                    output = new StreamWriter(outputPath);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error opening file : {0}", outputPath);
                    Console.WriteLine(ex.Message);
                    return 3;
                }
            }

            OMSUrlChecker ourl = null;
            // A proxy is built only when /proxyaddress was given. Without it, /username and
            // /password are parsed but never used.
            if (!string.IsNullOrWhiteSpace(proxyAddress))
            {
                try
                {
                    // This constructor both builds the proxy and reads the definition file. Any
                    // exception it throws, including one from the XML, returns 2 here.
                    ourl = new OMSUrlChecker(username,password,proxyAddress,fwdefpath);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex.Message);
                    return 2;
                }
            }
            else
            {
                try
                {
                    // An error in the definition file is reported, not left to end the process.
                    ourl = new OMSUrlChecker(fwdefpath);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex.Message);
                    // The definition file is read in the constructor, which collects every bad
                    // attribute into one exception message. That message is printed and the run
                    // ends with 1.
                    return 1;
                }
            }
            // Verify all the URls
            verified = ourl.checkAllURls(output,workSpaceId,debug);
            // checkAllURls returns false if any rule had no endpoint meeting its status and
            // message checks. The guidance text goes to the console, and to the file as well when
            // one is open.
            if (!verified)
            {
                Console.WriteLine("");
                Console.WriteLine(" One or more URLS did not succeed. The cause may be due to a");
                Console.WriteLine(" proxy or firewall blocking a required URL");
                Console.WriteLine(" Please refer to the following URLS for guidance in setting");
                Console.WriteLine(" up proxies and firewalls :");
                Console.WriteLine(" https://docs.microsoft.com/en-us/azure/log-analytics/log-analytics-om-agents");
                Console.WriteLine(" https://support.microsoft.com/en-us/kb/3126513");
                if (output != null)
                {
                    output.WriteLine("");
                    output.WriteLine(" One or more URLS did not succeed. The cause may be due to a");
                    output.WriteLine(" proxy or firewall blocking a required URL");
                    output.WriteLine(" Please refer to the following URLS for guidance in setting");
                    output.WriteLine(" up proxies and firewalls :");
                    output.WriteLine(" https://docs.microsoft.com/en-us/azure/log-analytics/log-analytics-om-agents");
                    output.WriteLine(" https://support.microsoft.com/en-us/kb/3126513");
                }
            }

            // Flushing and closing here writes the buffered file output before the process exits.
            if(output!=null)
            {
                output.Flush();
                output.Close();
                output.Dispose();
                output = null;
            }
            // A failed rule gives the same exit code, 1, as bad arguments.
            return( verified ? 0 : 1);
        }

        /// <summary>
        /// Every argument is read and every problem is reported before returning, so several errors
        /// show up in one run. The result is true only if none were found. A repeated option keeps
        /// its last value.
        /// </summary>
        private static bool readParameters(string[] args)
        {
            bool paramsOK = true;
            bool workspaceFound = false;
            bool fwdefpathFound = false;


            // With no arguments at all, false is returned without any error text, and Main prints
            // only the help.
            if (args.Length < 1)
                return false;

            foreach( string arg in args )
            {
                char[] splitchar = { ':' };
                string[] byParse = arg.Trim().Split(splitchar,2,StringSplitOptions.RemoveEmptyEntries);
                // An argument that is empty or only a colon splits into no parts. It falls through
                // to default and is reported as unknown. Option names are matched without regard
                // to case.
                switch( byParse.Length > 0 ? byParse[0].ToLower() : "" )
                {
                    case "/workspaceid":
                        if ( byParse.Length == 2 && !string.IsNullOrWhiteSpace(byParse[1]) )
                        {
                            workSpaceId = byParse[1];
                            workspaceFound = true;
                        }
                        else
                        { 
                            Console.Error.WriteLine("*** Paramater {0} has no value: ", arg);
                            paramsOK = false;
                        }
                        break;

                    case "/proxyaddress":
                        if (byParse.Length == 2 && !string.IsNullOrWhiteSpace(byParse[1]))
                        {
                            proxyAddress = byParse[1];
                        }
                        else
                        {
                            Console.Error.WriteLine("*** Paramater {0} has no value: ", arg);
                            paramsOK = false;
                        }
                        break;

                    case "/username":
                        if (byParse.Length == 2 && !string.IsNullOrWhiteSpace(byParse[1]))
                        {
                            username = byParse[1];
                        }
                        else
                        {
                            Console.Error.WriteLine("*** Paramater {0} has no value: ", arg);
                            paramsOK = false;
                        }
                        break;

                    case "/password":
                        if (byParse.Length == 2 && !string.IsNullOrWhiteSpace(byParse[1]))
                        {
                            password = byParse[1];
                        }
                        else
                        {
                            Console.Error.WriteLine("*** Paramater {0} has no value: ", arg);
                            paramsOK = false;
                        }
                        break;

                    // No value is needed. Any text after the colon is ignored.
                    case "/debug":
                        debug = true;
                        break;

                    case "/fwdefpath":
                        fwdefpathFound = true;
                        if (byParse.Length == 2 && !string.IsNullOrWhiteSpace(byParse[1]))
                        {
                            fwdefpath = byParse[1];
                            // A relative path is checked against the current directory, and the
                            // XML reader later opens it from there too.
                            if ( !File.Exists(fwdefpath) )
                            {
                                Console.Error.WriteLine("*** Parameter {0} : File doesn't exist ", arg);
                                paramsOK = false;
                            }
                        }
                        else
                        {
                            Console.Error.WriteLine("*** Paramater {0} has no value: ", arg);
                            paramsOK = false;
                        }
                        break;

                    case "/path":
                        if (byParse.Length == 2 && !string.IsNullOrWhiteSpace(byParse[1]))
                        {
                            outputPath = byParse[1];
                        }
                        else
                        {
                            Console.Error.WriteLine("*** Paramater {0} has no value: ", arg);
                            paramsOK = false;
                        }

                        break;
                    default:
                        Console.Error.WriteLine("*** Unknown Paramater: {0}", arg);
                        paramsOK = false;
                        break;
                }

            }


            // Checked after the loop, so a missing workspace ID is reported together with any
            // other argument errors.
            if(!workspaceFound)
            {
                Console.Error.WriteLine("*** Required parameter /workspaceid: not provided");
                paramsOK = false;
            }

            // The default is used only when /fwdefpath was not given at all. A given but invalid
            // path gets no fallback.
            if(!fwdefpathFound)
            {
                // The default file is the one shipped beside the executable, wherever it is
                // started from.
                fwdefpath = Path.Combine(AppContext.BaseDirectory, FWDefinitonxml);
                // The default definition file sits next to the executable, so a missing copy there
                // fails parsing even when every other argument is valid.
                if (!File.Exists(fwdefpath))
                {
                    Console.Error.WriteLine("*** Parameter {0} : File doesn't exist ", fwdefpath);
                    paramsOK = false;
                }
            }

            if (string.IsNullOrWhiteSpace(fwdefpath))
                fwdefpath = FWDefinitonxml;


            return paramsOK;
        }

        /// <summary>
        /// Writes the help to standard output, one entry per line. The /proxyaddress entry holds an
        /// embedded line break and prints as two lines.
        /// </summary>
        private static void printhelp()
        {
            
            foreach(string line in sdoc )
            {
                Console.WriteLine( line );
            }
        }

        
    }
}
